/*
 * Runs the two installer programs built beside the tests as Mono child processes on a fresh
 * temporary folder, then checks what they print and leave behind. The inflate tests look at the
 * output and the unpacked library. The driver tests first copy the shipped UsbDrivers tree, then
 * read the UsbInstallResults.txt log the installer writes into it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

public class InstallerTests
{
    // Runs the program's own Main under Mono, as the installer starts it, with no console input.
    static string Run(string program, string folder)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program);
        // The folder is passed with a trailing "/", which the driver test expects to see echoed in
        // the log as "Arg: <folder>/".
        ProcessStartInfo startInfo = new ProcessStartInfo("mono", string.Format("\"{0}\" \"{1}/\"", exe, folder));
        startInfo.UseShellExecute = false;
        startInfo.RedirectStandardInput = true;
        startInfo.RedirectStandardOutput = true;
        using (Process process = Process.Start(startInfo))
        {
            process.StandardInput.Close();
            // Output is drained asynchronously before the wait, so a child that fills its stdout
            // pipe cannot stall until the 60-second limit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail(program + " did not exit.");
            }
            return output.Result;
        }
    }

    static string CopyUsbDrivers()
    {
        string source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UsbDrivers");
        string folder = TempFolder.Create();
        foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
        {
            // The Substring keeps the path below UsbDrivers without its leading separator, so the
            // same tree is rebuilt inside the new folder.
            string target = Path.Combine(folder, file.Substring(source.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return folder;
    }

    [Fact]
    public void InflateUnpacksTheCameraLibraryAndRemovesThePackedCopy()
    {
        string folder = TempFolder.Create();
        string x64 = Path.Combine(folder, "Binary_Files", "x64");
        Directory.CreateDirectory(x64);
        byte[] library = new byte[40000];
        // Seed 7 gives the same 40,000 bytes on every run.
        new Random(7).NextBytes(library);
        // The inner DeflateStream is disposed first, writing its final block before the file
        // closes.
        using (FileStream packed = File.Create(Path.Combine(x64, "SyroVik.x64")))
        using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Compress))
        {
            deflate.Write(library, 0, library.Length);
        }

        Assert.Contains("Finished!!!", Run("InflateForSdkInstallation.exe", folder));

        Assert.Equal(library, File.ReadAllBytes(Path.Combine(x64, "SyroVik.dll")));
        Assert.False(File.Exists(Path.Combine(x64, "SyroVik.x64")));
    }

    [Fact]
    public void InflateWithoutBinaryFilesReportsTheMissingDirectory()
    {
        string folder = TempFolder.Create();

        Assert.Contains("Directory not found", Run("InflateForSdkInstallation.exe", folder));

        // A failed run must leave the folder empty.
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void InstallUsbDriversRunsBothInstallersAndPnputil()
    {
        string folder = CopyUsbDrivers();

        Run("InstallUsbDrivers.exe", folder);

        string log = File.ReadAllText(Path.Combine(folder, "UsbInstallResults.txt"));
        Assert.Contains("Installed LibUsbK USB driver (PID = 1004).  Exit code = 0.", log);
        Assert.Contains("Installed LibUsbK USB driver (PID = 8613).  Exit code = 0.", log);
        Assert.Contains("Driver package added successfully.", log);
        Assert.Contains("OS: ", log);
        Assert.Contains("Arg: " + folder + "/", log);
    }

    [Fact]
    public void InstallUsbDriversLogsAllOfAPnputilThatWritesMoreThanAPipeHolds()
    {
        string folder = CopyUsbDrivers();
        // The replacement pnputil is a shell script that writes 200,000 bytes to stdout and
        // 200,000 to stderr before its success line. That is more than a pipe buffer holds, so the
        // line reaches the log only while both streams are read as the script runs.
        File.WriteAllText(Path.Combine(folder, "Trinamic", "pnputil.exe"),
            "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' o\nhead -c 200000 /dev/zero | tr '\\0' e >&2\necho Driver package added successfully.\n");

        Run("InstallUsbDrivers.exe", folder);

        Assert.Contains("Driver package added successfully.", File.ReadAllText(Path.Combine(folder, "UsbInstallResults.txt")));
    }

    [Fact]
    public void InstallUsbDriversLogsPnputilsFailureWithoutTheInf()
    {
        string folder = CopyUsbDrivers();
        // Without Trinamic.inf pnputil cannot add the package, and the log must record the
        // failure.
        File.Delete(Path.Combine(folder, "Trinamic", "Trinamic.inf"));

        Run("InstallUsbDrivers.exe", folder);

        Assert.Contains("Adding the driver package failed", File.ReadAllText(Path.Combine(folder, "UsbInstallResults.txt")));
    }
}
