using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using GalbeTor;
using Xunit;

// The tests share the stage controller board of the wsc64.dll stand-in, so they run one after another.
public class StageControllerTests
{
    [DllImport("wsc64.dll")]
    static extern void BoardSetDeckLid(int open);

    [DllImport("wsc64.dll")]
    static extern void BoardSetConnected(int connected);

    /// <summary>
    /// Opens a new controller's link, failing the test with the returned message if it does not
    /// open.
    /// </summary>
    static StageController Connect()
    {
        StageController stage = new StageController();
        string errorMsg;
        Assert.True(stage.OpenCommLink(out errorMsg), errorMsg);
        return stage;
    }

    /// <summary>
    /// Polls up to 300 times at 100 ms, about 30 seconds, then checks once more so a condition met
    /// during the last sleep still counts.
    /// </summary>
    static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        return condition();
    }

    [Fact]
    public void ConnectFindsTheControllerOnCom3()
    {
        StageController stage = Connect();

        Assert.Equal("COM3", stage.comPortName);
        // Both the port name and the firmware string come from the simulated board.
        Assert.Equal("351V1.09", stage.firmwareVersion());

        stage.CloseCommLink();
        Assert.False(stage.IsCommLinkOpen());
    }

    [Fact]
    public void OneStepInitializationHomesEveryAxis()
    {
        StageController stage = Connect();
        // Moving X away from zero first gives homing a position to undo.
        stage.MoveXStageToAbsolutePositionMicroSteps(-5000);
        string errorDescription;

        Assert.True(stage.OneStepInitialization(out errorDescription), errorDescription);

        // Initialization runs in the background; the test waits for either outcome, then requires
        // success and all three axes at 0 micro-steps.
        Assert.True(WaitFor(() => stage.OneStepInitializationComplete() || stage.failedToInitialize()));
        Assert.True(stage.OneStepInitializationComplete());
        Assert.False(stage.failedToInitialize());
        int x = -1, y = -1, z = -1;
        Assert.True(stage.GetAbsoluteXPositionMicroSteps(ref x) && stage.GetAbsoluteYPositionMicroSteps(ref y) && stage.GetAbsoluteZPositionMicroSteps(ref z));
        Assert.Equal(new[] { 0, 0, 0 }, new[] { x, y, z });
    }

    [Fact]
    public void AbsoluteMovesReadBack()
    {
        StageController stage = Connect();
        int steps = 0;
        float millimeters = 0;

        Assert.True(stage.MoveXStageToAbsolutePositionMicroSteps(-47000));
        Assert.True(stage.GetAbsoluteXPositionMicroSteps(ref steps));
        Assert.Equal(-47000, steps);
        Assert.True(stage.MoveYStageToAbsolutePositionMillimeters(-10.5f));
        Assert.True(stage.GetAbsoluteYPositionMillimeters(ref millimeters));
        Assert.Equal(-10.5f, millimeters, 3);
        Assert.True(stage.MoveZStageToAbsolutePositionMicroSteps(18215));
        Assert.True(stage.GetAbsoluteZPositionMicroSteps(ref steps));
        Assert.Equal(18215, steps);
        Assert.True(stage.GetAbsoluteZPositionMillimeters(ref millimeters));
        // 18215 micro-steps on Z read back as 0.99998 mm, so one millimeter on Z is a little over
        // 18215 micro-steps.
        Assert.Equal(0.99998f, millimeters, 5);
        Assert.True(stage.MoveZStageToAbsolutePositionMillimeters(2.0f));
        Assert.True(stage.GetAbsoluteZPositionMillimeters(ref millimeters));
        Assert.Equal(2.0f, millimeters, 3);
        Assert.True(stage.xReachedCommandedPosition() && stage.zReachedCommandedPosition());
    }

    [Fact]
    public void MicroplateAndViewableAreaMovesReadBack()
    {
        StageController stage = Connect();
        float x, y;

        Assert.True(stage.MoveXStageRelativeToMicroplateHomeMillimeters(-10f));
        Assert.True(stage.GetXPositionRelativeToMicroplateMillimeters(out x));
        Assert.Equal(-10f, x, 3);
        Assert.True(stage.MoveYStageRelativeToMicroplateHomeMillimeters(10f));
        Assert.True(stage.GetYPositionRelativeToMicroplateMillimeters(out y));
        Assert.Equal(10f, y, 3);

        // With a 0.5 mm X calibration offset, moves and reads relative to the viewable area still
        // give back 12.5 and 7.25, so the offset is applied in both directions.
        stage.CalibrationOffsetX = 0.5f;
        Assert.True(stage.MoveXRelativeToViewableArea(12.5f));
        Assert.True(stage.MoveYRelativeToViewableArea(7.25f));
        Assert.True(stage.GetXRelativeToViewableArea(out x));
        Assert.True(stage.GetYRelativeToViewableArea(out y));
        Assert.Equal(12.5f, x, 3);
        Assert.Equal(7.25f, y, 3);
    }

    [Fact]
    public void RelativeMovesChangeThePositionByTheStepsSent()
    {
        StageController stage = Connect();
        int x0 = 0, y0 = 0, z0 = 0, x1 = 0, y1 = 0, z1 = 0;
        stage.GetAbsoluteXPositionMicroSteps(ref x0);
        stage.GetAbsoluteYPositionMicroSteps(ref y0);
        stage.GetAbsoluteZPositionMicroSteps(ref z0);

        Assert.True(stage.MoveXStageToRelativePositionMicroSteps(3200));
        Assert.True(stage.MoveYStageToRelativePositionMilliMeters(0.5f));
        Assert.True(stage.MoveZStageToRelativePositionMicroSteps(500));

        stage.GetAbsoluteXPositionMicroSteps(ref x1);
        stage.GetAbsoluteYPositionMicroSteps(ref y1);
        stage.GetAbsoluteZPositionMicroSteps(ref z1);
        // Each positive relative move lowers the absolute reading by the same count: 3200 steps on
        // X, 500 on Z, and 0.5 mm on Y shows as 3200 steps, that is 6400 per millimeter.
        Assert.Equal(-3200, x1 - x0);
        Assert.Equal(-3200, y1 - y0);
        Assert.Equal(-500, z1 - z0);
    }

    [Fact]
    public void StopsFanPowerAndSpeedSettingsReachTheBoard()
    {
        string folder = TempFolder.Create();
        StageController stage = Connect();
        // "traffic.log" is written as traffic1.log, the same numbering PGLogger uses.
        stage.StartLogger(Path.Combine(folder, "traffic.log"));

        Assert.True(stage.StopXMotor() && stage.StopYMotor() && stage.StopZMotor());
        stage.turnOnFan(true);
        Assert.True(stage.IsPowerConnected());
        Assert.True(stage.SetXAxisMaximumSpeed(1500) && stage.SetYAxisMaximumSpeed(1500));
        Assert.True(stage.SetXAxisMaximumAcceleration(800) && stage.SetYAxisMaximumAcceleration(800));
        Assert.False(stage.IsXStageMoving() || stage.IsYStageMoving() || stage.IsZStageMoving());

        string log = File.ReadAllText(Path.Combine(folder, "traffic1.log"));
        Assert.Contains(",Tx,1,3,0,2,0,06", log);
        Assert.Contains(",Tx,1,14,1,2,1,13", log);
        Assert.Contains(",Rx,2,1,100,15,240,", log);
        // The 800 in this line is the acceleration just set.
        Assert.Contains(",Tx,1,5,5,0,800,", log);
    }

    [Fact]
    public void TheTrafficLogHoldsEachCommandAndItsReply()
    {
        string folder = TempFolder.Create();
        StageController stage = Connect();

        Assert.True(stage.StartLogger(Path.Combine(folder, "traffic.log")));
        stage.MoveXStageToAbsolutePositionMicroSteps(-47000);

        string[] lines = File.ReadAllLines(Path.Combine(folder, "traffic1.log"));
        // The move command's line carries the target -47000, and the reply line echoes it.
        Assert.Contains(lines, line => line.EndsWith(",Tx,1,4,0,0,-47000,B3"));
        Assert.Contains(lines, line => line.EndsWith(",Rx,2,1,100,4,-47000,19"));
    }

    [Fact]
    public void WithTheDeckLidOpenMovesStopAllMotorsAndInitializationFails()
    {
        string folder = TempFolder.Create();
        StageController stage = Connect();
        stage.StartLogger(Path.Combine(folder, "traffic.log"));
        stage.StartErrorLogger(Path.Combine(folder, "errors.log"));
        // Opens the lid on the shared board; the finally block closes it again so later tests see
        // it closed.
        BoardSetDeckLid(1);
        try
        {
            Assert.True(stage.isDeckLidOpen());
            // With the lid open, the move throws SystemException after stop commands for all three
            // motors are logged, and the move command itself is never sent.
            Assert.Throws<SystemException>(() => stage.MoveXStageToAbsolutePositionMicroSteps(1000));
            string log = File.ReadAllText(Path.Combine(folder, "traffic1.log"));
            Assert.Contains(",Tx,1,3,0,0,0,04", log);
            Assert.Contains(",Tx,1,3,0,1,0,05", log);
            Assert.Contains(",Tx,1,3,0,2,0,06", log);
            Assert.DoesNotContain(",Tx,1,4,0,0,1000,", log);

            string errorDescription;
            // OneStepInitialization still returns true, because the lid check fails later in the
            // background run, which sets failedToInitialize and writes the reason to the error
            // log.
            Assert.True(stage.OneStepInitialization(out errorDescription));
            Assert.True(WaitFor(stage.failedToInitialize));
            Assert.Contains("stage operations not permitted", File.ReadAllText(Path.Combine(folder, "errors1.log")));
        }
        finally
        {
            BoardSetDeckLid(0);
        }
    }

    [Fact]
    public void WithoutRepliesThePowerCheckFailsAndInitializationDoesNotStart()
    {
        StageController stage = Connect();
        BoardSetConnected(0);
        try
        {
            string errorDescription;
            // With the board not replying, the power check fails before initialization starts, so
            // the call returns false with that message and still marks the controller as failed.
            Assert.False(stage.OneStepInitialization(out errorDescription));
            Assert.Equal("The power to the axis control board is not connected.", errorDescription);
            Assert.True(stage.failedToInitialize());
        }
        finally
        {
            BoardSetConnected(1);
        }
    }

    [Fact]
    public void WithoutTheSerialLibraryTheLinkDoesNotOpen()
    {
        string architecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        // Reporting an x86 process makes OpenCommLink fail with "Failed to open COM port"; the
        // variable is process-wide, so the finally block restores it.
        Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
        try
        {
            StageController stage = new StageController();
            string errorMsg;
            Assert.False(stage.OpenCommLink(out errorMsg));
            Assert.StartsWith("Failed to open COM port", errorMsg);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", architecture);
        }
    }

    [Fact]
    public void CommandsBeforeOpenCommLinkFail()
    {
        StageController stage = new StageController();
        int steps = 0;

        // Before OpenCommLink, moves and reads return false and the lid reads as closed, with no
        // exception.
        Assert.False(stage.MoveXStageToAbsolutePositionMicroSteps(1000));
        Assert.False(stage.GetAbsoluteXPositionMicroSteps(ref steps));
        Assert.False(stage.isDeckLidOpen());
    }
}
