namespace SyroVik_ns
{
    /// <summary>
    /// Register addresses, bit masks, lookup tables and window sizes for the MT9P031 sensor.
    /// AptinaPixelClockSettings holds 24 register pairs: entry i is [2i] for register 17 and [2i+1]
    /// for register 18. AptinaPixelClockTextValues and ExposureMultiplier each hold 24 entries in
    /// the same order, so all three tables are indexed together and must keep that length and
    /// order. In a register 17 value the high byte is m and the low byte is n, so 0x2E03 gives m =
    /// 46 and n = 3.
    /// </summary>
    internal class MT9P031_Const
    {
        //create a series of binary masks
        private const ushort bm0 = 1 << 0;           // reduces statement to: var & bm0
        /// <summary>
        /// These private single-bit masks are used only by the nested OutputControl class below.
        /// </summary>
        private const ushort bm1 = 1 << 1;           // reduces statement to: var & bm1
        private const ushort bm2 = 1 << 2;           // reduces statement to: var & bm2
        private const ushort bm3 = 1 << 3;           // reduces statement to: var & bm3
        private const ushort bm4 = 1 << 4;           // reduces statement to: var & bm4
        private const ushort bm5 = 1 << 5;           // reduces statement to: var & bm5
        private const ushort bm6 = 1 << 6;           // reduces statement to: var & bm6
        private const ushort bm7 = 1 << 7;           // reduces statement to: var & bm7
        private const ushort bm8 = 1 << 8;           // reduces statement to: var & bm8
        private const ushort bm9 = 1 << 9;           // reduces statement to: var & bm9
        private const ushort bm10 = 1 << 10;         // reduces statement to: var & bm10
        private const ushort bm11 = 1 << 11;         // reduces statement to: var & bm11
        private const ushort bm12 = 1 << 12;         // reduces statement to: var & bm12
        private const ushort bm13 = 1 << 13;         // reduces statement to: var & bm13
        private const ushort bm14 = 1 << 14;         // reduces statement to: var & bm14
        private const ushort bm15 = 1 << 15;         // reduces statement to: var & bm15

        // The number of active pixels per row of the sensor.
        public const int ActiveArrayWidth = 2592;
        /// <summary>
        /// 2592 x 1944 gives 5,038,848 active pixels, the sensor's 5 megapixels.
        /// </summary>
        public const int ActiveArrayHeight = 1944;

        /// ColumnActivePixelStartOffset is the offset in pixels from the start of the equivalent of an HBLANK on a CRT monitor until the first active pixel in a line is presented.
        /// Note: This is really only important as an example when setting the Window Size and the computations are for an XY Stage, and an Objective Lens.
        public const int ColumnActivePixelStartOffset = 16;

        /// RowActivePixelStartOffset is the offset in pixels from the start of the equivalent of a VBLANK on a CRT monitor until the first active line is presented. 
        public const int RowActivePixelStartOffset = 54;

        //Registers and other values used in the MT9P031
        public const byte RowStart_reg1 = 1;           // Start row of the window.  Used in defining windows for capturing video.     
        /// <summary>
        /// Registers 1 to 4 together define the capture window, as start row, start column, height
        /// and width.
        /// </summary>
        public const byte ColumnStart_reg2 = 0x02;     // Start column of the window.  Used in defining windows for capturing video.
        public const byte RowSize_reg3 = 0x03;         // Height of the Window.  Used in defining windows for capturing video.
        public const byte ColumnSize_reg4 = 0x04;      // Width of the window.  Used in defining windows for capturing video.

        public const byte OutputControl_reg7 = 0x07;     // Sets sensor characteristics for formatting output
        public const byte PixelClockControl_reg10 = 0x0A;  // Adjust the duty cycle for PIXCLK
        /// <summary>
        /// Writing this register ends the current frame, so a change to it takes effect at once
        /// rather than at the next frame boundary.
        /// </summary>
        public const byte Restart_reg11 = 0x0B;          // Causes frame to terminate and restart. Triggers reset of the sensor.
        public const byte PLLControl_reg16 = 0x10;     // Software control of internal PLL state machine
        public const byte PLLConfig1_reg17 = 0x11;       // Software counter divisor.
        public const byte PLLConfig2_reg18 = 0x12;       // PLL p1 divider register.

        /// <summary>
        /// One gain register for each Bayer channel. These are the registers addressed by the
        /// GainColorChannel values.
        /// </summary>
        public const byte Green1Gain_reg43 = 0x2B;
        public const byte BlueGain_reg44 = 0x2C;
        public const byte RedGain_reg45 = 0x2D;
        public const byte Green2Gain_reg46 = 0x2E;

