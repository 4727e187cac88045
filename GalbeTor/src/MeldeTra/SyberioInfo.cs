using System;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace MeldeTra
{
    public static class SyberioInfo
    {
        public const String PLATFORMTARGETSTR_ANYCPU = "AnyCPU";
        public const String PLATFORMTARGETSTR_X86 = "x86";
        public const String PLATFORMTARGETSTR_X64 = "x64";
        public const String PLATFORMTARGETSTR_UNKNOWN = "UNKNOWN";

        /// <summary>
        /// Always returns the x64 label without checking the running process, so the other labels
        /// never come from here.
        /// </summary>
        public static String PLATFORMTARGET
        {
            get
            {
                return PLATFORMTARGETSTR_X64;
            }
        }
    }
}
