/*
 * Checks that freshly generated keys still work as an RSA pair after conversion to the key's
 * format. A .NET RSA object is built from each converted half, and a message encrypted with one is
 * decrypted with the other. A second generation must give a different modulus.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;
using static UsbKey4Tool.NativeHelper;

namespace UsbKey4Tool.Tests
{
    public class CryptTests
    {
        [Fact]
        public void GeneratedKeyPairWorksInTheKeysFormat()
        {
            R_RSA_PUBLIC_KEY rPub = new R_RSA_PUBLIC_KEY();
            R_RSA_PRIVATE_KEY rPri = new R_RSA_PRIVATE_KEY();
            Assert.Equal(0, R_GenerateRsaKeys(ref rPub, ref rPri));
            Assert.Equal(1024u, rPub.bits);
            Assert.Equal(1024u, rPri.bits);

            S4_RSA_PUBLIC_KEY pub = ToS4RsaPublicKey(rPub);
            S4_RSA_PRIVATE_KEY pri = ToS4RsaPrivateKey(rPri);
            using RSA publicHalf = RSA.Create();
            publicHalf.ImportParameters(new RSAParameters { Modulus = pub.modulus, Exponent = pub.exponent });
            using RSA privateHalf = RSA.Create();
            // The 128-byte prime field holds P then Q at 64 bytes each, primeExponent holds DP
            // then DQ the same way, and the 64-byte coefficient serves as InverseQ.
            privateHalf.ImportParameters(new RSAParameters
            {
                Modulus = pri.modulus,
                Exponent = pri.publicExponent,
                D = pri.exponent,
                P = pri.prime[0..64],
                Q = pri.prime[64..128],
                DP = pri.primeExponent[0..64],
                DQ = pri.primeExponent[64..128],
                InverseQ = pri.coefficient,
            });
            byte[] secret = Encoding.ASCII.GetBytes("hello key");
            byte[] sealedSecret = publicHalf.Encrypt(secret, RSAEncryptionPadding.OaepSHA1);
            // Recovering the secret shows every field landed in the right RSAParameters slot; a
            // misplaced half would not decrypt back to it.
            Assert.Equal(secret, privateHalf.Decrypt(sealedSecret, RSAEncryptionPadding.OaepSHA1));

            R_RSA_PUBLIC_KEY rPub2 = new R_RSA_PUBLIC_KEY();
            R_RSA_PRIVATE_KEY rPri2 = new R_RSA_PRIVATE_KEY();
            Assert.Equal(0, R_GenerateRsaKeys(ref rPub2, ref rPri2));
            // Differing moduli show that generation does not return a fixed key.
            Assert.NotEqual(rPub.modulus, rPub2.modulus);
        }
    }
}
