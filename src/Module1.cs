/*
 * Wraps a native CAN interface library, converting between an in-memory frame struct and the
 * 16-byte-per-frame byte layout the native send and receive calls use. Transmit packs a frame into
 * a byte buffer and hands its first element to PCI68XX_Transmit. Receive lets PCI68XX_Receive fill
 * a buffer and unpacks each returned frame into the caller's array. Both rely on bytecpy to move
 * the 8 data bytes.
 */
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace WindowsApplication1
{
    internal static class Module1
    {
        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_OpenDevice", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_OpenDevice(int DeviceInd);

        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_CloseDevice", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_CloseDevice(int DeviceInd);

        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_InitCan", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_InitCan(int DeviceInd, int CANInd, ref PCI68XX_INIT_CONFIG InitConfig);

        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_GetReceiveNum", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_GetReceiveNum(int DeviceInd, int CANInd);

        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_ClearBuffer", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_ClearBuffer(int DeviceInd, int CANInd);

        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_ResetCan", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_ResetCan(int DeviceInd, int CANInd);

        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_Transmit", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_Transmit(int DeviceInd, int CANInd, ref byte Sendbuf);

        [DllImport("PCI68XX.dll", EntryPoint = "PCI68XX_Receive", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern int PCI68XX_Receive(int DeviceInd, int CANInd, ref byte Receive, int length, int WaitTime);

        /// <summary>
        /// Each frame's data array must be allocated by Initialize (8 bytes, matching the
        /// VBFixedArray upper bound of 7) before Transmit reads it or Receive copies into it.
        /// </summary>
        public struct PCI68XX_CAN_OBJ
        {
            public int ID;
            public byte SendType;
            public byte RemoteFlag;
            public byte ExternFlag;
            public byte DataLen;

            [VBFixedArray(7)]
            public byte[] data;

            public void Initialize()
            {
                data = new byte[8];
            }
        }

        /// <summary>
        /// Passed by reference to PCI68XX_InitCan, so its field order and sizes set the memory
        /// layout handed to the DLL.
        /// </summary>
        public struct PCI68XX_INIT_CONFIG
        {
            public int AccCode;
            public int AccMask;
            public int Reserved;
            public byte Filter;
            public byte Timing0;
            public byte Timing1;
            public byte Mode;
        }

        /// <summary>
        /// Copies len bytes element by element. The checked block makes the long-to-int index casts
        /// throw OverflowException instead of wrapping, and out-of-range indices throw as usual.
        /// </summary>
        public static void bytecpy(ref byte[] desarr, long desoff, byte[] srcarr, long srcoff, long len)
        {
            checked
            {
                for (long i = 0L; i < len; i++)
                    desarr[(int)(desoff + i)] = srcarr[(int)(i + srcoff)];
            }
        }

        /// <summary>
        /// Builds one 16-byte record: 4 ID bytes, least significant first, then four flag and
        /// length bytes, then 8 data bytes at offset 8.
        /// </summary>
        public static int Transmit(int DeviceInd, int CANInd, ref PCI68XX_CAN_OBJ[] Sendbuf)
        {
            int k;
            int I;
            byte[] TmpBuf = new byte[16];
            k = 0;
            do
            {
                I = checked(16 * k);

                // For example, ID 0x123 gives bytes 0x23, 0x01, 0x00, 0x00.
                TmpBuf[I] = (byte)(Sendbuf[k].ID & 0xff);
                I += 1;
                TmpBuf[I] = (byte)(Sendbuf[k].ID >> 8 & 0xff);
                I += 1;
                TmpBuf[I] = (byte)(Sendbuf[k].ID >> 16 & 0xff);
                I += 1;
                TmpBuf[I] = (byte)(Sendbuf[k].ID >> 24 & 0xff);
                I += 1;
                TmpBuf[I] = Sendbuf[k].SendType;
                I += 1;
                // ExternFlag goes before RemoteFlag, unlike the struct's field order, and Receive
                // reads them in this same order.
                TmpBuf[I] = Sendbuf[k].ExternFlag;
                I += 1;
                TmpBuf[I] = Sendbuf[k].RemoteFlag;
                I += 1;
                TmpBuf[I] = Sendbuf[k].DataLen;
                I += 1;
                bytecpy(ref TmpBuf, I, Sendbuf[k].data, 0L, 8L);
                I += 8;
                k = k + 1;
            }
            while (k <= 0);
            // Passing the first element by ref hands the native call the address of the whole
            // buffer.
            return PCI68XX_Transmit(DeviceInd, CANInd, ref TmpBuf[0]);
        }

        public static int Receive(int DeviceInd, int CANInd, ref PCI68XX_CAN_OBJ[] Rec, int length, int WaitTime)
        {
            int j;
            int i;
            // Sixteen bytes per requested frame, so length 4 allocates 64 bytes.
            byte[] TmpBuf = new byte[checked(length * 16)];
            int Value = PCI68XX_Receive(DeviceInd, CANInd, ref TmpBuf[0], length, WaitTime);
            // A zero or negative result leaves Rec untouched and is returned unchanged.
            if (Value > 0)
            {
                for (j = 0; j < Value; j++)
                {
                    i = checked(16 * j);

                    // Reassembles the little-endian ID. For example, bytes 0x23, 0x01, 0x00, 0x00
                    // give 0x123.
                    Rec[j].ID = checked(TmpBuf[i] + (TmpBuf[i + 1] << 8) + (TmpBuf[i + 2] << 16) + (TmpBuf[i + 3] << 24));
                    i = checked(i + 4);
                    Rec[j].SendType = TmpBuf[i];
                    i += 1;
                    Rec[j].ExternFlag = TmpBuf[i];
                    i += 1;
                    Rec[j].RemoteFlag = TmpBuf[i];
                    i += 1;
                    Rec[j].DataLen = TmpBuf[i];
                    i += 1;
                    // Rec must hold at least Value elements whose data arrays are already
                    // allocated, or this copy throws.
                    bytecpy(ref Rec[j].data, 0L, TmpBuf, i, 8L);
                    i += 8;
                }
            }
            return Value;
        }
    }
}
