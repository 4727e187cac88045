/*
 * Controls an image sensor over USB: register writes go through an I2C_Control helper with the
 * register address sent first, while reads are issued here directly as vendor device-to-host
 * control transfers. Every 16-bit register word travels high byte first, and the higher-level
 * methods are built from WriteWord16 and ReadWord16. PLL setup wraps its configuration writes in
 * the soft-standby sequences and bypass writes. Window sizing centres the requested size, adjusts
 * parity and records the size only after all four writes succeed. Gain setting picks one of three
 * register encodings by the range the gain falls in.
 */
using libusbK;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyroVik_ns
{
    internal class MT9P031_Control
    {
        // The 7-bit nominal I2C *address* for the host to
        // target the MT9P031. ( i.e., without the bit for RD/WR.)
        const byte IMAGE_SENSOR_I2C_ADDR = 93; // = 5D hex

        /// <summary>
        /// Shared USB handle: Read uses it directly, and the I2C_Control built in the constructor
        /// is given the same handle for writes.
        /// </summary>
        private UsbK m_usbk;
        private I2C_Control pvtI2C_Control;
        private byte pvtI2C_7bitAddress;

        private uint pvtEXTCLK_frequency;

        private MT9P031_Const.WindowSize m_imageWindow;

        public MT9P031_Control(UsbK usbk)
        {
            m_usbk = usbk;

            // Must be set before any transfer, because Write passes it to I2C_Control and Read
            // places it in the setup packet's Index field.
            this.I2C_7bitAddress = IMAGE_SENSOR_I2C_ADDR;
            i2C_Control = new I2C_Control(m_usbk);

            // Creates the window-size object, so GetWindowSize has something to return even before
            // any SetWindowSize call.
            MT9P031_Control_Init();
        }

        public I2C_Control i2C_Control
        {
            get { return pvtI2C_Control; }
            set { pvtI2C_Control = value; }
        }

        public byte I2C_7bitAddress
        {
            get { return pvtI2C_7bitAddress; }
            set { pvtI2C_7bitAddress = value; }
        }

        public bool Write(byte registerAddress, ref byte[] writeData)
        {
            // Form a buffer for "register address + data bytes"
            byte[] writeRegAndDataBytes = new byte[writeData.Length + 1];
            // The register address goes ahead of the data, so WriteWord16(4, 0x0A1F) sends the
            // three bytes {4, 0x0A, 0x1F}.
            writeRegAndDataBytes[0] = registerAddress;
            Array.Copy(writeData, 0, writeRegAndDataBytes, 1, writeData.Length);

            //Note that this class owns the device addressing method
            // and leaves it to the i2C_Control to determine the
            // low level mechanics.
            return i2C_Control.Write(this.I2C_7bitAddress,
                writeRegAndDataBytes,
                writeRegAndDataBytes.Length);
        }

        /// <summary>
        /// Packs the request into one setup packet: Value holds the first register, Index the 7-bit
        /// bus address and Length the byte count. readLengthBytes is a byte, so one call reads at
        /// most 255 bytes, and readDataBytes must be at least that long.
        /// </summary>
        public unsafe bool Read(byte firstRegisterAddress, //<<<< assume register address auto-increments
                                    ref byte[] readDataBytes, ref byte readLengthBytes)
        {
            int xfer = 0;
            WINUSB_SETUP_PACKET setupPacket;
            setupPacket.RequestType = I2C_Control.REQ_VENDOR | I2C_Control.REQ_DEVICE_TO_HOST;
            setupPacket.Request = I2C_Control.VR_I2C_MT9P031_READb4;
            setupPacket.Value = firstRegisterAddress;   // Write "first-register address" here.
            setupPacket.Index = this.I2C_7bitAddress;   // The device's 7-bit I2C bus address
            setupPacket.Length = readLengthBytes;       // Size in bytes of the Data Stage

            // fixed pins readDataBytes while the device writes into it.
            fixed (byte* pReadDataBytes = readDataBytes)
            {
                // The fixed block keeps the array from moving while the native transfer writes
                // into it through the raw pointer.
                if (m_usbk.ControlTransfer(setupPacket,
                    //Host accepts FROM device:
                    (IntPtr)pReadDataBytes,
                    readLengthBytes,
                    out xfer,
                    /*overlapped*/ IntPtr.Zero))
                {
                    // A short transfer counts as a failure even though some bytes may already be
                    // in readDataBytes.
                    if (readLengthBytes == xfer)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public bool ReadWord16(byte regNumber, ref UInt16 regWord)
        {
            bool rslt = false;
            byte xferBytes = 2;
            byte[] readWordBytes = new byte[2];
            // On failure regWord is left unchanged and false is returned.
            rslt = this.Read(regNumber, ref readWordBytes, ref xferBytes);

            if (!rslt)
            {
                return false;
            }

            // First byte is the high byte: {0x12, 0x34} gives 0x1234.
            regWord = (UInt16)((readWordBytes[0] << 8) + readWordBytes[1]);

            return rslt;
        }

        public bool WriteWord16(byte regNumber, UInt16 regWord)
        {
            // Split high byte first to match ReadWord16, e.g. 0x1F82 becomes {0x1F, 0x82}.
            byte highByteOfWord = (byte)(regWord >> 8);

            byte lowByteOfWord = (byte)(regWord & 0xff);

            byte[] writeWordBytes = { highByteOfWord, lowByteOfWord };

            return Write(registerAddress: regNumber, writeData: ref writeWordBytes);
        }

        //"MT9P031 Rev1 or Rev2"
        public bool EnterSoftStandby()
        {
            //bits 0:1 in Reg 0x0B toggled 10 followed by 11
            if (!WriteWord16(MT9P031_Const.Restart_reg11, 2)) // = 0000000000000010
                return false;
            // Each step returns false on the first failed write, and the writes already sent stay
            // applied.
            if (!WriteWord16(MT9P031_Const.Restart_reg11, 3)) // = 0000000000000011
                return false;

            // 8066 and 8064 differ only in bit 1; here the final value leaves that bit clear.
            if (!WriteWord16(MT9P031_Const.OutputControl_reg7, 8066)) // = 0x1F82
                return false;

            if (!WriteWord16(MT9P031_Const.OutputControl_reg7, 8064)) // = 0x1F80
                return false;

            // Leaves the low two bits of the restart register at 01.
            if (!WriteWord16(MT9P031_Const.Restart_reg11, 1))
                return false;

            return true;
        }

        public bool ExitSoftStandby()
        {
            // Same sequence as EnterSoftStandby except that register 7 is written in reverse
            // order, so bit 1 ends set.
            if (!WriteWord16(MT9P031_Const.Restart_reg11, 2))
                return false;
            if (!WriteWord16(MT9P031_Const.Restart_reg11, 3))
                return false;

            if (!WriteWord16(MT9P031_Const.OutputControl_reg7, 8064))
                return false;
            if (!WriteWord16(MT9P031_Const.OutputControl_reg7, 8066))
                return false;

            if (!WriteWord16(MT9P031_Const.Restart_reg11, 1))
                return false;

            return true;
        }

        public uint EXTCLK_frequency
        {
            get { return pvtEXTCLK_frequency; }
            set { pvtEXTCLK_frequency = value; }
        }

        public bool SetDividePixelClock(UInt16 DividePixelClock_val)
        {
            // Read-modify-write: a failed read returns false before anything is written.
            UInt16 valueInRegister = default(UInt16);

            // Grab the current 16-bit value in the pixel clock control register:
            if (!ReadWord16(MT9P031_Const.PixelClockControl_reg10, ref valueInRegister))
            {
                return false;
            }

            // Clear the low 7-bits that represent the divider:
            valueInRegister &= 0xFF80;

            // Make sure only low 7-bits are used, and set the register's bits:
            valueInRegister += (UInt16)(DividePixelClock_val & MT9P031_Const.PixelClockControl.DividePixelClock_bm0to6);

            // Example: register 0x8005 with divider 2 gives 0x8005 & 0xFF80 = 0x8000, then 0x8002.
            // Adding acts like OR here because the low seven bits were cleared first.
            return WriteWord16(MT9P031_Const.PixelClockControl_reg10, valueInRegister);
        }

        public bool SetPLLParameters(MT9P031_Types.PLL_Parameters PLL_Parameters)
        {
            UInt16 pllConfig1Value, pllConfig2Value;

            // m sits above the shift given by PLL_m_Factor_os8 and n occupies the low bits; both
            // come from the caller unchecked.
            pllConfig1Value = (UInt16)((PLL_Parameters.PLL_m_Factor << MT9P031_Const.PLLConfig1.PLL_m_Factor_os8) +
                                                         PLL_Parameters.PLL_n_Divider);

            pllConfig2Value = PLL_Parameters.PLL_p1_Divider;

            // PLL control: bypass
            if (!WriteWord16(MT9P031_Const.PLLControl_reg16, 0x51))
            {
                return false;
            }

            // Both PLL config registers are written while the sensor is in soft standby, and PLL
            // control is written as 0x51 both before and after.
            if (!EnterSoftStandby())
                return false;

            // PLL config 1: m factor and n divider
            if (!WriteWord16(MT9P031_Const.PLLConfig1_reg17, pllConfig1Value))
            {
                return false;
            }

            // PLL config 2: p1 divider
            if (!WriteWord16(MT9P031_Const.PLLConfig2_reg18, pllConfig2Value))
            {
                return false;
            }

            // 10 ms pause between writing the configuration and leaving standby.
            Thread.Sleep(10);

            if (!ExitSoftStandby())
                return false;

            // PLL control: bypass
            if (!WriteWord16(MT9P031_Const.PLLControl_reg16, 0x51))
            {
                return false;
            }

            // Another 10 ms pause before switching from 0x51 to 0x53, which differ only in bit 1.
            Thread.Sleep(10);

            // PLL control: use PLL
            if (!WriteWord16(MT9P031_Const.PLLControl_reg16, 0x53))
            {
                return false;
            }

            return true;
        }

        //------------------------------------------------------------
        #region Window Controls

        private void MakeEven(ref int maybeOdd)
        {
            // Rounds odd values up: 7 becomes 8, and -3 becomes -2 because -3 % 2 is -1.
            if (maybeOdd % 2 != 0)
            {
                maybeOdd++;
            }
        }

        private void MakeOdd(ref int maybeEven)
        {
            // Rounds even values down: 8 becomes 7, and 0 becomes -1.
            if (maybeEven % 2 == 0)
            {
                maybeEven--;
            }
        }

        //Default window construction
        private void MT9P031_Control_Init()
        {
            //Construct the window size struct
            m_imageWindow = new MT9P031_Const.WindowSize();
        }

        public MT9P031_Const.WindowSizeElement GetWindowSize()
        {
            return m_imageWindow.currentWindowSize;
        }

        public bool SetWindowSize(MT9P031_Const.WindowSizeElement windowSizeElement)
        {
            int maxMapRows = MT9P031_Const.ActiveArrayHeight;         // Y
            int maxMapColumns = MT9P031_Const.ActiveArrayWidth;   // X

            // The subtraction and the halving are integer arithmetic, so an odd difference is
            // truncated before Math.Ceiling sees it; a difference of 641 yields 320, then the
            // start offset is added and the result is made even.
            int rightOffsetEven = (int)Math.Ceiling((decimal)((maxMapColumns - windowSizeElement.width) / 2));
            rightOffsetEven += MT9P031_Const.ColumnActivePixelStartOffset;
            MakeEven(ref rightOffsetEven);

            int topOffsetEven = (int)Math.Ceiling((decimal)((maxMapRows - windowSizeElement.height) / 2));
            topOffsetEven += MT9P031_Const.RowActivePixelStartOffset;
            MakeEven(ref topOffsetEven);

            // Width 640 becomes 641 and stays, while width 641 becomes 642 and is lowered back to
            // 641.
            int columnSizeOdd = windowSizeElement.width + 1;
            MakeOdd(ref columnSizeOdd);

            int rowSizeOdd = windowSizeElement.height + 1;
            MakeOdd(ref rowSizeOdd);

            Trace.WriteLine(string.Format("Request from Aptina: columnSize = {0}, rowSize = {1}, columnStart = {2}, rowStart = {3}.", columnSizeOdd, rowSizeOdd, rightOffsetEven, topOffsetEven));

            // Column size, row size, column start, row start
            bool rslt = WriteWord16(MT9P031_Const.ColumnSize_reg4, (UInt16)columnSizeOdd);
            // The writes stop at the first failure; registers already written keep their new
            // values.
            if (rslt)
                rslt = WriteWord16(MT9P031_Const.RowSize_reg3, (UInt16)rowSizeOdd);
            if (rslt)
                rslt = WriteWord16(MT9P031_Const.ColumnStart_reg2, (UInt16)rightOffsetEven);
            if (rslt)
                rslt = WriteWord16(MT9P031_Const.RowStart_reg1, (UInt16)topOffsetEven);

            // Stores the requested size, not the adjusted register values, and only when every
            // write succeeded.
            if (rslt)
                m_imageWindow.currentWindowSize = windowSizeElement;

            return rslt;
        }

        #endregion

        #region Gain Control

        /// <summary>
        /// Picks one of three encodings by gain range: [1, 4.125), [4.125, 8.5) and [8.5, 128]. A
        /// gain below 1 or above 128 returns false and writes nothing. An unknown channel also
        /// returns false and writes nothing.
        /// </summary>
        public bool SetColorChannelGain(MT9P031_Const.GainColorChannel gainColorChannel,
                                                        decimal gain_1to128)
        {
            bool rslt = false;
            UInt16 vendorSetting;

            //prechecks
            if ((1m <= gain_1to128) &&
                (gain_1to128 < 4.125m))
            {
                // Low range encodes gain times 8, so 3.5 gives 28.
                vendorSetting = MakeLowRangeGainWord(gain_1to128);
            }
            else if ((4.125m <= gain_1to128) && (gain_1to128 < 8.5m))
            {
                // Mid range encodes gain times 4 with bit 0x40 set, so 6 gives 24 | 0x40 = 0x58.
                vendorSetting = MakeMidRangeGainWord(gain_1to128);
            }
            else if ((8.5m <= gain_1to128) && (gain_1to128 <= 128m))
            {
                // High range puts the rounded gain minus 8 in the upper byte and ORs in 0x60, so
                // 16 gives 0x0860.
                vendorSetting = MakeHighRangeGainWord(gain_1to128);
            }
            else
                return false;

            #region Send command to Syberio
            // Every gain register uses the same encoding, and the channel only selects which
            // register is written.
            switch (gainColorChannel)
            {
                case MT9P031_Const.GainColorChannel.Green1GainColorChannel:
                    rslt = WriteWord16(MT9P031_Const.Green1Gain_reg43, vendorSetting);
                    break;
                case MT9P031_Const.GainColorChannel.BlueGainColorChannel:
                    rslt = WriteWord16(MT9P031_Const.BlueGain_reg44, vendorSetting);
                    break;
                case MT9P031_Const.GainColorChannel.RedGainColorChannel:
                    rslt = WriteWord16(MT9P031_Const.RedGain_reg45, vendorSetting);
                    break;
                case MT9P031_Const.GainColorChannel.Green2GainColorChannel:
                    rslt = WriteWord16(MT9P031_Const.Green2Gain_reg46, vendorSetting);
                    break;
                default:
                    rslt = false;
                    break;
            }
            #endregion

            return rslt;
        }

        private UInt16 MakeLowRangeGainWord(decimal gain)
        {
            // Pre-check:
            if (gain < 1m)
            {
                // The clamp matters only for gains above 4: 4.1 is clamped to 4 and gives 32.
                gain = 1m;
            }
            else if (gain > 4m)
            {
                gain = 4m;
            }

            // Math.Round on a decimal rounds halves to even, so 2.0625 * 8 = 16.5 gives 16.
            return (UInt16)Math.Round(gain * 8);
        }

        private UInt16 MakeMidRangeGainWord(decimal gain)
        {
            //Pre-check:
            if (gain < 4.25m)
            {
                // Because of this lower bound, 4.125 is raised to 4.25 and encodes as 17 | 0x40 =
                // 0x51.
                gain = 4.25m;
            }
            else if (gain > 8m)
            {
                gain = 8m;
            }

            UInt16 regBitsForGainMultiplier =
                                        (UInt16)Math.Round(gain * 4);
            return (UInt16)(0x40 | regBitsForGainMultiplier);
        }

        private UInt16 MakeHighRangeGainWord(decimal gain)
        {
            // Pre-check:
            if (gain < 9m)
            {
                // Gains from 8.5 up to 9 are raised to 9, giving 1 << 8 | 0x60 = 0x0160.
                gain = 9m;
            }
            else if (gain > 128m)
            {
                gain = 128m;
            }

            // At the top of the range, 128 gives 120 << 8 = 0x7800, and the full word is 0x7860.
            UInt16 bitsForHexTo_Decimal_Gain =
                                      (UInt16)((UInt16)(Math.Round(gain) - 8) << 8);

            UInt16 gainPrefixHighRangeBitsToUse = 0x20;

            return (UInt16)(bitsForHexTo_Decimal_Gain |
                                     0x40 |
                                    gainPrefixHighRangeBitsToUse);
        }

        #endregion Gain Control

    }
}