        //
        // Pixel Clock frequency Computations
        // ----------------------------------
        //
        // PLL_m_Factor = register 17 Bits 8-15
        // PLL_n_Divider = register 17 Bits 0-5
        // PLL_p1_Divider = register 18 Bits 0-4
        //
        // Equation to compute Pixel Clock frequency . . . .
        //  MCLK = External Master Clock in MHz.   (24 MHz)
        //  PixelClock = Frequency of the output clock input to the camera sensor in Hz
        //  PLL_m_Factor & PLL_n_Divider & PLL_p1_Divider are dimensionless ratios relating desired
        //   PixelClock to MCLK.  MCLK * m/(( n + 1 )*(p1 + 1)) = PixelClock

        // PLL_m_Factor must take values from 16 + 32(ins 1) and 256
        // PLL_n_Divider takes values from 0 to 63.
        // PLL_p1_Divider takes values from 0 to 31
        //
        // Although calculation may be done as a discreet step it is easier to use a lookup table since
        //  the Pixel Clock frequencies are usually fixed.
        //
        // For all valid register values see the MT9P031 datasheet page 54.
        public static ushort[] AptinaPixelClockSettings = new ushort[]
        {
            //24 Pixel Clock settings, each a pair of register 17 and register 18 values
            0x2E03, 9,  //m = 46, n = 3, p1 = 9   PixelClock = 24 MHz x 46/(4 x 10) = 27.6  MHz
            0x2D03, 9,  //m = 45, n = 3, p1 = 9   PixelClock = 24 MHz x 45/(4 x 10) = 27.0  MHz
            0x2C03, 9,  //m = 44, n = 3, p1 = 9   PixelClock = 24 MHz x 44/(4 x 10) = 26.4  MHz
            0x2B03, 9,  //m = 43, n = 3, p1 = 9   PixelClock = 24 MHz x 43/(4 x 10) = 25.8  MHz
            0x2A03, 9,  //m = 42, n = 3, p1 = 9   PixelClock = 24 MHz x 42/(4 x 10) = 25.2  MHz
            0x1D01, 13, //m = 29, n = 1, p1 = 13  PixelClock = 24 MHz x 29/(2 x 14) = 24.857 MHz
            0x1C01, 13, //m = 28, n = 1, p1 = 13  PixelClock = 24 MHz x 28/(2 x 14) = 24.0  MHz
            0x1B01, 13, //m = 27, n = 1, p1 = 13  PixelClock = 24 MHz x 27/(2 x 14) = 23.143 MHz
            0x1A01, 13, //m = 26, n = 1, p1 = 13  PixelClock = 24 MHz x 26/(2 x 14) = 22.286 MHz
            0x1901, 13, //m = 25, n = 1, p1 = 13  PixelClock = 24 MHz x 25/(2 x 14) = 21.429 MHz
            0x1801, 13, //m = 24, n = 1, p1 = 13  PixelClock = 24 MHz x 24/(2 x 14) = 20.571 MHz
            0x1701, 13, //m = 23, n = 1, p1 = 13  PixelClock = 24 MHz x 23/(2 x 14) = 19.714 MHz
            0x1601, 13, //m = 22, n = 1, p1 = 13  PixelClock = 24 MHz x 22/(2 x 14) = 18.857 MHz
            0x1501, 13, //m = 21, n = 1, p1 = 13  PixelClock = 24 MHz x 21/(2 x 14) = 18.0  MHz
            0x1401, 13, //m = 20, n = 1, p1 = 13  PixelClock = 24 MHz x 20/(2 x 14) = 17.143 MHz
            0x1301, 13, //m = 19, n = 1, p1 = 13  PixelClock = 24 MHz x 19/(2 x 14) = 16.286 MHz
            0x1201, 13, //m = 18, n = 1, p1 = 13  PixelClock = 24 MHz x 18/(2 x 14) = 15.429 MHz
            0x1101, 13, //m = 17, n = 1, p1 = 13  PixelClock = 24 MHz x 17/(2 x 14) = 14.571 MHz
            0x1001, 13, //m = 16, n = 1, p1 = 13  PixelClock = 24 MHz x 16/(2 x 14) = 13.714 MHz
            0x1C01, 25, //m = 28, n = 1, p1 = 25  PixelClock = 24 MHz x 28/(2 x 26) = 12.923 MHz
            0x1B01, 25, //m = 27, n = 1, p1 = 25  PixelClock = 24 MHz x 27/(2 x 26) = 12.462 MHz
            0x1A01, 25, //m = 26, n = 1, p1 = 25  PixelClock = 24 MHz x 26/(2 x 26) = 12.0  MHz
            0x1901, 25, //m = 25, n = 1, p1 = 25  PixelClock = 24 MHz x 25/(2 x 26) = 11.538 MHz
            0x1801, 25  //m = 24, n = 1, p1 = 25  PixelClock = 24 MHz x 24/(2 x 26) = 11.077 MHz
        };

