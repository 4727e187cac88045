using libusbK;
using System;
using System.Runtime.InteropServices;

namespace SyroVik_ns
{
    /// <summary>
    /// Sends and receives two-wire bus bytes through vendor control transfers on one UsbK handle,
    /// and keeps device identity, transfer settings and capture statistics.
    /// </summary>
    internal class I2C_Control
    {
        /// <summary>
        /// Bus addresses are passed in the setup packet's Index field, not in the data stage.
        /// </summary>
        public const byte IMAGE_SENSOR_I2C_ADDR = 0x5D;
        public const byte LED_I2C_ADDRESS = 0x2A;
        public const byte REQ_HOST_TO_DEVICE = 0x00;
        public const byte REQ_DEVICE_TO_HOST = 0x80;
        public const byte REQ_STANDARD = 0x00;
        public const byte REQ_CLASS = 0x20;
        public const byte REQ_VENDOR = 0x40;
        public const byte REQ_DEVICE = 0x00;
        public const byte REQ_INTERFACE = 0x01;
        public const byte REQ_ENDPOINT = 0x02;
        public const byte REQ_OTHER = 0x03;
        public const byte DEVICE_TYPE1 = 0x01;
        public const byte CONFIG_TYPE2 = 0x02;
        public const byte STRING_TYPE3 = 0x03;
        public const byte IFACE_TYPE4 = 0x04;
        public const byte ENDPNT_TYPE5 = 0x05;
        public const byte DEVQUAL_TYPE6 = 0x06;
        public const byte OTHERSPEED_TYPE7 = 0x07;
        public const ushort PID_LSCOPE = 0x1004;
        public const ushort VID_CYPRESS = 0x04B4;
        public const ushort PID_FX2_DEV = 0x8613;
        public const Int32 F1_IX = 0;
        public const Int32 F2_IX = 1;
        public const Int32 F3_IX = 2;
        public const Int32 WHITE_IX = 3;
        public const byte VR_ANCHOR_DLD = 0xA0;
        public const byte VR_I2C_READb2 = 0xB2;
        public const byte VR_I2C_WRITEb3 = 0xB3;
        public const byte VR_I2C_MT9P031_READb4 = 0xB4;
        public const byte VR_READ_GPIF_BYTEb6 = 0xB6;
        public const byte VR_READ_XDATAb7 = 0xB7;
        public const byte VR_READ_GPIF_N_BYTESb8 = 0xB8;
        public const byte VR_INIT_GPIFb9 = 0xB9;
        public const byte VR_IMAGE_SENSOR_CLK_MANAGED_WRITEba = 0xBA;
        public const byte VR_SET_IFCLK_SRCbb = 0xBB;
        public const byte CHIP_VERS_REG = 0;
        public const byte ROW_START_REG = 1;
        public const byte COL_START_REG = 2;
        public const byte ROW_SIZE_REG = 3;
        public const byte COL_SIZE_REG = 4;
        public const byte HOR_BLANK_REG = 5;
        public const byte VER_BLANK_REG = 6;
        public const byte OUT_CTRL_REG = 7;
        public const byte PXL_CLOCK_REG = 10;
        public const byte RESTART_REG = 11;
        public const byte RESET_REG = 13;
        public const byte PLL_CTRL_REG = 16;
        public const byte PLL_CONFIG1_REG = 17;
        public const byte PLL_CONFIG2_REG = 18;
        public const byte GLOBAL_GAIN_REG = 53;
        public const byte TEST_PTRN_REG = 160;
        public const byte PTRN_BAR_WIDTH = 164;
        public String m_strUsbName = String.Empty;                  // the USB port the device is connected to.
        public ushort m_u16VID;                                     // VID of this usb device
        public ushort m_u16PID;                                     // PID of this usb device
        public DateTime m_dtim1 = DateTime.Now;                     // Used for timing the run
        public DateTime m_dtim2 = DateTime.Now;                     // ""
        public TimeSpan m_tspnElapsed = TimeSpan.Zero;              // Elapsed time.
        public int m_s32WriteLength;                                // How many bytes are used in the command;
        public String m_strManufacter = String.Empty;               // Manufacuters id.
        public String m_strProduct = String.Empty;                  // Product id.
        public String m_strSerialNumber = String.Empty;
        public bool m_ynRunning = false;                            // If true, the video collection process is running
        public Int32 s32PixClkIX = 30;                              // Used to index the combo-box
        /// <summary>
        /// Together with m_s32QueueSize this sets how much memory the capture queue allocates: 16k
        /// times the queue size.
        /// </summary>
        public int m_s32BufferSize;                                 // Canned memory allocation size, peg to 16k for now.
        public int m_s32QueueSize;                                  // Number of buffers allocated
        public int m_s32PktsPerXfer;                                // Number of 512-byte packets to read per X-fer 64 to 160
        public int m_s32Successes = 0;                              // # of successful completions
        public int m_s32Failures = 0;                               // #failures
        public int m_s32ShortPackets = 0;
        public int m_s32Timeouts = 0;
        public int m_s32FrameCount = 0;                             // Number of frames collected
        public double m_dfpPartialFrames = 0;                       // The length of partial frames collected
        public double m_dfpSize = 0;
        public float m_sfpFramesPerSecond = 20;                     // Target transmission rate
        public double m_dfpXferBytes = 0;                           // The total number of bytes transferred
        public long m_s64XferRate = 0;                              // Actual bytes/sec transfer rate
        public bool m_ynAbortFrame;                                 // If true, user wants to abort a frame collection
        UsbK m_usbk;
        public Byte[] m_au8HexDownload;                             // The contents of the downloaded hex file.
        public Int32 m_s32DownloadLength;                           // The length of the downloaded hex file.
        public UInt16 m_u16EndAddr = 0;                             // The end address of the most recent parsed row.
        private const string WRITE_LEN_OVER_MAX = "Call to I2C_Control.Write with write length over max.";
        private const Int32 WRITE_BUF_SIZE = 64;
        /// <summary>
        /// Persistent 64-byte staging buffer; every Write copies into it, so it bounds the largest
        /// write and is shared between calls.
        /// </summary>
        private byte[] writeData = new byte[WRITE_BUF_SIZE];
        private Int32 writeLength;
        /// <summary>
        /// Serialises control transfers from any thread using this instance.
        /// </summary>
        private Object m_controlLockObj;

