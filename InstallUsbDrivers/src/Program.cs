/*
 * Runs a fixed series of driver installers from the folder named by the first argument and writes
 * a step-by-step log to UsbInstallResults.txt in that folder. Two InstallDriver.exe programs run
 * one after the other, each awaited before the next starts, and their exit codes are logged. A
 * bundled pnputil.exe then runs hidden on an .inf file, and its console output is copied into the
 * log. The OS version, the process bitness and every argument are appended last. Any exception
 * skips the remaining steps and logs only its message, and the log is closed in both cases.
 */
#region " Imports "

using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

#endregion

namespace InstallUsbDrivers
{
    class Program
    {
        #region " Imports=>Structs/DLL API "
        [DllImport("newdev.dll", CharSet = CharSet.Unicode, SetLastError = true, ExactSpelling = true)]
        public static extern bool DiInstallDriver(
           [In] IntPtr hwndParent,
           [In] String FullInfPath,
           [In] UInt32 Flags,
           [Out] bool NeedReboot);

        /// <summary>
        /// http://msdn.microsoft.com/en-in/library/ms679360.aspx
        /// </summary>
        [DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern uint GetLastError();

        #endregion

        static void Main(string[] args)
        {
            // This sits outside the try, so with no arguments args[0] throws before any log
            // exists; an existing log file is overwritten.
            StreamWriter Results = new StreamWriter(args[0] + "\\UsbInstallResults.txt");
            try
            {
                DateTime now = DateTime.Now;
                Results.WriteLine($"This file contains information for diagnosing the installation of the USB drivers for the Lumaview series.  Date: {now}");

                Trace.WriteLine(String.Format("Diagnostics for usb drivers args = {0}", args[0]));
                // This is the pointer size of this process, not of the OS: 8 in a 64-bit process,
                // 4 in a 32-bit one.
                bool is64_bit = IntPtr.Size == 8;
                // args[0] must end with a path separator, since the subfolder name is appended
                // directly; Process.Start takes the whole string as one file name, spaces included.
                string cmd1 = $"{args[0]}SyberioScope_USB_Driver_PID1004\\InstallDriver.exe";
                Trace.WriteLine(string.Format("Installing LibUsbK USB driver (PID = 1004), path = {0}.", cmd1));
                Results.WriteLine(string.Format("Installing LibUsbK USB driver (PID = 1004), path = {0}.", cmd1));
                // Flushing before the child starts keeps the lines so far on disk if the installer
                // hangs or this process is killed.
                Results.Flush();
                Process p1 = Process.Start(cmd1);
                p1.WaitForExit();
                Results.WriteLine($"Installed LibUsbK USB driver (PID = 1004).  Exit code = {p1.ExitCode}.");

                string cmd2 = $"{args[0]}SyberioScope_USB_Driver_PID8613\\InstallDriver.exe";
                Results.WriteLine(string.Format("Installing LibUsbK USB driver (PID = 8613), path = {0}.", cmd2));
                // The exit code of the first installer is only logged, so this second one runs
                // whatever that code was.
                Process p2 = Process.Start(cmd2);
                p2.WaitForExit();
                Results.WriteLine($"Installed LibUsbK USB driver (PID = 8613).  Exit code = {p2.ExitCode}.");

                Process myprocess = new Process();
                // Redirecting output requires shell execute to be off.
                myprocess.StartInfo.UseShellExecute = false;

                myprocess.StartInfo.CreateNoWindow = true;

                myprocess.StartInfo.RedirectStandardOutput = true;
                myprocess.StartInfo.RedirectStandardError = true;

                myprocess.StartInfo.FileName = $"{args[0]}Trinamic\\pnputil.exe";

                string trinamicinf = $"{args[0]}Trinamic\\Trinamic.inf";
                Trace.WriteLine(String.Format("path to Trinamic installer = {0}", trinamicinf));
                Results.WriteLine(trinamicinf);
                // The quotes keep an .inf path with spaces as one argument after the -a switch.
                myprocess.StartInfo.Arguments = $" -a \"{trinamicinf}\"";

                Results.WriteLine($"Trinamic driver installation command line: {myprocess.StartInfo.Arguments}");
                Results.WriteLine($"Trinamic driver installation filename: {myprocess.StartInfo.FileName}");

                myprocess.Start();
                // Standard error is drained in the background and discarded, and standard output
                // is read to its end before the wait, so neither pipe can fill and block the tool.
                myprocess.BeginErrorReadLine();
                string output = myprocess.StandardOutput.ReadToEnd();
                myprocess.WaitForExit();

                Results.WriteLine($"Trinamic driver installation results: {output}");

                myprocess.Dispose();

                Results.WriteLine(string.Format("OS: {0}, {1}", Environment.OSVersion, is64_bit ? "64-bit" : "32-bit"));
                foreach (string t in args)
                {
                    Results.WriteLine($"Arg: {t}");
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept, and no stack trace; no step after the one that threw
                // is run.
                Results.WriteLine($"The USB driver installer threw an exception: {ex.Message}");
            }
            // Closing flushes the buffered lines that were not flushed earlier.
            Results.Close();
        }

        private static bool IsWinXPOrHigher()
        {
            OperatingSystem OS = Environment.OSVersion;
            // An NT version of 5.0 gives false, while 5.1 and 6.0 both give true.
            return (OS.Platform == PlatformID.Win32NT) && ((OS.Version.Major > 5) || ((OS.Version.Major == 5) && (OS.Version.Minor >= 1)));
        }

        private static bool IsWinVistaOrHigher()
        {
            OperatingSystem OS = Environment.OSVersion;
            // Any NT version whose major number is 6 or higher counts, regardless of the minor
            // number.
            return (OS.Platform == PlatformID.Win32NT) && (OS.Version.Major >= 6);
        }
    }
}
