// Stand-in for the libusbK driver library (its .NET classes UsbK and LstK and the types they
// take), written from what the project calls. It lists and opens the boards of Fx2Board.cs
// instead of real USB devices.
using System;

namespace libusbK
{
    public enum KLST_FLAG
    {
        NONE = 0
    }

    public enum PipePolicyType
    {
        PIPE_TRANSFER_TIMEOUT = 3
    }

    public struct WINUSB_SETUP_PACKET
    {
        public byte RequestType;
        public byte Request;
        public ushort Value;
        public ushort Index;
        public ushort Length;
    }

    public struct WINUSB_PIPE_INFORMATION
    {
        public byte PipeId;
    }

    public struct KLST_DEV_COMMON_INFO
    {
        public int Vid;
        public int Pid;
    }

    public struct KLST_DEVINFO_HANDLE
    {
        public KLST_DEV_COMMON_INFO Common;
        public string DeviceDesc;
        public string DevicePath;
        public string SymbolicLink;
        internal Fx2Board Board;
    }

    /// <summary>
    /// The list of attached devices, walked once with MoveNext.
    /// </summary>
    public class LstK
    {
        private int m_next;

        /// <summary>
        /// The flags are ignored and the list is the fixed Fx2Board.All, whereas libusbK enumerates
        /// the attached devices.
        /// </summary>
        public LstK(KLST_FLAG flags)
        {
        }

        public bool Count(ref int count)
        {
            count = Fx2Board.All.Length;
            return true;
        }

        public bool MoveNext(out KLST_DEVINFO_HANDLE deviceInfo)
        {
            if (m_next >= Fx2Board.All.Length)
            {
                deviceInfo = new KLST_DEVINFO_HANDLE();
                return false;
            }
            deviceInfo = Fx2Board.All[m_next++].DeviceInfo;
            return true;
        }
    }

    /// <summary>
    /// An opened device. The state lives on the board, so every UsbK on one board sees it.
    /// </summary>
    public class UsbK : IDisposable
    {
        private Fx2Board m_board;

        public UsbK(KLST_DEVINFO_HANDLE deviceInfo)
        {
            m_board = deviceInfo.Board;
        }

        public bool ControlTransfer(WINUSB_SETUP_PACKET setupPacket, IntPtr buffer, int bufferLength, out int lengthTransferred, IntPtr overlapped)
        {
            return m_board.ControlTransfer(setupPacket, buffer, bufferLength, out lengthTransferred);
        }

        /// <summary>
        /// Only compares the number with STREAM_ALT_SETTING; libusbK sends the setting to the
        /// device.
        /// </summary>
        public bool SetCurrentAlternateSetting(byte altSettingNumber)
        {
            return altSettingNumber <= Fx2Board.STREAM_ALT_SETTING;
        }

        public bool QueryPipe(byte altSettingNumber, byte pipeIndex, out WINUSB_PIPE_INFORMATION pipeInfo)
        {
            pipeInfo = new WINUSB_PIPE_INFORMATION();
            if (altSettingNumber != Fx2Board.STREAM_ALT_SETTING || pipeIndex != 0)
            {
                return false;
            }
            pipeInfo.PipeId = Fx2Board.STREAM_PIPE_ID;
            return true;
        }

        public bool GetPipePolicy(byte pipeId, int policyType, ref int valueLength, int[] value)
        {
            return m_board.GetPipePolicy(pipeId, policyType, ref valueLength, value);
        }

        public bool SetPipePolicy(byte pipeId, int policyType, int valueLength, int[] value)
        {
            return m_board.SetPipePolicy(pipeId, policyType, valueLength, value);
        }

        public bool ReadPipe(byte pipeId, IntPtr buffer, int bufferLength, out int lengthTransferred, IntPtr overlapped)
        {
            return m_board.ReadPipe(pipeId, buffer, bufferLength, out lengthTransferred);
        }

        public bool GetDescriptor(byte descriptorType, byte index, int transferLength, byte[] buffer, int bufferLength, out int lengthTransferred)
        {
            return m_board.GetDescriptor(descriptorType, index, Math.Min(transferLength, bufferLength), buffer, out lengthTransferred);
        }

        /// <summary>
        /// Releases nothing here, whereas libusbK's Free closes the device handle; Dispose is empty
        /// too.
        /// </summary>
        public void Free()
        {
        }

        public void Dispose()
        {
        }
    }
}
