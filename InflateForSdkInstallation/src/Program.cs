/*
 * Decompresses a raw-deflate packed file into a DLL beside it, under a base folder taken from the
 * first command-line argument, then deletes the packed file. Main streams the source through a
 * DeflateStream into a newly created destination file using the local CopyTo helper, logging to
 * both the console and Trace. Only a missing directory is caught; other exceptions propagate.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;

namespace InflateForSdkInstallation
{
    /// <summary>
    /// Unpacks the raw-deflate SyroVik.x64 under the folder given as the first argument into
    /// SyroVik.dll beside it, then removes the packed copy.
    /// </summary>
    public static class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("Decompressing 0x64 DLL ...");
                // The relative path is appended without a separator, so this argument needs a
                // trailing backslash, e.g. "C:\Tools\" gives
                // "C:\Tools\Binary_Files\x64\SyroVik.x64".
                var absolutePathToProgramFilesX86 = args[0];
                Console.WriteLine("Working directory = " + absolutePathToProgramFilesX86);
                Trace.WriteLine(String.Format("IFSI.main line 34  working directory = {0}", absolutePathToProgramFilesX86));
                var inflatorSourcePath = absolutePathToProgramFilesX86 + @"Binary_Files\x64\SyroVik.x64";
                Console.WriteLine("Inflator Source Path = " + inflatorSourcePath);
                Trace.WriteLine("Inflator Source Path = " + inflatorSourcePath);
                // Set only after the copy returns, so a failed decompression keeps the packed
                // source.
                var shouldDeleteSource = false;
                Trace.WriteLine("Inflate made it to line 46");
                Console.WriteLine("Inflate made it to line 47");

                using (var source = File.OpenRead(inflatorSourcePath))
                {
                    var inflatorDestinationPath = absolutePathToProgramFilesX86 + @"Binary_Files\x64\SyroVik.dll";
                    Console.WriteLine("Inflator Destination Path = " + inflatorDestinationPath);
                    Trace.WriteLine("Inflator Destination Path = " + inflatorDestinationPath);

                    // File.Create overwrites any existing DLL at this path.
                    using (var destination = File.Create(inflatorDestinationPath))
                    {
                        using (var input = new DeflateStream(source, CompressionMode.Decompress))
                        {
                            CopyTo(input, destination);
                            shouldDeleteSource = true;
                        }
                    }
                }

                // Runs after all three streams are disposed, so the source is no longer held open.
                if (shouldDeleteSource)
                {
                    File.Delete(inflatorSourcePath);
                }
                Trace.WriteLine("Finished!!!");
                Console.WriteLine("Finished!!!");
            }
            catch (DirectoryNotFoundException DNFException)
            {
                Trace.WriteLine("Directory not found exception: " + DNFException.Message);
                Console.WriteLine("Directory not found: " + DNFException.Message);
                // Waits for a key so the message stays visible.
                Console.ReadKey();
            }
        }

        private static void CopyTo(this Stream input, Stream output)
        {
            byte[] buffer = new byte[16 * 1024]; // Fairly arbitrary size
            int bytesRead;

            // Read returns 0 at end of stream, and only bytesRead bytes are written because the
            // last chunk can be short.
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