        // These strings are for the UI to display.
        public static string[] AptinaPixelClockTextValues = new string[]
        {
            "27,600,010",
            "27,000,011",
            "26,400,012",
            "25,800,013",
            "25,200,014",
            "24,857,157",
            "24,000,015",
            "23,142,873",
            "22,285,730",
            "21,428,588",
            "20,571,445",
            "19,714,302",
            "18,857,159",
            "18,000,017",
            "17,142,874",
            "16,285,731",
            "15,428,588",
            "14,571,444",
            "13,714,301",
            "12,923,092",
            "12,461,554",
            "12,000,015",
            "11,538,476",
            "11,076,938"
        };

        /// The next section is for determining the Exposure Scalar for the sensor to use for
        ///  adjusting the exposure. Thise values start to take into account the row time and
        ///  resulting coarse integration and fine integration times of the sensor.
        /// Note that this constant value deviates from the time base, measured in milliseconds, provided in Create_TB_MT9P031_HDR5.m. 
        /// The choice ws to declare the base time as 76 us because it provided better exposure range
        ///  at 3000X than using 100 us.
        public static double[] ExposureMultiplier = new double[]
        {
            0.076,
            0.077,
            0.079,
            0.081,
            0.083,
            0.084,
            0.088,
            0.092,
            0.094,
            0.096,
            0.102,
            0.106,
            0.111,
            0.116,
            0.122,
            0.128,
            0.136,
            0.143,
            0.153,
            0.162,
            0.169,
            0.175,
            0.181,
            0.19
        };

        /// <summary>
        /// Holds one window size. Width can be changed after construction, while height and
        /// description cannot, so changing width leaves the description showing the old value.
        /// </summary>
        internal class WindowSizeElement
        {
            int _width;
            int _height;

            string _description;

            public WindowSizeElement(int width, int height, string description)
            {
                _width = width;
                _height = height;
                _description = description;
            }

            public int width
            {
                get { return _width; }
                set { _width = value; }
            }

            public int height
            {
                get { return _height; }
            }

            public string description
            {
                get { return _description; }
            }


        }

        internal class WindowSize
        {
            public WindowSize()
            {
                // Holds 60 square windows in multiples of 32. Index i holds (i + 1) x 32, so [0]
                // is 32 x 32 and [59] is 1920 x 1920.
                windowSizeArray = new WindowSizeElement[60];

                for (int i = 60; i > 0; i--)
                {
                    // For example, i = 60 gives the description "1920 x 1920 = 3686400".
                    windowSizeArray[i - 1] = new WindowSizeElement(i * 32, i * 32, string.Format("{0} x {1} = {2}", i * 32, i * 32, (i * 32) * (i * 32)));
                }

                // Each named field refers to the same object as its array slot. Setting width
                // through either one changes both, and the field name no longer matches the size.
                wse_1920x1920_3686400 = windowSizeArray[59];
                wse_1888x1888_3564544 = windowSizeArray[58];
                wse_1856x1856_3444736 = windowSizeArray[57];
                wse_1824x1824_3326976 = windowSizeArray[56];
                wse_1792x1792_3211264 = windowSizeArray[55];
                wse_1760x1760_3097600 = windowSizeArray[54];
                wse_1728x1728_2985984 = windowSizeArray[53];
                wse_1696x1696_2876416 = windowSizeArray[52];
                wse_1664x1664_2768896 = windowSizeArray[51];
                wse_1632x1632_2663424 = windowSizeArray[50];
                wse_1600x1600_2560000 = windowSizeArray[49];
                wse_1568x1568_2458624 = windowSizeArray[48];
                wse_1536x1536_2359296 = windowSizeArray[47];
                wse_1504x1504_2262016 = windowSizeArray[46];
            }

