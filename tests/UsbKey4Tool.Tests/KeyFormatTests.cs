/*
 * Checks the byte layout of converted keys without a device. Known patterns are placed in every
 * field and must turn up at fixed offsets in the serialized bytes. The private bytes must read
 * back into matching fields. Short input and null fields must throw.
 */
using System;
using Xunit;
using static UsbKey4Tool.NativeHelper;

namespace UsbKey4Tool.Tests
{
    public class KeyFormatTests
    {
        // A field of the given size whose bytes are seed, seed+1, ...
        static byte[] Pattern(int size, int seed)
        {
            // The byte cast wraps past 255; seeds 1 to 6 over 128 bytes reach at most 133, and
            // distinct seeds make any shifted offset fail the comparison.
            byte[] b = new byte[size];
            for (int i = 0; i < size; i++) b[i] = (byte)(seed + i);
            return b;
        }

        /// <summary>
        /// Every field gets its own seed, and the coefficient is half the length of the others, as
        /// a 1024-bit key's layout uses.
        /// </summary>
        static R_RSA_PRIVATE_KEY PrivateKey()
        {
            R_RSA_PRIVATE_KEY r = new R_RSA_PRIVATE_KEY();
            r.bits = 1024;
            r.modulus = Pattern(128, 1);
            r.publicExponent = Pattern(128, 2);
            r.exponent = Pattern(128, 3);
            r.prime = Pattern(128, 4);
            r.primeExponent = Pattern(128, 5);
            r.coefficient = Pattern(64, 6);
            return r;
        }

        [Fact]
        public void KeyPairIsPutIntoTheKeysFormat()
        {
            R_RSA_PUBLIC_KEY rPub = new R_RSA_PUBLIC_KEY();
            rPub.bits = 1024;
            rPub.modulus = Pattern(128, 1);
            rPub.exponent = Pattern(128, 2);
            R_RSA_PRIVATE_KEY rPri = PrivateKey();

            byte[] pub = GetBytes(ToS4RsaPublicKey(rPub));
            byte[] pri = GetBytes(ToS4RsaPrivateKey(rPri));

            // The public layout is modulus then exponent, 128 + 128 = 256 bytes.
            Assert.Equal(256, pub.Length);
            Assert.Equal(rPub.modulus, pub[0..128]);
            Assert.Equal(rPub.exponent, pub[128..256]);
            // The private layout is five 128-byte fields plus the 64-byte coefficient: 5 × 128 +
            // 64 = 704.
            Assert.Equal(704, pri.Length);
            Assert.Equal(rPri.modulus, pri[0..128]);
            Assert.Equal(rPri.publicExponent, pri[128..256]);
            Assert.Equal(rPri.exponent, pri[256..384]);
            Assert.Equal(rPri.prime, pri[384..512]);
            Assert.Equal(rPri.primeExponent, pri[512..640]);
            Assert.Equal(rPri.coefficient, pri[640..704]);
        }

        [Fact]
        public void PrivateKeyIsReadBack()
        {
            R_RSA_PRIVATE_KEY r = PrivateKey();

            // Round trip: structure to bytes and back through GetS4PriKey.
            S4_RSA_PRIVATE_KEY s = GetS4PriKey(GetBytes(ToS4RsaPrivateKey(r)));

            Assert.Equal(r.modulus, s.modulus);
            Assert.Equal(r.publicExponent, s.publicExponent);
            Assert.Equal(r.exponent, s.exponent);
            Assert.Equal(r.prime, s.prime);
            Assert.Equal(r.primeExponent, s.primeExponent);
            Assert.Equal(r.coefficient, s.coefficient);
        }

        [Fact]
        public void ShortBytesOrNullFieldsThrow()
        {
            // One byte short of the 704-byte private layout must be rejected.
            Assert.Throws<ArgumentException>(() => GetS4PriKey(new byte[703]));
            // Default structures have null arrays, which GetBytes must refuse.
            Assert.Throws<ArgumentNullException>(() => GetBytes(new S4_RSA_PRIVATE_KEY()));
            Assert.Throws<ArgumentNullException>(() => GetBytes(new S4_RSA_PUBLIC_KEY()));
        }
    }
}