        // Constructor
        public I2C_Control(UsbK usbk)
        {
            m_usbk = usbk;
            m_controlLockObj = new Object();
        }

        // ************************ Write ************************

        public Boolean WriteOneByte(Int32 I2C_Address, Int32 writeData)
        {
            // Only the low 8 bits of writeData are sent; 0x1FF becomes 0xFF.
            Byte[] single = new Byte[1];
            single[0] = (Byte)writeData;
            return Write(I2C_Address, single, 1);
        }

        public unsafe Boolean Write(Int32 I2C_Address, Byte[] writeData, Int32 writeLength)
        {
            Boolean ynRetVal;
            WINUSB_SETUP_PACKET setupPacket;
            Int32 s32LengthTransferred = 0;

            // Rejects lengths over 64 before copying, since Array.Copy into the 64-byte buffer
            // would otherwise throw. A length of 0 still sends a request with no data stage.
            if (WRITE_BUF_SIZE < writeLength)
            {
                throw new InvalidOperationException(WRITE_LEN_OVER_MAX);
            }

            // Load up the basic structures for calling WinUsb_ControlTransfer
            setupPacket.RequestType = REQ_VENDOR;
            setupPacket.Request = VR_I2C_WRITEb3;
            setupPacket.Value = 0;
            setupPacket.Index = (UInt16)I2C_Address;
            // Length is cast to UInt16; the 64-byte cap keeps it in range.
            setupPacket.Length = (UInt16)writeLength;

            // We don't want anyone else calling the drivers while we do this.
            lock (m_controlLockObj)
            {
                // The bytes are staged inside the lock, so a write from another thread cannot
                // replace them before this transfer runs.
                this.writeLength = writeLength;
                // Throws if the caller's array is shorter than writeLength.
                Array.Copy(writeData, this.writeData, writeLength);

                // Only the transfer result is returned; the transferred byte count is not checked,
                // unlike Read.
                fixed (Byte* pWriteData = this.writeData)
                {
                    ynRetVal = m_usbk.ControlTransfer(setupPacket, (IntPtr)pWriteData,
                        writeLength, out s32LengthTransferred, IntPtr.Zero);
                }
            }
            return ynRetVal;
        }

        // ************************ Read ************************

        public Boolean ReadOneByte(Int32 I2C_Address, ref Byte readData)
        {
            Byte[] single = new Byte[1];
            Int32 s32Length = 1;
            Boolean ynRetVal;

            // A failed read still copies single[0], which is 0 from the fresh array, into
            // readData.
            ynRetVal = Read(I2C_Address, ref single, ref s32Length);
            readData = single[0];

            return ynRetVal;
        }

        // readLength is to specify how many bytes to read and indicates how many read actually occurred.
        public unsafe Boolean Read(Int32 I2C_Address, ref Byte[] readData, ref Int32 readLength)
        {
            Boolean ynRetVal;
            Int32 s32LengthTransferred = 0;

            // Make sure readLength isn't too big.
            if (readLength > readData.Length)
            {
                return false;
            }

            // Load up the basic structures for calling WinUsb_ControlTransfer
            WINUSB_SETUP_PACKET setupPacket;
            // 0x40 | 0x80 gives 0xC0, a vendor device-to-host request.
            setupPacket.RequestType = REQ_VENDOR | REQ_DEVICE_TO_HOST;
            setupPacket.Request = VR_I2C_READb2;
            setupPacket.Value = 0;
            setupPacket.Index = (UInt16)I2C_Address;
            setupPacket.Length = (UInt16)readLength;

            // We don't want anyone else calling the drivers while we do this.
            lock (m_controlLockObj)
            {
                // fixed pins the array, so the garbage collector cannot move it while the device
                // writes into it.
                fixed (Byte* pReadData = readData)
                {
                    ynRetVal = m_usbk.ControlTransfer(setupPacket, (IntPtr)pReadData,
                        readLength, out s32LengthTransferred, IntPtr.Zero);
                }
            }

            // This checks the actual length of the result returned, it should be the same as readLength.
            if (ynRetVal && (readLength == s32LengthTransferred))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