            // Note: For the purposes of Bresenham stepping, the first coordinate (1920)
            // will be used as the X increment, and the second coordinate (1920)is used
            // as the y increment. Furthermore in Bresenham stepping, with respect to the first and
            // second coordinate entries, it is required that the second coordinate value (1920) be the
            // iteractive value in the second for-loop, and that the first coordinate value (1920)
            // will iterate in the first for-loop.

            /// <summary>
            /// Initialize each element 
            /// Needed for sets as well since MT9P031_Const is a class, not a struct 
            /// </summary>
            public readonly WindowSizeElement wse_1920x1920_3686400;
            public readonly WindowSizeElement wse_1888x1888_3564544;
            public readonly WindowSizeElement wse_1856x1856_3444736;
            public readonly WindowSizeElement wse_1824x1824_3326976;
            public readonly WindowSizeElement wse_1792x1792_3211264;
            public readonly WindowSizeElement wse_1760x1760_3097600;
            public readonly WindowSizeElement wse_1728x1728_2985984;
            public readonly WindowSizeElement wse_1696x1696_2876416;
            public readonly WindowSizeElement wse_1664x1664_2768896;
            public readonly WindowSizeElement wse_1632x1632_2663424;
            public readonly WindowSizeElement wse_1600x1600_2560000;
            public readonly WindowSizeElement wse_1568x1568_2458624;
            public readonly WindowSizeElement wse_1536x1536_2359296;
            public readonly WindowSizeElement wse_1504x1504_2262016;

            public readonly WindowSizeElement[] windowSizeArray;

            private WindowSizeElement pvtCurrentWindowSize;

            /// <summary>
            /// Stays null until a caller assigns it. Nothing in this class sets it.
            /// </summary>
            public WindowSizeElement currentWindowSize { get { return pvtCurrentWindowSize; } set { pvtCurrentWindowSize = value; } }
        }// class MT9P031_Const.WindowSize

        /// GainColorChannel for Gain computations
        /// 
        /// Note: In the enum X"=", if you did not want to explicitly set t value, you could
        ///  remove the "=" and the text that follows, and therefore the first element would be
        ///  equal to zero, and the second element would be assigned the numeric value of the
        ///  first element (0) incremented by one (1). And so on, until the Nth element  is
        ///  assigned the numeric value of (N-1)th element (1) incremented by one (1). For a
        ///  set of N elements, the numeric values assigned to the set would range from 0 to
        ///  (N-1).

        /// The next set of constants are for computing the Analog (x1, x2, x4) and
        ///  Digital (x1 to x15) gains. 
        public enum GainColorChannel
        {
            /// <summary>
            /// These values are fixed explicitly so they can be used as indexes and stored
            /// numerically. Reordering the members would not change them.
            /// </summary>
            Green1GainColorChannel = 0,
            Green2GainColorChannel = 1,
            BlueGainColorChannel = 2,
            RedGainColorChannel = 3
        }

        public static class Green1Gain
        {
            public const ushort Green1_DigitalGain_min = 0;
            public const ushort Green1_DigitalGain_max = 120;
            /// <summary>
            /// 32512 is 0x7F00, a 7-bit field in bits 8 to 14. The maximum of 120 fits within that
            /// field's limit of 127.
            /// </summary>
            public const ushort Green1_DigitalGain_bm8to14 = 32512;

            /// <summary>
            /// 64 is bit 6, the analog multiplier bit, which lies between the digital field and the
            /// analog field.
            /// </summary>
            public const ushort Green1_AnalogMultiplier_bm6 = 64;

            /// <summary>
            /// The range 8 to 63 fits the 6-bit field masked by 63, which covers bits 0 to 5.
            /// </summary>
            public const ushort Green1_AnalogGain_min = 8;
            public const ushort Green1_AnalogGain_max = 63;
            public const ushort Green1_AnalogGain_bm0to5 = 63;
        }

        public static class Green2Gain
        {
            public const ushort Green2_DigitalGain_min = 0;
            public const ushort Green2_DigitalGain_max = 120;
            public const ushort Green2_DigitalGain_bm8to14 = 32512;

            public const ushort Green2_AnalogMultiplier_bm6 = 64;

            public const ushort Green2_AnalogGain_min = 8;
            public const ushort Green2_AnalogGain_max = 63;
            public const ushort Green2_AnalogGain_bm0to5 = 63;
        }

        public static class BlueGain
        {
            public const ushort Blue_DigitalGain_min = 0;
            public const ushort Blue_DigitalGain_max = 120;
            public const ushort Blue_DigitalGain_bm8to14 = 32512;

            public const ushort Blue_AnalogMultiplier_bm6 = 64;

