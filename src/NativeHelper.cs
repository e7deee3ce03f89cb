using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace UsbKey4Tool { 
     /// <summary>
     /// These values are passed straight to the native key library and compared with its return
     /// codes.
     /// </summary>
     static class NativeHelper
    {
        // LED控制，LED长亮
         public static  uint S4_LED_UP = 4;
        // LED控制，LED灭
         public static  uint S4_LED_DOWN = 8;
        // LED控制，LED 闪烁
         public static  uint S4_LED_WINK = 40;
        // 获取设备类型
         public static  uint S4_GET_DEVICE_TYPE = (36 + 1);
        // 获取设备序列号
         public static  uint S4_GET_SERIAL_NUMBER = (36 + 2);
        // 获取设备虚环境类型
         public static  uint S4_GET_VM_TYPE = (36 + 3);
        // 获取设备可用空间
         public static  uint S4_GET_DEVICE_USABLE_SPACE = (36 + 5);
        // 设置设备ID
         public static  uint S4_SET_DEVICE_ID = (36 + 6);
        // 本地设备（缺省）
         public static  uint S4_LOCAL_DEVICE = 0;
        // 主设备（远程升级控制设备）
         public static  uint S4_MASTER_DEVICE = 128;
        // 子设备（远程升级被控设备）
         public static  uint S4_SLAVE_DEVICE = 192;
        // 8051模式
         public static  uint S4_VM_51 = 0;
        // 251 二进制模式
         public static  uint S4_VM_251_BINARY = 1;
        // 251 源代码模式
         public static  uint S4_VM_251_SOURCE = 2; 
        // 用户密码
         public static  uint S4_USER_PIN = 161;
        // 开发商密码
         public static  uint S4_DEV_PIN = 162;
        // 远程升级密码
         public static  uint S4_AUTHEN_PIN = 163;
        // RSA公钥文件
         public static  uint S4_RSA_PUBLIC_FILE = 6;
        // RSA私钥文件（加密机私钥文件）
         public static  uint S4_RSA_PRIVATE_FILE = 7;
        // 执行文件
         public static  uint S4_EXE_FILE = 8;
        // 数据文件
         public static  uint S4_DATA_FILE = 9;
        // 建立新文件
         public static  uint S4_CREATE_NEW = 165;
        // 修改的文件
         public static  uint S4_UPDATE_FILE = 166;
        // 密钥对生成文件（加密机公钥文件）
         public static  uint S4_KEY_GEN_RSA_FILE = 167;
        // 设置权限
         public static  uint S4_SET_LICENCES = 168;  
        // 根目录创建
        public static uint S4_CREATE_ROOT_DIR = 171; 
        // 子目录创建
        public static uint S4_CREATE_SUB_DIR = 172; 
        // 模块创建
        public static uint S4_CREATE_MODULE = 173; 
        // 普通文件
         public static  uint S4_FILE_READ_WRITE = 0;
        // 可执行文件
         public static  uint S4_FILE_EXECUTE_ONLY = (16 << 4);
        // 悬挂文件
         public static  uint S4_CREATE_PEDDING_FILE = (128 << 6);
        // 成功
         public static  uint S4_SUCCESS = 0;
        // 操作的设备没有电源
         public static  uint S4_UNPOWERED = 1;
        // 输入的参数不正确
         public static  uint S4_INVALID_PARAMETER = 2;
        // 设备操作失败
         public static  uint S4_COMM_ERROR = 3;
        // 命令代码无效
         public static  uint S4_PROTOCOL_ERROR = 4;
        // 设备忙
         public static  uint S4_DEVICE_BUSY = 5;
        // 设备被移除
         public static  uint S4_KEY_REMOVED = 6;
        // 无效的外部缓冲区
         public static  uint S4_INSUFFICIENT_BUFFER = 17;
        // 没有枚举设备
         public static  uint S4_NO_LIST = 18;
        // 一般错误
         public static  uint S4_GENERAL_ERROR = 19;
        // 不支持的功能
         public static  uint S4_UNSUPPORTED = 20;

        // 设备类型不匹配
         public static  uint S4_DEVICE_TYPE_MISMATCH = (32 + 0);
        // 文件长度大于32KB
         public static  uint S4_FILE_SIZE_CROSS_7FFF = (32 + 1);
        // 设备不支持当前命令
         public static  uint S4_DEVICE_UNSUPPORTED = 0x6A81;
        // 文件不存在
         public static  uint S4_FILE_NOT_FOUND = 0x6A82;
        // 安全状态不满足
         public static  uint S4_INSUFFICIENT_SECU_STATE = 0x6982;
        // 目录已经存在
         public static  uint S4_DIRECTORY_EXIST = 0x6901;
        // 文件已经存在
         public static  uint S4_FILE_EXIST = 0x6A80;
        // 空间不足
         public static  uint S4_INSUFFICIENT_SPACE = 0x6A84;
        // 偏移地址超界
         public static  uint S4_OFFSET_BEYOND = 0x6B00;
        // PIN锁死
         public static  uint S4_PIN_BLOCK = 0x6983;
        // 文件类型不匹配
         public static  uint S4_FILE_TYPE_MISMATCH = 0x6981;
        // 找不到相应密钥
         public static  uint S4_CRYPTO_KEY_NOT_FOUND = 0x9403;
        // 应用认证锁死
         public static  uint S4_APPLICATION_TEMP_BLOCK = 0x6985;
        // 应用认证锁死
         public static  uint S4_APPLICATION_PERM_BLOCK = 0x9303;
         /// <summary>
         /// This one is int rather than uint, so comparing it with a uint status widens both sides
         /// to long. 103 &lt;&lt; 8 is 26368 (0x6700).
         /// </summary>
         public static  int S4_DATA_BUFFER_LENGTH_ERROR = (103 << 8);
        // 指令在 Code 的有效区(64KByte)
         public static  uint S4_CODE_RANGE = (1 << 16);
        // 执行到 RAM 硬件保留的操作指令
         public static  uint S4_CODE_RESERVED_INST = (1 << 17);
        // RAM 操作越界
         public static  uint S4_CODE_RAM_RANGE = (1 << 18);
        // BIT 操作越界
         public static  uint S4_CODE_BIT_RANGE = (1 << 19);
        // SFR 操作越界
         public static  uint S4_CODE_SFR_RANGE = (1 << 20);
        // XRAM 操作越界
         public static  uint S4_CODE_XRAM_RANGE = (1 << 21);
        // 未知错误
         public static  uint S4_ERROR_UNKNOWN = uint.MaxValue;
         
        //------------------------定义结构体------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public  struct R_RSA_PUBLIC_KEY
         {
            /// <summary>
            /// Field order and the ByValArray sizes set the unmanaged layout, so they must stay as
            /// they are.
            /// </summary>
            public uint bits;   /* length in bits of modulus */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] modulus;  /* modulus */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] exponent; /* public exponent */
        }

        /// <summary>
        /// The layout is 4 + 5×128 + 64 bytes of data. It has the same fields as S4_RSA_PRIVATE_KEY
        /// plus a leading bit count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public  struct R_RSA_PRIVATE_KEY
        {
            public uint bits;   /* length in bits of modulus */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] modulus;  /* modulus */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] publicExponent;   /* public exponent */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] exponent; /* private exponent */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] prime;    /* prime factor p of modulus */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] primeExponent;    /* p's exponent */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] coefficient;	/* u.c = 1 (mod p) */
        }

        // 设备的上下文信息结构
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public  struct SENSE4_CONTEXT
         {
             /// <summary>
             /// This struct is passed by reference to every native call, so field order and array
             /// sizes must stay as they are. hLock takes 8 bytes in both 32-bit and 64-bit
             /// processes.
             /// </summary>
             public  uint dwIndex;    //  设备上下文结构的索引号
             public  uint dwVersion;  //  设备上下文结构的版本号
             public  ulong hLock;      //  文件句柄，内部使用。
             //  预留内部使用
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
             public byte[] reserve;
             //  设备的ATR码
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 56)]
             public byte[] bAtr;
             //  唯一安全模块ID
             [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
             public byte[] bID;
             //  设备的ATR码长度，单位字节。
             public uint dwAtrLen;
         };

        /// <summary>
        /// This struct has no bit count. GetBytes and GetS4PriKey treat it as a fixed 704-byte
        /// block: five 128-byte fields, then 64 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public  struct S4_RSA_PRIVATE_KEY
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] modulus;  // Modulus N = p*q
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] publicExponent;   /*public exponent */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] exponent; //D
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] prime;    //prime factor
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] primeExponent;    //Exponent prime
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            public byte[] coefficient;	// D mod (P-1) */
        }
        /// <summary>
        /// This struct has no bit count. GetBytes serializes it as modulus followed by exponent.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public  struct S4_RSA_PUBLIC_KEY
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] modulus;  /* modulus */
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
            public byte[] exponent; /* public exponent */
        };
       
        //int __stdcall S4Enum(PSENSE4_CONTEXT *S4_Context,unsigned int *Size);
        [DllImport("Sense4.dll")]
        public static extern uint S4Enum([MarshalAs(UnmanagedType.LPArray), Out] SENSE4_CONTEXT[] s4_context, ref uint size);
        //int __stdcall S4Open(SENSE4_CONTEXT * S4_Context);
        [DllImport("Sense4.dll")]
        public static extern uint S4Open(ref SENSE4_CONTEXT s4_context);
        //int __stdcall S4Close( SENSE4_CONTEXT * S4_Context);
        [DllImport("Sense4.dll")]
        public static extern uint S4Close(ref SENSE4_CONTEXT s4_context);
        //int __stdcall S4Control( SENSE4_CONTEXT *S4_Context, \
        //                        unsigned int S4_Control_Code,\
        //                        unsigned char *InBuffer,\
        //                        unsigned int InBuffLen,\
        //                        unsigned char *OutBuffer,\
        //                        unsigned int OutBuffLen,\
        //                        unsigned int *BytesReturned);
        [DllImport("Sense4.dll")]
        public static extern uint S4Control(ref SENSE4_CONTEXT s4Ctx, uint ctlCode, Byte[] inBuff,uint inBuffLen, Byte[] outBuff ,uint outBuffLen, ref uint BytesReturned);
        
        //int __stdcall S4CreateDir( SENSE4_CONTEXT * m_S4_Context ,const char* DirID, 
        //                          unsigned int DirSize, unsigned int Flags);
        [DllImport("Sense4.dll")]
        public static extern uint S4CreateDir(ref SENSE4_CONTEXT s4Ctx, string DirID, uint DirSize, uint Flags);

        //int __stdcall S4ChangeDir( SENSE4_CONTEXT * m_S4_Context ,const char *Path);
        [DllImport("Sense4.dll")]
        public static extern uint S4ChangeDir(ref SENSE4_CONTEXT s4Ctx, string Path);

        //int __stdcall S4EraseDir( SENSE4_CONTEXT * m_S4_Context ,const char* DirID);
        [DllImport("Sense4.dll")]
        public static extern uint S4EraseDir(ref SENSE4_CONTEXT s4Ctx, string DirID);

        //int __stdcall S4VerifyPin( SENSE4_CONTEXT * m_S4_Context ,const unsigned char *Pin,
        //                            unsigned int PinLen, unsigned int PinType);
        [DllImport("Sense4.dll")]
        public static extern uint S4VerifyPin(ref SENSE4_CONTEXT s4Ctx, Byte[] Pin, uint PinLen,uint PinType);
        //int __stdcall S4ChangePin( SENSE4_CONTEXT * m_S4_Context ,const unsigned char *OldPin, unsigned int OldPinLen, 
        //                            const unsigned char *NewPin,unsigned int NewPinLen, unsigned int PinType);
        [DllImport("Sense4.dll")]
        public static extern uint S4ChangePin(ref SENSE4_CONTEXT s4Ctx, Byte[] OldPin, uint OldPinLen,Byte[] NewPin, uint NewPinLen, uint PinType);
        //写入CreateFile或UpdateFile建立的文件中
        //int __stdcall S4WriteFile(SENSE4_CONTEXT *m_S4_Context, 
        //                          char* FileID, 
        //                          unsigned int Offset, 
        //                          unsigned char * Buffer, 
        //                          unsigned int BufferSize, 
        //                          unsigned int FileSize, 
        //                          unsigned int* BytesWritten, 
        //                          unsigned char Flags, 
        //                          unsigned int FileType
        [DllImport("Sense4.dll")]
        public static extern uint S4WriteFile(ref SENSE4_CONTEXT s4Ctx, string FileID, uint Offset, Byte[] Buffer, uint BufferSize, uint FileSize, ref uint BytesWritten, uint Flags, uint FileType);
        // 执行CreateFile或UpdateFile建立的文件
        //int __stdcall  S4Execute( SENSE4_CONTEXT *m_S4_Context, 
        //                         const char *FileID, 
        //                         const unsigned char *InBuffer, 
        //                         unsigned int InbufferSize, 
        //                         unsigned char *OutBuffer, 
        //                         unsigned int OutBufferSize, 
        //                         unsigned int *BytesReturned);
        [DllImport("Sense4.dll")]
        public static extern uint S4Execute(ref SENSE4_CONTEXT s4Ctx, string FileID, Byte[] InBuffer, uint InbufferSize, Byte[] OutBuffer, uint OutBufferSize, ref uint BytesReturned);
        //x86架构下应用：

        //int R_GenerateRsaKeys（
        //                        R_RSA_PUBLIC_KEY * rPubKey,
        //                       R_RSA_PRIVATE_KEY * rPriKey
        //    );
        [DllImport("crypt.dll")]
        public static extern int R_GenerateRsaKeys(ref R_RSA_PUBLIC_KEY pPubKey,ref R_RSA_PRIVATE_KEY pPriKey);
        //x64架构下应用：
        //硬件平台上生成的RSA密钥数据长度与API函数R_GenerateRsaKeys生成的RSA密钥数据长度不一致，
        //因此我们提供了从R_RSA数据结构到S4_RSA数据结构的函数转换：
        //S4_RSA_PUBLIC_KEY * ToS4RsaPublicKey(R_RSA_PUBLIC_KEY * rRsaPublicKey)；
        //S4_RSA_PRIVATE_KEY * ToS4RsaPrivateKey(R_RSA_PRIVATE_KEY* rRsaPrivateKey)；

        public static S4_RSA_PRIVATE_KEY ToS4RsaPrivateKey(R_RSA_PRIVATE_KEY rRsaPrivateKey)
        {
            // This is a plain local, not a new instance. It compiles only because every field is
            // assigned below before the return.
            S4_RSA_PRIVATE_KEY s;
            // These are array assignments, so the result shares the same byte arrays as the input.
            // A write through either struct is seen by the other. The bits value is dropped.
            s.coefficient = rRsaPrivateKey.coefficient;
            s.exponent = rRsaPrivateKey.exponent;
            s.modulus = rRsaPrivateKey.modulus;
            s.prime = rRsaPrivateKey.prime;
            s.primeExponent = rRsaPrivateKey.primeExponent;
            s.publicExponent = rRsaPrivateKey.publicExponent;
            return s;
        }

        /// <summary>
        /// The output is modulus, publicExponent, exponent, prime, primeExponent, coefficient, in
        /// that order. This order must match the offsets in GetS4PriKey. With fields of 128 bytes
        /// and a 64-byte coefficient, the result is 704 bytes.
        /// </summary>
        public static Byte[] GetBytes(S4_RSA_PRIVATE_KEY pri)
        {
            List<byte> bytes = new List<byte>();
            // A null field makes AddRange throw ArgumentNullException, as happens with a
            // default-constructed struct.
            bytes.AddRange(pri.modulus);
            bytes.AddRange(pri.publicExponent);
            bytes.AddRange(pri.exponent);
            bytes.AddRange(pri.prime);
            bytes.AddRange(pri.primeExponent);
            bytes.AddRange(pri.coefficient);
            return bytes.ToArray();
        }

        /// <summary>
        /// This reverses GetBytes(S4_RSA_PRIVATE_KEY). It needs at least 704 bytes, and any extra
        /// bytes are ignored. A shorter array makes Array.Copy throw ArgumentException, and a null
        /// array makes it throw ArgumentNullException.
        /// </summary>
        public static S4_RSA_PRIVATE_KEY GetS4PriKey(Byte[] bytes)
        {
            S4_RSA_PRIVATE_KEY s = new S4_RSA_PRIVATE_KEY();
            // Each field gets a fresh array, so the result does not share storage with the input.
            s.modulus = new Byte[128];
            Array.Copy(bytes, 0, s.modulus, 0, 128);
            s.publicExponent = new Byte[128];
            Array.Copy(bytes, 128, s.publicExponent, 0, 128);
            s.exponent = new Byte[128];
            Array.Copy(bytes, 256, s.exponent, 0, 128);
            s.prime = new Byte[128];
            Array.Copy(bytes, 384, s.prime, 0, 128);
            s.primeExponent = new Byte[128];
            // Offsets step by 128: 0, 128, 256, 384, 512. The coefficient takes the last 64 bytes,
            // from 640 to 703.
            Array.Copy(bytes, 512, s.primeExponent, 0, 128);
            s.coefficient = new Byte[64];
            Array.Copy(bytes, 640, s.coefficient, 0, 64);
            return s;
        }

        /// <summary>
        /// The arrays are shared by reference with the input, not copied. The bits value is
        /// dropped.
        /// </summary>
        public static S4_RSA_PUBLIC_KEY ToS4RsaPublicKey(R_RSA_PUBLIC_KEY rRsaPublicKey)
        {
            S4_RSA_PUBLIC_KEY s = new S4_RSA_PUBLIC_KEY();
            s.exponent = rRsaPublicKey.exponent;
            s.modulus = rRsaPublicKey.modulus;
            return s;
        }

        /// <summary>
        /// The result is modulus then exponent, 256 bytes when both arrays are 128 bytes long. A
        /// null field makes AddRange throw ArgumentNullException.
        /// </summary>
        public static Byte[] GetBytes(S4_RSA_PUBLIC_KEY pub)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(pub.modulus);
            bytes.AddRange(pub.exponent);
            return bytes.ToArray();
        }
    }
}
