/*
 * Runs one full session against a Sense4 USB key and prints each call's return code. It finds and
 * opens the first enumerated key and reads its type, serial and free space. It then verifies the
 * developer PIN, which the directory and file steps that follow depend on; on failure it closes
 * the key and stops. Next it creates directories, writes a freshly generated RSA key pair, writes
 * and runs a one-byte program, and closes the key. The shared buffer and the count n are reused by
 * most calls.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace UsbKey4Tool
{
    class Program
    {
        static void Main(string[] args)
        {
            // The developer PIN comes from the first argument as ASCII bytes and defaults to eight
            // characters; the second argument is the input handed to the on-key program.
            Byte[] devPin = Encoding.ASCII.GetBytes(args.Length > 0 ? args[0] : "22222222");
            Byte[] input = Encoding.ASCII.GetBytes(args.Length > 1 ? args[1] : "hello");
            // One 64-byte buffer receives output from every control call and from S4Execute, so
            // each read of it reflects only the most recent call.
            Byte[] buff = new Byte[64];
            // n is overwritten by each call with the number of bytes it produced or wrote.
            uint size = 0, n = 0, ret;
            // 1. 查找并打开设备
            NativeHelper.S4Enum(null, ref size);
            // The first S4Enum call, given null, reports the needed size in bytes, so dividing by
            // the struct size gives the key count; for example, two keys yield two array entries.
            NativeHelper.SENSE4_CONTEXT[] list = new NativeHelper.SENSE4_CONTEXT[size / Marshal.SizeOf<NativeHelper.SENSE4_CONTEXT>()];
            ret = NativeHelper.S4Enum(list, ref size);
            NativeHelper.SENSE4_CONTEXT ctx = list[0];
            // bID is printed as hex; the tests expect it to match the serial number read below.
            Console.WriteLine("S4Enum: {0}, {1} key(s), key ID {2}", ret, list.Length, Convert.ToHexString(ctx.bID));
            Console.WriteLine("S4Open: {0}", NativeHelper.S4Open(ref ctx));
            Console.WriteLine("S4_LED_WINK: {0}", NativeHelper.S4Control(ref ctx, NativeHelper.S4_LED_WINK, null, 0, null, 0, ref n));
            // 2. 读取设备信息
            Console.WriteLine("device type: {0}, {1}", NativeHelper.S4Control(ref ctx, NativeHelper.S4_GET_DEVICE_TYPE, null, 0, buff, 64, ref n), buff[0]);
            // Only the first n bytes are shown, n being set by this same call because C# evaluates
            // arguments left to right.
            Console.WriteLine("serial number: {0}, {1}", NativeHelper.S4Control(ref ctx, NativeHelper.S4_GET_SERIAL_NUMBER, null, 0, buff, 64, ref n), Convert.ToHexString(buff, 0, (int)n));
            // The first four bytes of the buffer are read as a uint in the machine's byte order.
            Console.WriteLine("free space: {0}, {1} bytes", NativeHelper.S4Control(ref ctx, NativeHelper.S4_GET_DEVICE_USABLE_SPACE, null, 0, buff, 64, ref n), BitConverter.ToUInt32(buff, 0));
            // 3. 验证开发商密码
            ret = NativeHelper.S4VerifyPin(ref ctx, devPin, (uint)devPin.Length, NativeHelper.S4_DEV_PIN);
            Console.WriteLine("S4VerifyPin: {0}", ret);
            // Stop early and close, since creating directories without the PIN fails with an
            // insufficient security state.
            if (ret != NativeHelper.S4_SUCCESS)
            {
                NativeHelper.S4Close(ref ctx);
                return;
            }
            // 4. 建立根目录和子目录
            Console.WriteLine("S4CreateDir \\: {0}", NativeHelper.S4CreateDir(ref ctx, "\\", 0, NativeHelper.S4_CREATE_ROOT_DIR));
            // The subdirectory is created under the root just made; changing into it means files
            // 0001 to 0003 are all written in \1001.
            Console.WriteLine("S4CreateDir 1001: {0}", NativeHelper.S4CreateDir(ref ctx, "1001", 0, NativeHelper.S4_CREATE_SUB_DIR));
            Console.WriteLine("S4ChangeDir \\1001: {0}", NativeHelper.S4ChangeDir(ref ctx, "\\1001"));
            // 5. 生成RSA密钥对并写入设备
            NativeHelper.R_RSA_PUBLIC_KEY rPub = new NativeHelper.R_RSA_PUBLIC_KEY();
            NativeHelper.R_RSA_PRIVATE_KEY rPri = new NativeHelper.R_RSA_PRIVATE_KEY();
            // rPub.bits is read after the generation call runs, because arguments are evaluated
            // left to right.
            Console.WriteLine("R_GenerateRsaKeys: {0}, {1} bits", NativeHelper.R_GenerateRsaKeys(ref rPub, ref rPri), rPub.bits);
            // The converted layouts are 256 bytes for the public key and 704 for the private key,
            // as the key format tests check.
            Byte[] pub = NativeHelper.GetBytes(NativeHelper.ToS4RsaPublicKey(rPub));
            Byte[] pri = NativeHelper.GetBytes(NativeHelper.ToS4RsaPrivateKey(rPri));
            // Data length and file size are both the full buffer length, so the file is created
            // exactly as large as the key.
            Console.WriteLine("S4WriteFile public key: {0}, {1} bytes", NativeHelper.S4WriteFile(ref ctx, "0001", 0, pub, (uint)pub.Length, (uint)pub.Length, ref n, NativeHelper.S4_CREATE_NEW, NativeHelper.S4_RSA_PUBLIC_FILE), n);
            Console.WriteLine("S4WriteFile private key: {0}, {1} bytes", NativeHelper.S4WriteFile(ref ctx, "0002", 0, pri, (uint)pri.Length, (uint)pri.Length, ref n, NativeHelper.S4_CREATE_NEW, NativeHelper.S4_RSA_PRIVATE_FILE), n);
            // Reading free space again shows how much the two key files used.
            Console.WriteLine("free space: {0}, {1} bytes", NativeHelper.S4Control(ref ctx, NativeHelper.S4_GET_DEVICE_USABLE_SPACE, null, 0, buff, 64, ref n), BitConverter.ToUInt32(buff, 0));
            // 6. 写入并执行可执行文件
            Byte[] exe = { 0x22 };
            // The tests expect this one-byte program to return its input unchanged.
            Console.WriteLine("S4WriteFile program: {0}, {1} bytes", NativeHelper.S4WriteFile(ref ctx, "0003", 0, exe, 1, 1, ref n, NativeHelper.S4_CREATE_NEW, NativeHelper.S4_EXE_FILE), n);
            ret = NativeHelper.S4Execute(ref ctx, "0003", input, (uint)input.Length, buff, 64, ref n);
            // Only the n bytes the program returned are decoded.
            Console.WriteLine("S4Execute: {0}, {1}", ret, Encoding.ASCII.GetString(buff, 0, (int)n));
            // 7. 关闭设备
            Console.WriteLine("S4Close: {0}", NativeHelper.S4Close(ref ctx));
        }
    }
}