            public const ushort Blue_AnalogGain_min = 8;
            public const ushort Blue_AnalogGain_max = 63;
            public const ushort Blue_AnalogGain_bm0to5 = 63;
        }

        public static class RedGain
        {
            public const ushort Red_DigitalGain_min = 0;
            public const ushort Red_DigitalGain_max = 120;
            public const ushort Red_DigitalGain_bm8to14 = 32512;

            public const ushort Red_AnalogMultiplier_bm6 = 64;

            public const ushort Red_AnalogGain_min = 8;
            public const ushort Red_AnalogGain_max = 63;
            public const ushort Red_AnalogGain_bm0to5 = 63;
        }

        public static class OutputControl
        {
            /// <summary>
            /// A value is placed with (value &lt;&lt; 10) &amp; 0x1C00, a 3-bit field in bits 10 to
            /// 12, so values 0 to 7 survive the mask.
            /// </summary>
            public const int Output_Slew_Rate_os10 = 10;
            public const ushort Output_Slew_Rate_bm10to12 = 0x1C00;

            /// <summary>
            /// A value is placed with (value &lt;&lt; 7) &amp; 0x0380, a 3-bit field in bits 7 to
            /// 9.
            /// </summary>
            public const int PIXCLK_Slew_Rate_os7 = 7;
            public const ushort PIXCLK_Slew_Rate_bm7to9 = 0x0380;

            public const ushort FIFO_Parallel_Data_bm2 = bm2;

            /// <summary>
            /// ChipEnable_bm1 should always be set to 1.
            /// </summary>
            public const ushort ChipEnable_bm1 = bm1;

            /// <summary>
            /// Bit 0 of register 7.
            /// </summary>
            public const ushort SynchronizeChanges_bm0 = bm0;
        }

        public static class PLLConfig1
        {
            public const ushort PLL_m_Factor_min = 16;
            public const ushort PLL_m_Factor_max = 256;
            public const ushort PLL_m_Factor_bm8to15 = 0xFF00;
            /// <summary>
            /// m is shifted left by 8 so it lands in the high byte of register 17, as in the table
            /// entries 0x2E03 and the rest.
            /// </summary>
            public const int PLL_m_Factor_os8 = 8;

            public const ushort PLL_n_Divider_min = 0;
            public const ushort PLL_n_Divider_max = 63;
            public const ushort PLL_n_Divider_bm0to5 = 0x003F;
        }

        public static class PLLConfig2
        {
            public const ushort PLL_p1_Divider_min = 0;
            public const ushort PLL_p1_Divider_max = 31;
            public const ushort PLL_p1_Divider_bm0to4 = 0x001F;
        }

        public static class PLLControl
        {
            /// <summary>
            /// Bit 0 powers the PLL and bit 1 selects it as the clock source. Both are written into
            /// register 16 together with the Reserved_bm bits, which must be kept as they are.
            /// </summary>
            public const ushort PowerPLL_bm0 = 0x0001;

            public const ushort UsePLL_bm1 = 0x0002;


            /// <summary>
            /// This group of bits needs to be preserved when making changes to other bits of Register16 (0x10).  
            /// </summary>
            public const ushort Reserved_bm = 0x50;
        }

        /// <summary>
        /// PIXCLK_CONTROL
        /// To make a static class is to make all members in class static 
        /// A static class does not declare a constructor 
        /// 
        /// Useful for bitmasks.
        /// </summary>
        public static class PixelClockControl
        {
            /// <summary>
            /// The divider occupies the low 7 bits, so 0 to 127.
            /// </summary>
            public const ushort DividePixelClock_bm0to6 = 0x007F;

            public const ushort ShiftPixelClock_bm8to10 = 0x0700;
            /// <summary>
            /// A value is placed with (value &lt;&lt; 8) &amp; 0x0700, giving shifts of 0 to 7.
            /// </summary>
            public const int ShiftPixelClock_os8 = 8;

            /// <summary>
            /// Bit 15 of register 10.
            /// </summary>
            public const ushort InvertPixelClock_bm15 = 0x8000;
        }

        /// <summary>
        /// Imgr Restart register bit masks for application
        /// 
        /// RESTART        
        /// </summary>
        public static class Restart
        {
            /// <summary>
            /// Bits 0 to 2 of register 11. Each can be ORed in on its own.
            /// </summary>
            public const ushort Restart_bm0 = 1;
            public const ushort PauseRestart_bm1 = 2;
            public const ushort Trigger_bm2 = 4;
        }
    }
}
