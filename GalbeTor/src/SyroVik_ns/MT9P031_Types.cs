/*
 * Holds three PLL values: an m factor, an n divider and a p1 divider. Each property setter checks
 * its value against inclusive minimum and maximum bounds read from MT9P031_Const and throws
 * ArgumentException, naming the allowed range and the rejected value, when it falls outside them.
 */
using System;

namespace SyroVik_ns
{
    internal class MT9P031_Types
    {
        public class PLL_Parameters
        {
            private ushort pvtPLL_m_Factor;
            private ushort pvtPLL_n_Divider;
            private ushort pvtPLL_p1_Divider;

            /// <summary>
            /// Skips every range check, so all three values start at zero whether or not zero lies
            /// inside their ranges.
            /// </summary>
            public PLL_Parameters() { }
            /// <summary>
            /// Assigns through the properties rather than the fields, so each argument is checked
            /// in the order m, n, p1; the first bad value throws and no object is produced.
            /// </summary>
            public PLL_Parameters(ushort m_factor, ushort n_divider, ushort p1_divider)
            {
                PLL_m_Factor = m_factor;
                PLL_n_Divider = n_divider;
                PLL_p1_Divider = p1_divider;
            }
            public ushort PLL_m_Factor
            {
                get { return pvtPLL_m_Factor; }
                set
                {
                    // Bounds are inclusive: a value equal to the minimum or maximum is stored,
                    // while one below or above it throws.
                    if ((MT9P031_Const.PLLConfig1.PLL_m_Factor_min > value) || (MT9P031_Const.PLLConfig1.PLL_m_Factor_max < value))
                        throw new ArgumentException("Bad value assignment to PLL_m_Factor.\n" +
                            "Allowed range is " + MT9P031_Const.PLLConfig1.PLL_m_Factor_min + " to " + MT9P031_Const.PLLConfig1.PLL_m_Factor_max + "\n" +
                            "Value attempted was: " + value);
                    pvtPLL_m_Factor = value;
                }
            }
            public ushort PLL_n_Divider
            {
                get { return pvtPLL_n_Divider; }
                set
                {
                    if ((MT9P031_Const.PLLConfig1.PLL_n_Divider_min > value) || (MT9P031_Const.PLLConfig1.PLL_n_Divider_max < value))
                        throw new ArgumentException("Bad value assignment to PLL_n_Divider.\n" +
                            "Allowed range is " + MT9P031_Const.PLLConfig1.PLL_n_Divider_min + " to " + MT9P031_Const.PLLConfig1.PLL_n_Divider_max + "\n" +
                            "Value attempted was: " + value);
                    pvtPLL_n_Divider = value;
                }
            }
            public ushort PLL_p1_Divider
            {
                get { return pvtPLL_p1_Divider; }
                set
                {
                    // The p1 limits come from PLLConfig2, whereas the m and n limits come from
                    // PLLConfig1.
                    if ((MT9P031_Const.PLLConfig2.PLL_p1_Divider_min > value) || (MT9P031_Const.PLLConfig2.PLL_p1_Divider_max < value))
                        throw new ArgumentException("Bad value assignment to PLL_p1_Divider.\n" +
                            "Allowed range is " + MT9P031_Const.PLLConfig2.PLL_p1_Divider_min + " to " + MT9P031_Const.PLLConfig2.PLL_p1_Divider_max + ".\n" +
                            "Value attempted was: " + value);
                    pvtPLL_p1_Divider = value;
                }
            }
        }
    }
}
