using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using libusbK;
using SyroVik_ns;
using Xunit;

// The tests share the camera board of the libusbK stand-in, so they run one after another.
public class SyroVikTests
{
    const int WIDTH = 640;
    const int HEIGHT = 480;

    static SyroVik Camera()
    {
        // The first test shows these select vendor 0x04B4 and product 0x1004, the camera board.
        return new SyroVik(SyroVik.VID_CYPRESS, SyroVik.PID_LSCOPE, WIDTH, HEIGHT);
    }

    /// <summary>
    /// Walks a fresh device list on every call and returns the first board with that product id,
    /// throwing if none matches.
    /// </summary>
    static KLST_DEVINFO_HANDLE DeviceInfo(int pid)
    {
        LstK deviceList = new LstK(KLST_FLAG.NONE);
        KLST_DEVINFO_HANDLE deviceInfo;
        while (deviceList.MoveNext(out deviceInfo))
        {
            if (deviceInfo.Common.Pid == pid)
            {
                return deviceInfo;
            }
        }
        throw new InvalidOperationException("No such board.");
    }

    static byte[] ReadBoardRam(ushort address, ushort length)
    {
        // A device-to-host vendor request for length bytes of RAM starting at the address in
        // Value.
        WINUSB_SETUP_PACKET packet = new WINUSB_SETUP_PACKET { RequestType = 0xC0, Request = 0xA0, Value = address, Length = length };
        byte[] data = new byte[length];
        GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
        int transferred;
        new UsbK(DeviceInfo(SyroVik.PID_FX2_DEV)).ControlTransfer(packet, pinned.AddrOfPinnedObject(), length, out transferred, IntPtr.Zero);
        pinned.Free();
        return data;
    }

    static ushort Register(SyroVik camera, ushort registerId)
    {
        ushort value = 0;
        Assert.True(camera.ImageSensorRegisterRead(registerId, ref value));
        return value;
    }

