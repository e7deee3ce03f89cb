/*
 * Runs against a real key, and xUnit builds a fresh instance for each test. The constructor
 * enumerates and opens the first key, and Dispose verifies the developer PIN, erases the root
 * directory and closes. Cleanup return codes are ignored, so it runs even after a test closed the
 * key itself or created no root. Each test begins on an erased key with 65536 bytes free. The
 * helper methods assert success themselves or return the raw code for the test to check.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static UsbKey4Tool.NativeHelper;

namespace UsbKey4Tool.Tests
{
    // The key is one per process, so these tests run one after another; each opens it and leaves it erased and closed.
    public class Sense4Tests : IDisposable
    {
        /// <summary>
        /// Eight ASCII bytes, which is why eight is passed as the length throughout.
        /// </summary>
        static readonly byte[] DevPin = Encoding.ASCII.GetBytes("22222222");
        SENSE4_CONTEXT ctx;
        /// <summary>
        /// Set by every call with a byte count; tests read it right after the call of interest.
        /// </summary>
        uint n;

        public Sense4Tests()
        {
            ctx = Find();
            Assert.Equal(S4_SUCCESS, S4Open(ref ctx));
        }

        public void Dispose()
        {
            S4VerifyPin(ref ctx, DevPin, 8, S4_DEV_PIN);
            S4EraseDir(ref ctx, "\\");
            S4Close(ref ctx);
        }

        static SENSE4_CONTEXT Find()
        {
            uint size = 0;
            // With a null array the call must report an insufficient buffer and set size to the
            // bytes needed.
            Assert.Equal(S4_INSUFFICIENT_BUFFER, S4Enum(null, ref size));
            SENSE4_CONTEXT[] found = new SENSE4_CONTEXT[size / Marshal.SizeOf<SENSE4_CONTEXT>()];
            Assert.Equal(S4_SUCCESS, S4Enum(found, ref size));
            return found[0];
        }

        void VerifyDevPin()
        {
            Assert.Equal(S4_SUCCESS, S4VerifyPin(ref ctx, DevPin, 8, S4_DEV_PIN));
        }

        uint FreeSpace()
        {
            byte[] space = new byte[4];
            // A 4-byte buffer is enough for the free-space value.
            Assert.Equal(S4_SUCCESS, S4Control(ref ctx, S4_GET_DEVICE_USABLE_SPACE, null, 0, space, 4, ref n));
            return BitConverter.ToUInt32(space, 0);
        }

        uint Write(string fileId, byte[] data, uint fileType)
        {
            // Offset 0 and a file size equal to the data length, always creating a new file.
            return S4WriteFile(ref ctx, fileId, 0, data, (uint)data.Length, (uint)data.Length, ref n, S4_CREATE_NEW, fileType);
        }

        [Fact]
        public void KeyIsFoundAndOpened()
        {
            byte[] serial = new byte[8];
            Assert.Equal(S4_SUCCESS, S4Control(ref ctx, S4_GET_SERIAL_NUMBER, null, 0, serial, 8, ref n));
            // The serial number equals the ID reported at enumeration.
            Assert.Equal(ctx.bID, serial);
            Assert.Equal(S4_SUCCESS, S4Close(ref ctx));
            // After closing, the same context is rejected as an invalid parameter.
            Assert.Equal(S4_INVALID_PARAMETER, S4Control(ref ctx, S4_GET_SERIAL_NUMBER, null, 0, serial, 8, ref n));
        }

        [Fact]
        public void KeyInfoIsReadAndSet()
        {
            byte[] info = new byte[8];
            Assert.Equal(S4_SUCCESS, S4Control(ref ctx, S4_GET_DEVICE_TYPE, null, 0, info, 8, ref n));
            Assert.Equal(1u, n);
            Assert.Equal(S4_LOCAL_DEVICE, info[0]);
            // An erased key reports 65536 bytes free.
            Assert.Equal(65536u, FreeSpace());
            // Four bytes are too few for the eight-byte serial.
            Assert.Equal(S4_INSUFFICIENT_BUFFER, S4Control(ref ctx, S4_GET_SERIAL_NUMBER, null, 0, info, 4, ref n));

            byte[] id = { 1, 2, 3, 4, 5, 6, 7, 8 };
            VerifyDevPin();
            // Setting the ID needs the developer PIN; enumerating again shows the new ID.
            Assert.Equal(S4_SUCCESS, S4Control(ref ctx, S4_SET_DEVICE_ID, id, 8, null, 0, ref n));
            Assert.Equal(id, Find().bID);
        }

        [Fact]
        public void PinsAreVerifiedAndChanged()
        {
            byte[] user = Encoding.ASCII.GetBytes("11111111"), other = Encoding.ASCII.GetBytes("33333333");
            // The key starts with user PIN "11111111", so "33333333" is refused.
            Assert.Equal(S4_INVALID_PARAMETER, S4VerifyPin(ref ctx, other, 8, S4_USER_PIN));
            Assert.Equal(S4_SUCCESS, S4ChangePin(ref ctx, user, 8, other, 8, S4_USER_PIN));
            Assert.Equal(S4_INVALID_PARAMETER, S4VerifyPin(ref ctx, user, 8, S4_USER_PIN));
            Assert.Equal(S4_SUCCESS, S4VerifyPin(ref ctx, other, 8, S4_USER_PIN));
            // Changing back restores the PIN that the start of this test expects.
            Assert.Equal(S4_SUCCESS, S4ChangePin(ref ctx, other, 8, user, 8, S4_USER_PIN));
        }

        [Fact]
        public void KeyFilesAreWrittenInADirectory()
        {
            // Creating the root without the developer PIN fails with an insufficient security
            // state.
            Assert.Equal(S4_INSUFFICIENT_SECU_STATE, S4CreateDir(ref ctx, "\\", 0, S4_CREATE_ROOT_DIR));
            VerifyDevPin();
            Assert.Equal(S4_SUCCESS, S4CreateDir(ref ctx, "\\", 0, S4_CREATE_ROOT_DIR));
            Assert.Equal(S4_SUCCESS, S4CreateDir(ref ctx, "1001", 0, S4_CREATE_SUB_DIR));
            Assert.Equal(S4_FILE_NOT_FOUND, S4ChangeDir(ref ctx, "\\2002"));
            Assert.Equal(S4_SUCCESS, S4ChangeDir(ref ctx, "\\1001"));

            R_RSA_PUBLIC_KEY rPub = new R_RSA_PUBLIC_KEY();
            R_RSA_PRIVATE_KEY rPri = new R_RSA_PRIVATE_KEY();
            Assert.Equal(0, R_GenerateRsaKeys(ref rPub, ref rPri));
            Assert.Equal(S4_SUCCESS, Write("0001", GetBytes(ToS4RsaPublicKey(rPub)), S4_RSA_PUBLIC_FILE));
            Assert.Equal(S4_SUCCESS, Write("0002", GetBytes(ToS4RsaPrivateKey(rPri)), S4_RSA_PRIVATE_FILE));
            // n now holds the byte count of the second write, the private key.
            Assert.Equal(704u, n);
            // Free space drops by exactly the two file sizes, 65536 − 256 − 704 = 64576, so the
            // directories take no counted space here.
            Assert.Equal(65536u - 256 - 704, FreeSpace());
        }

        [Fact]
        public void ProgramOnTheKeyRuns()
        {
            VerifyDevPin();
            Assert.Equal(S4_SUCCESS, S4CreateDir(ref ctx, "\\", 0, S4_CREATE_ROOT_DIR));
            Assert.Equal(S4_SUCCESS, Write("0003", new byte[] { 0x22 }, S4_EXE_FILE));
            Assert.Equal(S4_SUCCESS, Write("0004", new byte[] { 0x22 }, S4_DATA_FILE));

            byte[] input = Encoding.ASCII.GetBytes("hello"), output = new byte[16];
            // A data file cannot be executed, so the call reports a type mismatch.
            Assert.Equal(S4_FILE_TYPE_MISMATCH, S4Execute(ref ctx, "0004", input, 5, output, 16, ref n));
            Assert.Equal(S4_SUCCESS, S4Execute(ref ctx, "0003", input, 5, output, 16, ref n));
            // n is 5 and the first five output bytes equal the input.
            Assert.Equal(input, output[0..(int)n]);
        }
    }
}
