/*
 * Parses four command-line values, drives the stage controller through logging, link opening and a
 * polled initialization, moves it and reads its position back, then streams from the camera until
 * one 24 bpp buffer arrives and reports its length and mean byte value. The stage link is closed
 * before the camera is opened, so the two devices are not used together. Exit code 2 means a wrong
 * argument count and 1 a stage or camera failure; 0 is returned only after a frame was read.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using GalbeTor;
using MeldeTra;
using SyroVik_ns;

namespace GalbeTorExample
{
    /// <summary>
    /// A host application's part: homes the stage and moves it to a viewable-area X and Y and a Z in
    /// millimetres, then takes one frame from the camera.
    /// Usage: GalbeTorExample.exe &lt;log folder&gt; &lt;x mm&gt; &lt;y mm&gt; &lt;z mm&gt;
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: GalbeTorExample.exe <log folder> <x mm> <y mm> <z mm>");
                return 2;
            }
            string logFolder = Path.GetFullPath(args[0]);
            // Invariant culture fixes the decimal point as a dot on any locale, so "12.5" means
            // 12.5; text that is not a number throws instead of giving exit code 2.
            float x = float.Parse(args[1], CultureInfo.InvariantCulture);
            float y = float.Parse(args[2], CultureInfo.InvariantCulture);
            float z = float.Parse(args[3], CultureInfo.InvariantCulture);
            Console.WriteLine("Platform: {0}", SyberioInfo.PLATFORMTARGET);

            Directory.CreateDirectory(logFolder);
            StageController stage = new StageController();
            stage.StartLogger(Path.Combine(logFolder, "stage.log"));
            stage.StartErrorLogger(Path.Combine(logFolder, "errors.log"));
            string message;
            if (!stage.OpenCommLink(out message))
            {
                Console.WriteLine(message);
                return 1;
            }
            Console.WriteLine("Stage controller on {0}, firmware {1}", stage.comPortName, stage.firmwareVersion());
            if (!stage.OneStepInitialization(out message))
            {
                Console.WriteLine(message);
                return 1;
            }
            // OneStepInitialization can return before initialization has finished; this loop polls
            // every 100 ms until it completes or fails, and it has no time limit.
            while (!stage.OneStepInitializationComplete() && !stage.failedToInitialize())
            {
                Thread.Sleep(100);
            }
            if (stage.failedToInitialize())
            {
                // ReadAllText throws if errors1.log is not in the log folder.
                Console.WriteLine("Initialization failed: {0}", File.ReadAllText(Path.Combine(logFolder, "errors1.log")));
                return 1;
            }

            stage.MoveXRelativeToViewableArea(x);
            stage.MoveYRelativeToViewableArea(y);
            stage.MoveZStageToAbsolutePositionMillimeters(z);
            float zRead = 0;
            // The values read back overwrite the parsed x and y, so the printed line shows where
            // the stage reports it is, not what was asked.
            stage.GetXRelativeToViewableArea(out x);
            stage.GetYRelativeToViewableArea(out y);
            stage.GetAbsoluteZPositionMillimeters(ref zRead);
            Console.WriteLine("Stage at x = {0:F3} mm, y = {1:F3} mm (viewable area), z = {2:F3} mm", x, y, zRead);
            stage.CloseCommLink();

            using (SyroVik camera = new SyroVik(SyroVik.VID_CYPRESS, SyroVik.PID_LSCOPE, 640, 480))
            {
                camera.InitImageSensor();
                camera.SetWindowSize(640, 480);
                camera.SetGlobalGain(10);
                camera.SetExposure(500);
                camera.LedControllerWrite(0, 128);
                camera.StartStreaming();
                camera.ISOStreamStart();
                byte[] frame;
                int waitedMs = 0;
                // waitedMs counts only the sleeps, so the loop gives up after 500 sleeps of 20 ms,
                // and the real wait is somewhat longer than 10 s.
                while (!camera.GetLatest24bppBuffer(out frame))
                {
                    if (waitedMs >= 10000)
                    {
                        Console.WriteLine("No frame arrived from the camera.");
                        return 1;
                    }
                    Thread.Sleep(20);
                    waitedMs += 20;
                }
                long sum = 0;
                foreach (byte b in frame)
                {
                    sum += b;
                }
                ulong received = 0;
                camera.GetNumBytesReceived(ref received);
                Console.WriteLine("Frame: {0} bytes, mean brightness {1:F1}, {2} bytes received", frame.Length, (double)sum / frame.Length, received);
                // Streaming stops in the reverse of the order it started: ISOStreamStop before
                // StopStreaming.
                camera.ISOStreamStop();
                camera.StopStreaming();
            }
            return 0;
        }
    }
}