    static string WriteHexFile(params string[] lines)
    {
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".hex");
        File.WriteAllLines(path, lines);
        return path;
    }

    static FrameBuffer NewFrameBuffer(int count, int width, int height)
    {
        return new FrameBuffer(new FrameBuffer.FrameBufferParams
        {
            frameBufferCount = count,
            delimiter = new byte[] { 0x01, 0xFE, 0x00, 0xFF },
            storeAs24bppRgbBitmap = true,
            imageWidth = width,
            imageHeight = height
        });
    }

    // A frame as the sensor sends it after the delimiter: each line holds one byte value, line n
    // holding first + n.
    static byte[] Lines(int width, int height, byte first)
    {
        // height + 2 lines of width + 1 bytes; for 640 by 480 that is 482 * 641 = 308,962 bytes.
        byte[] lines = new byte[(height + 2) * (width + 1)];
        for (int i = 0; i < lines.Length; i++)
        {
            // % 100 keeps each value within a byte for every first the tests use: at most 0x60 +
            // 99 = 195.
            lines[i] = (byte)(first + i / (width + 1) % 100);
        }
        return lines;
    }

    static void AppendFrame(FrameBuffer frameBuffer, int width, int height, byte first, int length)
    {
        byte[] lines = Lines(width, height, first);
        frameBuffer.Append24bppRgbBitmap(new byte[] { 0x01, 0xFE, 0x00, 0xFF }, 0, 4);
        frameBuffer.Append24bppRgbBitmap(lines, 0, Math.Min(length, lines.Length));
    }

    static ulong BytesReceived(SyroVik camera)
    {
        ulong count = 0;
        Assert.True(camera.GetNumBytesReceived(ref count));
        return count;
    }

    [Fact]
    public void ConnectFindsTheCameraAndListsBothBoards()
    {
        SyroVik camera = Camera();

        Assert.Equal(0x04B4, camera.VendorID);
        Assert.Equal(0x1004, camera.ProductID);
        Assert.Equal(new[] { "USB Camera Board", "FX2 Development Board" }, camera.GetDeviceDescriptionList());
        Register(camera, 0x04);
    }

    [Fact]
    public void DeviceAddedReadsTheProductNameFromTheStringDescriptor()
    {
        SyroVik camera = Camera();

        camera.DeviceAdded(DeviceInfo(SyroVik.PID_LSCOPE));

        Assert.Equal("USB Camera Board", camera.ProductName);
    }

    [Fact]
    public void DeviceAddedLoadsTheHexFileIntoTheDevelopmentBoard()
    {
        SyroVik camera = Camera();
        // Intel HEX records: four data bytes at 0x0000, three at 0x1000, then the end record; each
        // data record's bytes must appear in board RAM at its address.
        camera.HexPath = WriteHexFile(":0400000002001234B4", ":03100000C0FFEE70", ":00000001FF");

        camera.DeviceAdded(DeviceInfo(SyroVik.PID_FX2_DEV));

        Assert.Equal(new byte[] { 0x02, 0x00, 0x12, 0x34 }, ReadBoardRam(0x0000, 4));
        Assert.Equal(new byte[] { 0xC0, 0xFF, 0xEE }, ReadBoardRam(0x1000, 3));
        Assert.Equal(new byte[] { 0x00 }, ReadBoardRam(0xE600, 1));
    }

    [Fact]
    public void HexRecordsOfOtherTypesAreLoggedAndStoredButTheEndRecordStoresNothing()
    {
        SyroVik camera = Camera();
        // The middle record's type is neither data nor end, yet its bytes 01 02 still land at
        // 0x0002, over the first record's last two bytes, while the end record's AA BB are not
        // stored.
        camera.HexPath = WriteHexFile(":0400000011223344FF", ":020002040102F7", ":02000001AABB99");
        StringWriter trace = new StringWriter();
        // Trace.Listeners is process-wide, so the StringWriter listener is removed again in the
        // finally block.
        TextWriterTraceListener listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        try
        {
            camera.DeviceAdded(DeviceInfo(SyroVik.PID_FX2_DEV));
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }

        Assert.Equal(new byte[] { 0x11, 0x22, 0x01, 0x02 }, ReadBoardRam(0x0000, 4));
        Assert.Contains("Bad record type  :020002040102F7", trace.ToString());
    }

    [Fact]
    public void SensorSetUpWritesTheComputedRegisters()
    {
        SyroVik camera = Camera();
        const int speed = 5;

        camera.InitImageSensor();
        Assert.Equal(0x6000, Register(camera, 0x62));
        Assert.True(camera.InitBLC());
        Assert.True(camera.SetImageSensorPixelClockFrequency(speed));
        // The pixel clock table holds two values per speed, so speed 5 uses entries 10 and 11 for
        // registers 0x11 and 0x12.
        Assert.Equal(MT9P031_Const.AptinaPixelClockSettings[speed * 2], Register(camera, 0x11));
        Assert.Equal(MT9P031_Const.AptinaPixelClockSettings[speed * 2 + 1], Register(camera, 0x12));
        Assert.Equal(0x53, Register(camera, 0x10));
        Assert.True(camera.SetExposure(500));
        Assert.Equal(500, Register(camera, SyroVik.IMAGE_SENSOR_SHUTTER_WIDTH_LOWER));
        Assert.True(camera.SetGlobalGain(10));
        Assert.Equal(0x0011, Register(camera, SyroVik.IMAGE_SENSOR_GLOBAL_GAIN));
        Assert.True(camera.SetGlobalGain(30));
        Assert.Equal(0x0055, Register(camera, SyroVik.IMAGE_SENSOR_GLOBAL_GAIN));
        Assert.True(camera.SetGlobalGain(50));
        Assert.Equal(0x0960, Register(camera, SyroVik.IMAGE_SENSOR_GLOBAL_GAIN));
        Assert.True(camera.SetWindowSize(WIDTH, HEIGHT));
        // Registers 3 and 4 get one more than the height and the width: 481 and 641.
        Assert.Equal(new ushort[] { 786, 992, 481, 641 }, new[] { Register(camera, 1), Register(camera, 2), Register(camera, 3), Register(camera, 4) });
    }

    [Fact]
    public void SensorWritesFromTwoThreadsEachReachTheirOwnRegister()
    {
        SyroVik camera = Camera();
        int wrongReads = 0;
        // Each thread writes 1 to 20000 into its own register and reads each value straight back;
        // a failed read or a different value counts as wrong.
        Func<ushort, Thread> writer = registerId => new Thread(() =>
        {
            for (ushort value = 1; value <= 20000; value++)
            {
                ushort read = 0;
                camera.ImageSensorRegisterWrite(registerId, value);
                if (!camera.ImageSensorRegisterRead(registerId, ref read) || read != value)
                {
                    Interlocked.Increment(ref wrongReads);
                }
            }
        });
        Thread green = writer(SyroVik.IMAGE_SENSOR_GREEN1_GAIN);
        Thread blue = writer(SyroVik.IMAGE_SENSOR_BLUE_GAIN);

        green.Start();
        blue.Start();
        green.Join();
        blue.Join();

        Assert.Equal(0, wrongReads);
    }

    [Fact]
    public void AColorChannelGainBelowOneIsRefused()
    {
        SyroVik camera = Camera();
        // A second controller on its own UsbK for the camera board; any write it made would show
        // in camera's reads, since the register state lives on the board.
        MT9P031_Control sensor = new MT9P031_Control(new UsbK(DeviceInfo(SyroVik.PID_LSCOPE)));
        ushort before = Register(camera, SyroVik.IMAGE_SENSOR_GREEN1_GAIN);

        Assert.False(sensor.SetColorChannelGain(MT9P031_Const.GainColorChannel.Green1GainColorChannel, 0.5m));

        Assert.Equal(before, Register(camera, SyroVik.IMAGE_SENSOR_GREEN1_GAIN));
    }

    [Fact]
    public void LedControllerWriteSetsThatLedsBrightness()
    {
        SyroVik camera = Camera();

        Assert.True(camera.LedControllerWrite(2, 180));

        Assert.Equal(180, Fx2Board.Camera.GetLedBrightness(2));
    }

    [Fact]
    public void BoardCommandsAreAnswered()
    {
        SyroVik camera = Camera();
        short firmwareVersion;

        Assert.True(camera.GetFx2FirmwareVersion(out firmwareVersion));
        Assert.Equal(0x0107, firmwareVersion);
        Assert.True(camera.InitializeGPIF());
        Assert.True(camera.StartStreaming());
        Assert.True(camera.StopStreaming());
    }

    [Fact]
    public void StreamingDeliversWholeFramesOfTheSensorOutput()
    {
        SyroVik camera = Camera();
        byte[] frame = null;
        Assert.True(camera.SetWindowSize(WIDTH, HEIGHT));
        Assert.True(camera.StartStreaming());
        Assert.True(camera.ISOStreamStart());

        // Polls up to 200 times at 50 ms, about 10 seconds, for the first finished frame.
        for (int i = 0; i < 200 && !camera.GetLatest24bppBuffer(out frame); i++)
        {
            Thread.Sleep(50);
        }

        Assert.Equal(WIDTH * HEIGHT * 3, frame.Length);
        for (int row = 0; row < HEIGHT; row++)
        {
            for (int column = 0; column < WIDTH; column++)
            {
                int pixel = (row * WIDTH + column) * 3;
                // Row r and column c of the image hold PatternByte(r + 1, c + 1), the same value
                // in all three bytes of the pixel.
                byte expected = Fx2Board.PatternByte(row + 1, column + 1);
                if (frame[pixel] != expected || frame[pixel + 1] != expected || frame[pixel + 2] != expected)
                {
                    Assert.Fail(string.Format("Pixel {0}, {1} differs from the sensor output.", row, column));
                }
            }
        }
        ulong received = BytesReceived(camera);
        Thread.Sleep(100);
        Assert.True(BytesReceived(camera) > received);

        camera.ISOStreamStop();
        // Stopping lets the read in progress finish, so the test waits 200 ms before taking the
        // count that must then stay fixed.
        Thread.Sleep(200);
        received = BytesReceived(camera);
        Thread.Sleep(200);
        Assert.Equal(received, BytesReceived(camera));
        camera.ResetNumBytesReceived();
        Assert.Equal(0UL, BytesReceived(camera));

        Assert.True(camera.ISOStreamStart());
        Thread.Sleep(100);
        // Dispose must stop the reading too, so the count stays the same afterwards.
        camera.Dispose();
        received = BytesReceived(camera);
        Thread.Sleep(200);
        Assert.Equal(received, BytesReceived(camera));
    }

    [Fact]
    public void NoFrameBeforeTheStreamStarts()
    {
        byte[] frame;

        Assert.False(Camera().GetLatest24bppBuffer(out frame));
    }

    [Fact]
    public void StaticHelpersCoverEachRange()
    {
        // The points 1 and 161 sit at the ends, and 25/26 and 41/42 on either side of the range
        // boundaries: the multiplier runs 1 to 4, then 4.25 to 8, then 9 to 128.
        Assert.Equal(new[] { 1.0f, 4.0f, 4.25f, 8.0f, 9.0f, 128.0f },
            new[] { SyroVik.GainMultiplier(1), SyroVik.GainMultiplier(25), SyroVik.GainMultiplier(26), SyroVik.GainMultiplier(41), SyroVik.GainMultiplier(42), SyroVik.GainMultiplier(161) });
        // The expected texts are built with ToString, so they follow the current culture's decimal
        // separator: three decimals for 2.125, two for 5.25 and none for 17.
        Assert.Equal(new[] { 2.125.ToString("F3"), 5.25.ToString("F2"), "17" },
            new[] { SyroVik.GetGainMultiplierText(10), SyroVik.GetGainMultiplierText(30), SyroVik.GetGainMultiplierText(50) });
        Assert.Equal(76.0, SyroVik.ExposureTimeMilliseconds(0, 1000), 6);
        Assert.Equal(190.0, SyroVik.ExposureTimeMilliseconds(23, 1000), 6);
        Assert.Equal(76.0.ToString("F3"), SyroVik.GetExposureMultiplierText(0, 1000));
        for (int speed = 1; speed < SyroVik.GetPixelClockDescriptionCount(); speed++)
        {
            // The row time grows as the pixel clock falls.
            Assert.True(SyroVik.ExposureTimeMilliseconds(speed, 1000) > SyroVik.ExposureTimeMilliseconds(speed - 1, 1000), "speed " + speed);
        }
        Assert.Equal(24, SyroVik.GetPixelClockDescriptionCount());
        Assert.Equal(MT9P031_Const.AptinaPixelClockTextValues[23], SyroVik.GetPixelClockDescription(23));
    }

    [Fact]
    public void WithTwoFrameBuffersTheFrameHandedOutIsNotTheOneBeingWritten()
    {
        FrameBuffer frameBuffer = NewFrameBuffer(2, WIDTH, HEIGHT);
        byte[] frame;
        // Row 0 of the first frame holds 0x21, because the line right after the delimiter is not
        // part of the image.
        AppendFrame(frameBuffer, WIDTH, HEIGHT, 0x20, int.MaxValue);
        Assert.True(frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out frame));

        AppendFrame(frameBuffer, WIDTH, HEIGHT, 0x40, int.MaxValue);
        // A second whole frame, with rows from 0x41, then only ten lines of a third.
        AppendFrame(frameBuffer, WIDTH, HEIGHT, 0x60, WIDTH * 10);

        Assert.True(frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out frame));
        // The partly written third frame is not handed out; the latest finished one, starting at
        // 0x41, is.
        Assert.Equal(0x41, frame[0]);
    }

    [Fact]
    public void AFrameBufferOfAnotherSizeFillsEachRowUpToTheStride()
    {
        // 642 pixels of 3 bytes make 1926 bytes, padded to 1928, the next multiple of 4, as 24 bpp
        // bitmap rows are.
        const int width = 642, height = 4, stride = 1928;
        // A 640 by 480 buffer made first must leave the second buffer's size its own.
        NewFrameBuffer(3, WIDTH, HEIGHT);
        FrameBuffer frameBuffer = NewFrameBuffer(3, width, height);
        byte[] frame;

        AppendFrame(frameBuffer, width, height, 0x20, int.MaxValue);

        Assert.True(frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out frame));
        Assert.Equal(height * stride, frame.Length);
        for (int row = 0; row < height; row++)
        {
            // Each row starts with 0x21 + row and ends with it at byte width * 3 - 1; the two
            // padding bytes are not checked.
            Assert.Equal(0x21 + row, frame[row * stride]);
            Assert.Equal(0x21 + row, frame[row * stride + width * 3 - 1]);
        }
    }

    [Fact]
    public void FrameBufferFindsASplitDelimiterAndHandsEachFrameOutOnce()
    {
        FrameBuffer frameBuffer = NewFrameBuffer(3, WIDTH, HEIGHT);
        byte[] lines = Lines(WIDTH, HEIGHT, 0x20);
        byte[] frame;

        // The delimiter arrives split across two appends after a stray 0x30, so no frame exists
        // yet.
        frameBuffer.Append24bppRgbBitmap(new byte[] { 0x30, 0x01, 0xFE }, 0, 3);
        frameBuffer.Append24bppRgbBitmap(new byte[] { 0x00, 0xFF }, 0, 2);
        Assert.False(frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out frame));
        frameBuffer.Append24bppRgbBitmap(lines, 0, lines.Length);

        Assert.True(frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out frame));
        Assert.Equal(0x21, frame[0]);
        Assert.Equal(0x20 + HEIGHT % 100, frame[frame.Length - 1]);
        // Each frame is handed out once; without a new one, the next call returns false.
        Assert.False(frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out frame));
    }
}
