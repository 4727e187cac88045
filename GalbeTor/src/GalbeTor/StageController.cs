/*
 * Drives a three-axis motorized stage over a serial link by building fixed-size command frames,
 * sending them and reading the replies. Every command ends up in NonDeckCheckSendCmd, which
 * encodes the frame, adds a checksum and sends it under a lock. SendCmd wraps it: when lid sensing
 * is on, it first polls a lid input, and if that reads open it stops all motors and throws.
 * Initialization runs on a background thread as a state machine: it starts the Z reference search,
 * then a fast X pass, then full Y and X homing, and each later step starts only after a poll finds
 * no axis moving. After homing zeroes each axis counter, the position helpers convert between
 * microsteps, millimeters, microplate-relative and viewable-area coordinates, with Z using its own
 * scale and an inverted sign; the link must be opened before any command goes out.
 */
using System;
using System.Threading;

namespace GalbeTor
{
    /// <summary>
    /// One instance owns one port and at most one initialization thread. Public methods may be
    /// called from other threads while initialization runs; only the send-and-receive exchange
    /// itself is serialized.
    /// </summary>
    public class StageController
    {
        /// <summary>
        /// Every command goes to module address 1.
        /// </summary>
        const byte DEFAULT_ADDRESS = 1;

        //Motor Id's for "Motor number (0-2) - always 0 for TMCM-351"
        const byte X_MOTOR = 0x00;
        /// <summary>
        /// Motor numbers go into the motor-or-bank byte of each frame; ReachedAxisPosition throws
        /// for any value other than these three.
        /// </summary>
        const byte Y_MOTOR = 0x01;
        const byte Z_MOTOR = 0x02;

        //Motor Specific Initialize values
        const int Y_INIT_Max_Current = 48;
        const int Y_INIT_Standby_Current = 8;
        const int Y_INIT_Microstep_Resolution = 5;
        const int Y_INIT_Ramp_Divisor = 9;
        const int Y_INIT_Pulse_Divisor = 3;
        const int Y_INIT_Positioning_Speed = 1000;                              //Units microsteps/second ... meh
        const int Y_INIT_Max_Acceleration = 500;
        const int Y_INIT_Ref_Search_Speed = 100;
        const int Y_INIT_Ref_Switch_Speed = 50;
        const int Y_INIT_HomingAccel = 50;
        const int Y_INIT_HomingSpeed1 = 1000;
        const int Y_INIT_HomingSpeed2 = 100;
        const int Y_INIT_HomingSpeed3 = 4;
        const int Y_INIT_HomingSpeed4 = 1;
        const int Y_INIT_SoftStopFlag = 0;

        /// <summary>
        /// The X settings match the Y ones value for value, apart from the two X_PRE_INIT entries
        /// used by the fast first X pass.
        /// </summary>
        const int X_INIT_Max_Current = 48;
        const int X_INIT_Standby_Current = 8;
        const int X_INIT_Microstep_Resolution = 5;
        const int X_INIT_Ramp_Divisor = 9;
        const int X_INIT_Pulse_Divisor = 3;
        const int X_INIT_Positioning_Speed = 1000;                              //Units microsteps/second ... meh
        const int X_INIT_Max_Acceleration = 500;
        const int X_INIT_Ref_Search_Speed = 100;
        const int X_INIT_Ref_Switch_Speed = 50;
        /// <summary>
        /// Used only by PreInitializeXAxisToLimitSwitch; 2047 equals
        /// UpperMaximumPositioningVelocity, so the first X pass runs at the top of the range this
        /// class reports.
        /// </summary>
        const int X_PRE_INIT_Positioning_Speed = 2047;                          //Units microsteps/second ... meh
        const int X_PRE_INIT_Ref_Search_Speed = 1000;
        const int X_INIT_HomingAccel = 50;
        const int X_INIT_HomingSpeed1 = 1000;
        const int X_INIT_HomingSpeed2 = 100;
        const int X_INIT_HomingSpeed3 = 4;
        const int X_INIT_HomingSpeed4 = 1;
        const int X_INIT_SoftStopFlag = 0;

        /// <summary>
        /// Z uses a slower positioning speed (250) and a higher acceleration (2000) than X and Y,
        /// and its reference search runs at 500.
        /// </summary>
        const int Z_INIT_Max_Current = 48;
        const int Z_INIT_Standby_Current = 8;
        const int Z_INIT_Microstep_Resolution = 5;
        const int Z_INIT_Ramp_Divisor = 9;
        const int Z_INIT_Pulse_Divisor = 3;
        const int Z_INIT_Positioning_Speed = 250;                               //Units microsteps/second ... meh
        const int Z_INIT_Max_Acceleration = 2000;
        const int Z_INIT_Ref_Search_Speed = 500;
        const int Z_INIT_HomingSpeed1 = 1000;
        const int Z_INIT_HomingSpeed2 = 100;
        const int Z_INIT_HomingSpeed3 = 4;
        const int Z_INIT_HomingSpeed4 = 1;
        const int Z_INIT_SoftStopFlag = 0;

        /// <summary>
        /// Mode 65 is sent for the Z reference search and for the X pre-pass, while
        /// homeAxisToLimitSwitch sends the literal mode 5 instead.
        /// </summary>
        const int Ref_Search_Right_Stop_Switch_Only = 65;
        const int Ref_Search_Left_Stop_Switch_Only = 1;

        /// <summary>
        /// These bounds are exposed through the xy* properties; SetXAxisMaximumSpeed and its
        /// siblings send whatever they are given, so callers are expected to stay within them.
        /// </summary>
        const int LowerMaximumPositioningVelocity = 0;
        const int UpperMaximumPositioningVelocity = 2047;
        const int LowerMaximumAcceleration = 0;
        const int UpperMaximumAcceleration = 2047;
        /// <summary>
        /// X and Y scale: 6400 microsteps per millimeter, so one microstep is 0.15625 micrometers
        /// and 1000 microsteps is 156.25 micrometers.
        /// </summary>
        const int MICROSTEPS_PER_MM = 6400;
        private static readonly decimal SPIRAL_CAM_PITCH = 2.6M;                    //Units millimeters (2.6mm)
        /// <summary>
        /// Z scale used by the Z conversion helpers; it is a decimal so that
        /// ConvertZMicrometersToMicroSteps can round exactly, e.g. 1 mm gives 18215.38…, which
        /// rounds to 18215.
        /// </summary>
        private static readonly decimal Z_MICROSTEPS_PER_MM = 18215.384615384615384615384615M;
        public static readonly decimal Z_MM_PER_MICROSTEP = 0.0000548986486486486486486486M;
        private const int Z_MOTOR_STEPS_PER_REV = 400;
        private const int Z_MOTOR_PULLEY_TEETH = 20;
        private const int Z_SPIRAL_CAM_PULLEY_TEETH = 74;
        private const int REPLY_MESSAGE_TIMEOUT_MS = 2000;

        /// <summary>
        /// Absolute X and Y counts, measured from the zero written at the end of homing, that the
        /// microplate-relative methods treat as their origin: 17000 / 6400 = 2.65625 mm and -446000
        /// / 6400 = -69.6875 mm, the values returned by the two home-position properties.
        /// </summary>
        private const int X_MICROPLATE_HOME_MICROSTEPS = 17000;
        private const int Y_MICROPLATE_HOME_MICROSTEPS = -446000;
        private const int Z_HOME_MICROSTEPS = 0;
        /// <summary>
        /// These travel limits are reported unchanged through the *MaximumAxisTravelMicrosteps
        /// properties; the move methods in this class do not compare targets against them.
        /// </summary>
        private const int X_MAX_TRAVEL_MICROSTEPS = -407000;
        private const int Y_MAX_TRAVEL_MICROSTEPS = -250000;
        public const float Z_MAX_TRAVEL_MILLIMETERS = 11.0F;
        /// <summary>
        /// 200369 is 11.0 mm times Z_MICROSTEPS_PER_MM (200369.23) reduced to a whole microstep, so
        /// it matches Z_MAX_TRAVEL_MILLIMETERS.
        /// </summary>
        private const int Z_MAX_TRAVEL_MICROSTEPS = 200369;                                 //Hmm, Z max travel depends upon sample

        //Microplate properties
        private const float m_1536_WELL_PITCH = 2.25f;      //Units millimeters
        private const float m_1536_WELL_A1_COLUMN_OFFSET = 11.005f;
        private const float m_1536_WELL_A1_ROW_OFFSET = 7.865f;
        /// <summary>
        /// Distances from microplate home to the edge of the viewable area; together with
        /// CalibrationOffsetX/Y they are applied by the *RelativeToViewableArea methods in both
        /// directions.
        /// </summary>
        private const float m_VIEWABLE_AREA_EDGE_OFFSET_X = 9.88f;
        private const float m_VIEWABLE_AREA_EDGE_OFFSET_Y = 6.74f;

        /// <summary>
        /// Created in the constructor and never replaced; every send checks IsOpen, so any command
        /// issued before OpenCommLink simply returns false.
        /// </summary>
        private TrinamicComPort m_trinamicComPort;
        /// <summary>
        /// Serializes the send-and-receive exchange, so replies meant for the init thread and for
        /// other callers cannot interleave; frames are built outside the lock.
        /// </summary>
        private object m_sendCmdLockObj;

        private PGLogger m_errorLogger;

        /// <summary>
        /// Targets recorded by the Move*ToAbsolutePositionMicroSteps methods before sending,
        /// whatever the send outcome; relative moves leave them untouched. Z is stored in the
        /// caller's sign, before it is negated for the board.
        /// </summary>
        private int m_xMostRecentCommandedPositionMicroSteps;
        private int m_yMostRecentCommandedPositionMicroSteps;
        private int m_zMostRecentCommandedPositionMicroSteps;

        /// <summary>
        /// Initialization steps in order; the background thread moves to the next value each time
        /// it finds every axis at zero velocity, and FAILED_TO_INITIALIZE can be entered from any
        /// step.
        /// </summary>
        private enum InitializationStates
        {
            UNINITIALIZED = 0,
            STARTING_INITIALIZATION,
            Z_MOVING,
            X_PRE_MOVING,
            Y_MOVING,
            X_MOVING,
            READY,
            FAILED_TO_INITIALIZE
        };
        
        /// <summary>
        /// Read by OneStepInitializationComplete and failedToInitialize on the caller's thread
        /// while the init thread writes it.
        /// </summary>
        private InitializationStates m_initializationState;
        private Thread m_initThread;
        /// <summary>
        /// Loop flag for the init thread: abortStageMovement, a failed step and reaching READY each
        /// clear it, and OneStepInitialization sets it again.
        /// </summary>
        private bool m_runInitializationThread = true;

        /// <summary>
        /// Millimeter corrections added to the viewable-area offsets in
        /// MoveX/YRelativeToViewableArea and subtracted again in GetX/YRelativeToViewableArea; both
        /// default to 0.
        /// </summary>
        public float CalibrationOffsetX { get; set; }
        public float CalibrationOffsetY { get; set; }       

        /// <summary>
        /// 2.65625 mm is X_MICROPLATE_HOME_MICROSTEPS (17000) divided by 6400 microsteps per mm.
        /// </summary>
        public float xHomePositionMillimeters
        {
            /* This will be hardcoded for resolution purposes, although ultimately we would like to query the stage for this value */
            get { return 2.65625f; }
        }

        /// <summary>
        /// -69.6875 mm is Y_MICROPLATE_HOME_MICROSTEPS (-446000) divided by 6400.
        /// </summary>
        public float yHomePositionMillimeters
        {
            /* This will be hardcoded for resolution purposes, although ultimately we would like to query the stage for this value */
            get { return -69.6875f; }
        }

        /// <summary>
        /// Returns the name of the serial port we're talking
        /// to the controller on, e.g. COM3
        /// </summary>
        public string comPortName
        {
            get
            {
                if (m_trinamicComPort == null)
                {
                    return "n/a";
                }
                return m_trinamicComPort.PortName;
            }
        }

        /// <summary>
        /// Returns the comm port description of the
        /// controller port.
        /// </summary>
        public string comPortDescription
        {
            get
            {
                if (m_trinamicComPort == null)
                {
                    return "n/a";
                }
                return m_trinamicComPort.PortDescription;
            }
        }

        /// <summary>
        /// Both xy defaults come from the X constants; the Y constants hold the same values, 1000
        /// and 500.
        /// </summary>
        public int xyDefaultMaximumPositioningSpeed
        {
            get { return X_INIT_Positioning_Speed; }
        }

        public int xyDefaultMaximumAcceleration
        {
            get { return X_INIT_Max_Acceleration; }
        }

        public int xyLowerMaximumPositioningVelocity
        {
            get { return LowerMaximumPositioningVelocity; }
        }

        public int xyUpperMaximumPositioningVelocity
        {
            get { return UpperMaximumPositioningVelocity; }
        }

        public int xyLowerMaximumAcceleration
        {
            get { return LowerMaximumAcceleration; }
        }

        public int xyUpperMaximumAcceleration
        {
            get { return UpperMaximumAcceleration; }
        }

        public int xMaximumAxisTravelMicrosteps
        {
            get { return X_MAX_TRAVEL_MICROSTEPS; }
        }

        public int yMaximumAxisTravelMicrosteps
        {
            get { return Y_MAX_TRAVEL_MICROSTEPS; }
        }

        public int zMaximumAxisTravelMicrosteps
        {
            get { return Z_MAX_TRAVEL_MICROSTEPS; }
        }

        /// <summary>
        /// When true, SendCmd queries the lid before each guarded command; setting it false lets
        /// motion commands go out without that query.
        /// </summary>
        public bool enableDeckLidPositionSensing
        {
            get { return m_enableDeckLidPositionSensing; }
            set { m_enableDeckLidPositionSensing = value; }
        }
        private bool m_enableDeckLidPositionSensing = true;

        /// <summary>
        /// Forwards the path to the port object, which logs its own traffic, and returns that
        /// object's result.
        /// </summary>
        public bool StartLogger(string logPath)
        {
            return m_trinamicComPort.StartLogger(logPath);
        }

        /// <summary>
        /// Only PGLoggerStatusVal.OK gives true; this logger receives the exception text written by
        /// the init thread's handlers.
        /// </summary>
        public bool StartErrorLogger(string logPath)
        {
            PGLogger.PGLoggerStatus status = m_errorLogger.StartLogger(logPath);
            return (PGLogger.PGLoggerStatusVal.OK == status.val);
        }

        public bool DisableLogging
        {
            get
            {
                return m_trinamicComPort.DisableLogging;
            }
            set
            {
                m_trinamicComPort.DisableLogging = value;
            }
        }

        /// <summary>
        /// Allocates the logger, the port object and the lock only; no port is opened and nothing
        /// is sent, so call OpenCommLink or OneStepInitialization first.
        /// </summary>
        public StageController()
        {
            m_errorLogger = new PGLogger();
            m_trinamicComPort = new TrinamicComPort();
            m_sendCmdLockObj = new object();
        }

        /// <summary>
        /// Sends the firmware query with type, motor and value all zero, then decodes the raw
        /// reply, minus its first byte, as UTF-8. If no reply is parsed the message stays null and
        /// an empty string is returned; a reply with a mismatched command or a bad checksum is
        /// still decoded.
        /// </summary>
        public string firmwareVersion()
        {
            string str = "";

            TmclReplyMessage tmclReplyMessage = null;
            byte type = 0x00;
            byte motor = 0x00;
            int value = 0x0000;
            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.FIRMWARE_VERSION, type, motor, value, ref tmclReplyMessage);
            if (tmclReplyMessage != null)
            {
                byte[] rawReply = tmclReplyMessage.GetRawMessageBytes();
                 System.Diagnostics.Trace.WriteLine(rawReply.ToString());
                str = System.Text.Encoding.UTF8.GetString(rawReply, 1, rawReply.Length - 1);
            }

            return str;
        }

        public void abortStageMovement()
        {
            // Once READY, this sends stop commands to all three motors. In any other state it only
            // clears the loop flag, so a homing step already inside homeAxisToLimitSwitch runs
            // until it returns. The state keeps its intermediate value, so both
            // OneStepInitializationComplete and failedToInitialize return false afterwards.
            if (InitializationStates.READY == this.m_initializationState)
            {
                //The stage initialization is complete, we can issue stage motion command.
                StopXMotor();
                StopYMotor();
                StopZMotor();
            }
            else
            {
                //The initialization thread is run, so in that case we want to stop it.
                m_runInitializationThread = false;
            }
        }

        /// <summary>
        /// Starts the background homing sequence and returns at once; poll
        /// OneStepInitializationComplete and failedToInitialize for the outcome. It returns true if
        /// a thread is already running or a new one starts, and false if the port will not open or
        /// power is not detected; errorDescription is set on every path.
        /// </summary>
        public bool OneStepInitialization(out string errorDescription)
        {
            bool retVal = false;

            // Because this is set before the alive check, calling the method while a thread is
            // running can cancel an abort request that thread has not yet acted on.
            m_runInitializationThread = true;

            if ((null != m_initThread) && (m_initThread.IsAlive))
            {
                errorDescription = "The stage is already being initialized.";
                retVal = true;
            }
            else
            {
                string errorMsg = "";
                if (!this.OpenCommLink(out errorMsg))
                {
                    System.Diagnostics.Trace.WriteLine(errorMsg);
                    errorDescription = errorMsg;
                    this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
                }
                else
                {
                    // The state is marked failed before the power check, so a false result leaves
                    // failedToInitialize reporting true.
                    this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
                    if (!this.IsPowerConnected())
                    {
                        errorDescription = "The power to the axis control board is not connected.";
                        retVal = false;
                    }
                    else
                    {
                        // This must be set before Start(): InitializationThreadFunction returns at
                        // once unless it finds STARTING_INITIALIZATION.
                        this.m_initializationState = InitializationStates.STARTING_INITIALIZATION;
                        m_initThread = new Thread(InitializationThreadFunction);
                        m_initThread.Start();
                        errorDescription = "Successfully started initialization.";

                        retVal = true;
                    }
                }
            }
        
            return retVal;
        }

        /// <summary>
        /// Treats the returned input value as powered only when it exceeds 20: 21 gives true, 20
        /// gives false.
        /// </summary>
        public bool IsPowerConnected()
        {
            TmclReplyMessage tmclReplyMessage = null;

            byte port = 0x08;
            byte bank = 0x01; //don't use 0 it marks the board with the default operational setting!
            int value = 0x0000;

            // GIO takes the port in the type byte and the bank in the motor byte.
            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.GIO, port, bank, value, ref tmclReplyMessage);

            // With no reply the message stays null, which counts as not connected.
            if (null == tmclReplyMessage)
            {
                return false;
            }

            System.Diagnostics.Trace.WriteLine(string.Format("Result of Trinamic power test: {0}", tmclReplyMessage.Value));

            return (20 < tmclReplyMessage.Value);
        }

        public bool OneStepInitializationComplete()
        {
            return (InitializationStates.READY == this.m_initializationState);
        }

        public bool failedToInitialize()
        {
            return (InitializationStates.FAILED_TO_INITIALIZE == this.m_initializationState);
        }

        /// <summary>
        /// Body of the background thread. It turns on the fan, sets up the switch inputs, starts
        /// the Z reference search and then polls every 100 ms. While any axis has nonzero velocity
        /// it only prints a progress letter; when all are still, it runs the next step for the
        /// current state. Y and X homing block inside homeAxisToLimitSwitch, so a single poll can
        /// stall there for minutes. Any exception, including the lid-open SystemException from
        /// SendCmd, ends the thread with FAILED_TO_INITIALIZE.
        /// </summary>
        private void InitializationThreadFunction()
        {
            try
            {
                System.Diagnostics.Trace.WriteLine("Starting InitializationThreadFunction() ------------------------------------");

                if (InitializationStates.STARTING_INITIALIZATION != this.m_initializationState)
                {
                    System.Diagnostics.Trace.WriteLine("InitializationThreadFunction() FAILED, not correct state!");
                    return;
                }

                this.turnOnFan(true);

                this.nonInvertedSwitchPolarities();

                System.Diagnostics.Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.STARTING_INITIALIZATION.ToString(), InitializationStates.Z_MOVING.ToString()));
                this.m_initializationState = InitializationStates.Z_MOVING;
                // This only sends setup commands and a start command, then returns without
                // waiting; the loop below detects when Z stops. On failure the flag is cleared, so
                // the loop is skipped but the stop commands after it still run.
                if(!this.InitializeZAxisToReferencePoint())
                {
                    m_runInitializationThread = false;
                    System.Diagnostics.Trace.WriteLine("Failed to initialize the 'Z' axis.");
                    this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
                }

                // Counts progress letters so that a newline is printed after 80 of them; only
                // polls that see motion increment it.
                int numDots = 0;
                while (m_runInitializationThread)
                {
                    Thread.Sleep(100);
                    
                    // Every 80 iterations of this is (80 * 100) 8000 ms, or 8 seconds.
                    // print a message so we don't think the initialization process has died.
                    if (80 <= numDots)
                    {
                        numDots = 0;
                        System.Diagnostics.Trace.WriteLine("");
                    }

                    // Axes are checked in Z, Y, X order and the first moving one is reported, so a
                    // step advances only when all three report zero velocity. A failed query also
                    // counts as moving, so a lost link keeps the loop waiting until an abort.
                    if (true == this.IsZStageMoving())
                    {
                        System.Diagnostics.Trace.Write("z");
                        numDots++;
                    }
                    else if (true == this.IsYStageMoving())
                    {
                        System.Diagnostics.Trace.Write("y");
                        numDots++;
                    }
                    else if (true == this.IsXStageMoving())
                    {
                        System.Diagnostics.Trace.Write("x");
                        numDots++;
                    }
                    else // The stage is not moving anymore!
                    {
                        System.Diagnostics.Trace.WriteLine("");

                        // reset so we can print our next set of stage status!
                        numDots = 0;

                        // The current state names the step whose motion has just ended, and each
                        // case starts the next axis.
                        switch (this.m_initializationState)
                        {
                            case InitializationStates.Z_MOVING:
                                if (!this.PreInitializeXAxisToLimitSwitch())
                                {
                                    m_runInitializationThread = false;
                                    System.Diagnostics.Trace.WriteLine("Failed to pre-initialize the 'X' axis.");
                                    this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
                                    break;
                                }
                                else
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.Z_MOVING.ToString(), InitializationStates.X_PRE_MOVING.ToString()));
                                    this.m_initializationState = InitializationStates.X_PRE_MOVING;
                                }
                                break;

                            // Full Y homing runs synchronously here, so this poll does not return
                            // until Y homing finishes or times out.
                            case InitializationStates.X_PRE_MOVING:
                                if(!this.InitializeYAxisToReferencePoint())
                                {
                                    m_runInitializationThread = false;
                                    System.Diagnostics.Trace.WriteLine("Failed to initialize the 'Y' axis.");
                                    this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
                                }
                                else
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.X_PRE_MOVING.ToString(), InitializationStates.Y_MOVING.ToString()));
                                    this.m_initializationState = InitializationStates.Y_MOVING;
                                }
                                break;

                            case InitializationStates.Y_MOVING:
                                if(!this.InitializeXAxisToReferencePoint())
                                {
                                    m_runInitializationThread = false;
                                    System.Diagnostics.Trace.WriteLine("Failed to initialize the 'X' axis.");
                                    this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
                                }
                                else
                                {
                                    System.Diagnostics.Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.Y_MOVING.ToString(), InitializationStates.X_MOVING.ToString()));
                                    this.m_initializationState = InitializationStates.X_MOVING;
                                }
                                break;

                            // Reached on the first idle poll after X homing returned, so READY is
                            // set only once no axis reports velocity.
                            case InitializationStates.X_MOVING:
                                System.Diagnostics.Trace.WriteLine(string.Format("Transitioning from {0} to {1}.", InitializationStates.X_MOVING.ToString(), InitializationStates.READY.ToString()));
                                this.m_initializationState = InitializationStates.READY;
                                m_runInitializationThread = false;
                                break;

                            default:
                                break;
                        }
                    }
                }
                // In the error case we will directly set 'm_runInitializationThread' to 'false' and fall through to this code.
                StopZAxisReferenceSearch();
                // Stop commands are sent on every exit from the loop, whether by success, failure
                // or abort, and they use the unguarded path so they go out even with the lid open.
                StopXAxisReferenceSearch();
                StopYAxisReferenceSearch();
                System.Diagnostics.Trace.WriteLine("Ending InitializationThreadFunction() ------------------------------------");
            }
            catch (System.SystemException e)
            {
                // The lid-open check in SendCmd throws System.SystemException, which lands here.
                // Both handlers log the full exception and mark initialization failed, but they
                // send no stop commands of their own.
                string errorMsg = "StageController.cs:InitializationThreadFunction() SystemException: " + e.ToString();
                System.Diagnostics.Trace.WriteLine(string.Format("Caught 'SystemException' in InitializationThreadFunction() - {0}.", errorMsg));
                m_errorLogger.WriteLineDateTime(errorMsg);
                this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
            }
            catch (Exception e)
            {
                string errorMsg = "StageController.cs:InitializationThreadFunction() Exception: " + e.ToString();
                System.Diagnostics.Trace.WriteLine(string.Format("Caught unknown EXCEPTION in InitializationThreadFunction() - {0}.", errorMsg));
                m_errorLogger.WriteLineDateTime(errorMsg);
                this.m_initializationState = InitializationStates.FAILED_TO_INITIALIZE;
            }
        }

        /// <summary>
        /// Returns true at once if the port is already open; otherwise it tries to open it and
        /// returns the port's IsOpen afterwards. errorMsg may then hold the port's message, the
        /// exception text or the default set here.
        /// </summary>
        public bool OpenCommLink(out string errorMsg)
        {
            errorMsg = "Port failed to open!";

            if (m_trinamicComPort.IsOpen)
            {
                return true;
            }

            try
            {
                m_trinamicComPort.Open(out errorMsg);
            }
            catch (Exception e)
            {
                errorMsg = string.Format("Failed to open COM port - {0}", e.Message);
                System.Diagnostics.Trace.WriteLine(errorMsg);
            }
            return m_trinamicComPort.IsOpen;
        }

        public bool IsCommLinkOpen()
        {
            return m_trinamicComPort.IsOpen;
        }

        public void CloseCommLink()
        {
            m_trinamicComPort.Close();
        }

        /// <summary>
        /// Writes two global parameters in bank 0, each to 0, and then sets output 0 to 1. It runs
        /// at thread start and again inside the Y and Z initializers, so repeating it must have no
        /// side effects beyond these writes.
        /// </summary>
        private void nonInvertedSwitchPolarities()
        {
            TmclReplyMessage tmclReplyMessage = null;

            byte bank = 0x00;
            int value = 0x0000;

            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SGP, TMCL.GPAutoStartMode, bank, value, ref tmclReplyMessage);
            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SGP, TMCL.GPEndPolaritySwitch, bank, value, ref tmclReplyMessage);


            byte type = 0x00;
            value = 0x0001;
            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SIO, type, bank, value, ref tmclReplyMessage);

            System.Diagnostics.Trace.WriteLine(string.Format("--------- Enable ref. switch input pullups result = {0} --------------",  tmclReplyMessage.Status));
        }

        /// <summary>
        /// Fast first X search: loads the X parameters with the pre-init speed 2047, search mode 65
        /// and search speed 1000, starts the reference search and returns without waiting.
        /// InitializationThreadFunction waits for X to stop before Y homing begins. These commands
        /// go through SendCmd, so an open lid throws here.
        /// </summary>
        private bool PreInitializeXAxisToLimitSwitch()
        {
            System.Diagnostics.Trace.WriteLine("PreInitializeXAxisToLimitSwitch() ................");
            bool retVal = true;

            TmclReplyMessage tmclReplyMessage = null;

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRightLimitSwitchDisable, X_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APLeftLimitSwitchDisable, X_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APSoftStopFlag, X_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxCurrent, X_MOTOR, X_INIT_Max_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APStandbyCurrent, X_MOTOR, X_INIT_Standby_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMicrostepResolution, X_MOTOR, X_INIT_Microstep_Resolution, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRampDivisor, X_MOTOR, X_INIT_Ramp_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APPulseDivisor, X_MOTOR, X_INIT_Pulse_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, X_MOTOR, X_PRE_INIT_Positioning_Speed, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, X_MOTOR, X_INIT_Max_Acceleration, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSearchMode, X_MOTOR, Ref_Search_Right_Stop_Switch_Only, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSearchSpeed, X_MOTOR, X_PRE_INIT_Ref_Search_Speed, ref tmclReplyMessage);

            // The switch-speed parameter receives X_INIT_HomingAccel, which is 50, the same value
            // as X_INIT_Ref_Switch_Speed.
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSwitchSpeed, X_MOTOR, X_INIT_HomingAccel, ref tmclReplyMessage);

            // Start the reference search.
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.START_REFERENCE_SEARCH, X_MOTOR, 0x0000, ref tmclReplyMessage);

            return retVal;

        }

        /// <summary>
        /// Loads the normal X parameters (speed 1000, acceleration 500), homes X synchronously
        /// through homeAxisToLimitSwitch and returns its result.
        /// </summary>
        public bool InitializeXAxisToReferencePoint()
        {
            System.Diagnostics.Trace.WriteLine("InitializeXAxisToReferencePoint() ................");

            TmclReplyMessage tmclReplyMessage = null;

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRightLimitSwitchDisable, X_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APLeftLimitSwitchDisable, X_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APSoftStopFlag, X_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxCurrent, X_MOTOR, X_INIT_Max_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APStandbyCurrent, X_MOTOR, X_INIT_Standby_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMicrostepResolution, X_MOTOR, X_INIT_Microstep_Resolution, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRampDivisor, X_MOTOR, X_INIT_Ramp_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APPulseDivisor, X_MOTOR, X_INIT_Pulse_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, X_MOTOR, X_INIT_Positioning_Speed, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, X_MOTOR, X_INIT_Max_Acceleration, ref tmclReplyMessage);

            return this.homeAxisToLimitSwitch(X_MOTOR, X_INIT_HomingSpeed1, X_INIT_HomingSpeed2, X_INIT_HomingSpeed3, X_INIT_HomingSpeed4, X_INIT_Ref_Search_Speed);
        }

        /// <summary>
        /// Stopping a reference search uses the unguarded path, so it goes out even with the lid
        /// open; the init thread calls all three stop methods when its loop ends.
        /// </summary>
        public void StopXAxisReferenceSearch()
        {
            TmclReplyMessage tmclReplyMessage = null;

            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.STOP_REFERENCE_SEARCH, X_MOTOR, 0x0000, ref tmclReplyMessage);
        }

        /// <summary>
        /// Queries the reference search status; any nonzero value counts as still searching.
        /// zAxisReferenceSearchMoving does the same for Z.
        /// </summary>
        public bool xAxisReferenceSearchMoving()
        {
            TmclReplyMessage tmclReplyMessage = null;

            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.STATUS_REFERENCE_SEARCH, X_MOTOR, 0x0000, ref tmclReplyMessage);

            if (0x00 != tmclReplyMessage.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Follows the same pattern as InitializeXAxisToReferencePoint, but for Y, and it first
        /// reapplies the switch and output setup of nonInvertedSwitchPolarities.
        /// </summary>
        public bool InitializeYAxisToReferencePoint()
        {
            System.Diagnostics.Trace.WriteLine("InitializeYAxisToReferencePoint() ................");

            TmclReplyMessage tmclReplyMessage = null;

            nonInvertedSwitchPolarities();

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRightLimitSwitchDisable, Y_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APLeftLimitSwitchDisable, Y_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APSoftStopFlag, Y_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxCurrent, Y_MOTOR, Y_INIT_Max_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APStandbyCurrent, Y_MOTOR, Y_INIT_Standby_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMicrostepResolution, Y_MOTOR, Y_INIT_Microstep_Resolution, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRampDivisor, Y_MOTOR, Y_INIT_Ramp_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APPulseDivisor, Y_MOTOR, Y_INIT_Pulse_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, Y_MOTOR, Y_INIT_Positioning_Speed, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, Y_MOTOR, Y_INIT_Max_Acceleration, ref tmclReplyMessage);

            return this.homeAxisToLimitSwitch(Y_MOTOR, Y_INIT_HomingSpeed1, Y_INIT_HomingSpeed2, Y_INIT_HomingSpeed3, Y_INIT_HomingSpeed4, Y_INIT_Ref_Search_Speed);
        }

        /// <summary>
        /// Homes one axis in blocking phases, each wait limited to 200 polls of 500 ms (about 100
        /// s). It starts an ROR motion at homingVelocity1 until the right limit switch reads set,
        /// skipping this if already there. It then backs off 10000 microsteps, approaches again at
        /// homingVelocity2, and runs the controller's reference search in mode 5 at
        /// homingVelocity3/4. Finally it restores the normal speed and acceleration and writes 0 to
        /// the actual position. Any timeout returns false.
        /// </summary>
        public bool homeAxisToLimitSwitch(byte motorId, int homingVelocity1, int homingVelocity2, int homingVelocity3, int homingVelocity4, int referenceSearchSpeed)
        {
            TmclReplyMessage tmclReplyMessage = null;

            byte movementStop = 0x00;
            int loopCount = 0;
            const int MAX_MOVES_THRESHOLD = 200;
            bool timedOut = false;

            if (false == atLimitSwitch(motorId))
            {
                System.Diagnostics.Trace.WriteLine("Not at limit switch.");
                // ROR with type 0 starts a continuous motion at homingVelocity1; the relative move
                // that follows the switch wait replaces it.
                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.ROR, movementStop, motorId, homingVelocity1, ref tmclReplyMessage);
                loopCount = 0;
                while(!atLimitSwitch(motorId) && (MAX_MOVES_THRESHOLD > loopCount))
                {
                    Thread.Sleep(500);
                    loopCount++;
                }
                if (MAX_MOVES_THRESHOLD <= loopCount)
                {
                    timedOut = true;
                }
                System.Diagnostics.Trace.WriteLine("At limit switch after 'homingVelocity1'.");
            }
            if (true == timedOut)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("'homeAxisToLimitSwitch()' timed out during ROR step!, loopCount = {0}", loopCount));
                return false;
            }

            loopCount = 0;

            // Backs away from the switch by 10000 microsteps (1.5625 mm at 6400 per mm), so the
            // slower second approach starts clear of it.
            int changePositionSteps = -10000;
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.MVP, TMCL.REL, motorId, changePositionSteps, ref tmclReplyMessage);

            // Polls target-position-reached until it reads nonzero; being a do-while, it sends one
            // query before the first sleep.
            do
            {
                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.APTargetPosReached, motorId, referenceSearchSpeed, ref tmclReplyMessage);
                Thread.Sleep(500);
                loopCount++;
            } while ((0x00 == tmclReplyMessage.Value) && (MAX_MOVES_THRESHOLD > loopCount));

            if (MAX_MOVES_THRESHOLD <= loopCount)
            {
                timedOut = true;
                System.Diagnostics.Trace.WriteLine("'homeAxisToLimitSwitch()' timed out for GAP-APTargetPosReached step!");
                return false;
            }

            System.Diagnostics.Trace.WriteLine(string.Format("Reached the change of position of {0} steps.", changePositionSteps));

            // Second approach at homingVelocity2, which both callers pass as 100.
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.ROR, movementStop, motorId, homingVelocity2, ref tmclReplyMessage);
            loopCount = 0;
            while (!atLimitSwitch(motorId) && (MAX_MOVES_THRESHOLD > loopCount))
            {
                Thread.Sleep(500);
                loopCount++;
            }
            System.Diagnostics.Trace.WriteLine("At limit switch after 'homingVelocity2'.");
            if (MAX_MOVES_THRESHOLD <= loopCount)
            {
                timedOut = true;
                System.Diagnostics.Trace.WriteLine("'homeAxisToLimitSwitch()' timed out for 'atLimitSwitch()' step!");
                return false;
            }

            // Only X and Y get speed and acceleration changes here, and any other motor ID skips
            // them; X receives Y_INIT_Positioning_Speed (1000, the same as X's own) and
            // X_INIT_HomingAccel (50).
            if (X_MOTOR == motorId)
            {
                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, X_MOTOR, Y_INIT_Positioning_Speed, ref tmclReplyMessage);

                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, X_MOTOR, X_INIT_HomingAccel, ref tmclReplyMessage);
            }
            else if (Y_MOTOR == motorId)
            {
                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, Y_MOTOR, Y_INIT_Positioning_Speed, ref tmclReplyMessage);

                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, Y_MOTOR, Y_INIT_HomingAccel, ref tmclReplyMessage);
            }

            int refSearchMode = 5;
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSearchMode, motorId, refSearchMode, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSearchSpeed, motorId, homingVelocity3, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSwitchSpeed, motorId, homingVelocity4, ref tmclReplyMessage);

            // Starts the reference search, with movementStop (0) in the type byte.
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, movementStop, motorId, 0x0000, ref tmclReplyMessage);

            System.Diagnostics.Trace.WriteLine("Starting reference search ...");

            loopCount = 0;
            // Waits until the search status reads 0, meaning the controller no longer reports a
            // search in progress, under the same 200 × 500 ms limit.
            do
            {
                System.Diagnostics.Trace.WriteLine("* * * * * * * ** * * * * * ** * * ** **");

                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.STATUS_REFERENCE_SEARCH, motorId, 1, ref tmclReplyMessage);
                Thread.Sleep(500);

                System.Diagnostics.Trace.WriteLine(string.Format("STATUS_REFERENCE_SEARCH value = {0}.", tmclReplyMessage.Value));
                loopCount++;

            } while ((0x00 != tmclReplyMessage.Value) && (MAX_MOVES_THRESHOLD > loopCount));

            if (MAX_MOVES_THRESHOLD <= loopCount)
            {
                timedOut = true;
                System.Diagnostics.Trace.WriteLine("'homeAxisToLimitSwitch()' timed out for 'ReachedAxisPosition()' step!");
                return false;
            }

            // Restores the normal limits for later absolute moves: speed 1000 and acceleration 500
            // for either axis.
            if (X_MOTOR == motorId)
            {
                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, X_MOTOR, X_INIT_Positioning_Speed, ref tmclReplyMessage);

                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, X_MOTOR, X_INIT_Max_Acceleration, ref tmclReplyMessage);
            }
            else if (Y_MOTOR == motorId)
            {
                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, Y_MOTOR, Y_INIT_Positioning_Speed, ref tmclReplyMessage);

                SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, Y_MOTOR, Y_INIT_Max_Acceleration, ref tmclReplyMessage);
            }

            // Reads, zeroes and rereads the actual position; the write is what later moves rely
            // on, and the reads only feed the trace. From here on, offsets such as -446000 are
            // measured from this point.
            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.APActualPosition, motorId, 0x0001, ref tmclReplyMessage);

            System.Diagnostics.Trace.WriteLine(string.Format("motor {0} pos = {1} (setting zero...)", motorId,   tmclReplyMessage.Value.ToString()));

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APActualPosition, motorId, 0x0000, ref tmclReplyMessage);

            System.Diagnostics.Trace.WriteLine(string.Format("result = {0}", tmclReplyMessage.Status));

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.APActualPosition, motorId, 0x0001, ref tmclReplyMessage);
            System.Diagnostics.Trace.WriteLine(string.Format("motor {0} pos = {1}", motorId, tmclReplyMessage.Value.ToString()));

            System.Diagnostics.Trace.WriteLine("Completed reference search.");

            return true;
        }

        /// <summary>
        /// Queries the right limit switch status and decides from raw reply byte 7 rather than from
        /// Value: 1 means at the switch, anything else means not. The reply is traced byte by byte
        /// in hex.
        /// </summary>
        public bool atLimitSwitch(byte motorId)
        {
            TmclReplyMessage tmclReplyMessage = null;
            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.APRightLimitSwitchStatus, motorId, 0x0000, ref tmclReplyMessage);
            System.Diagnostics.Trace.WriteLine(string.Format("Result of 'APRightLimitSwitchStatus' for MOTOR: #{0}, {1}.", motorId, tmclReplyMessage.ToString()));
            byte[] rawMessageBytes = tmclReplyMessage.GetRawMessageBytes();
            foreach (byte val in rawMessageBytes)
            {
                System.Diagnostics.Trace.Write(string.Format("{0:X2} .", val));
            }
            System.Diagnostics.Trace.WriteLine("");
            bool atSwitch = false;
            if (1 == rawMessageBytes[7])
            {
                System.Diagnostics.Trace.WriteLine("atLimitSwitch() = TRUE TRUE TRUE!!!!!!!!!");
                atSwitch = true;
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("atLimitSwitch() = FALSE!");
            }
            return atSwitch;
        }

        public void StopYAxisReferenceSearch()
        {
            TmclReplyMessage tmclReplyMessage = null;
            
            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.STOP_REFERENCE_SEARCH, Y_MOTOR, 0x0000, ref tmclReplyMessage);
        }

        /// <summary>
        /// Same check as xAxisReferenceSearchMoving, but it goes through SendCmd, so with lid
        /// sensing on it first queries the lid and throws if the lid reads open.
        /// </summary>
        public bool yAxisReferenceSearchMoving()
        {
            TmclReplyMessage tmclReplyMessage = null;

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.STATUS_REFERENCE_SEARCH, Y_MOTOR, 0x0000, ref tmclReplyMessage);

            if (0x00 != tmclReplyMessage.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Configures Z (speed 250, acceleration 2000, search mode 65, search speed 500) and starts
        /// its reference search without waiting; InitializationThreadFunction watches for Z to
        /// stop.
        /// </summary>
        public bool InitializeZAxisToReferencePoint()
        {
            System.Diagnostics.Trace.WriteLine("InitializeZAxisToReferencePoint() ................");
            bool retVal = true;

            TmclReplyMessage tmclReplyMessage = null;

            this.nonInvertedSwitchPolarities();

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRightLimitSwitchDisable, Z_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APLeftLimitSwitchDisable, Z_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APSoftStopFlag, Z_MOTOR, 0x00, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxCurrent, Z_MOTOR, Z_INIT_Max_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APStandbyCurrent, Z_MOTOR, Z_INIT_Standby_Current, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMicrostepResolution, Z_MOTOR, Z_INIT_Microstep_Resolution, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRampDivisor, Z_MOTOR, Z_INIT_Ramp_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APPulseDivisor, Z_MOTOR, Z_INIT_Pulse_Divisor, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, Z_MOTOR, Z_INIT_Positioning_Speed, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, Z_MOTOR, Z_INIT_Max_Acceleration, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSearchMode, Z_MOTOR, Ref_Search_Right_Stop_Switch_Only, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APRefSearchSpeed, Z_MOTOR, Z_INIT_Ref_Search_Speed, ref tmclReplyMessage);

            SendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.START_REFERENCE_SEARCH, Z_MOTOR, 0x0000, ref tmclReplyMessage);

            return retVal;
        }

        public void StopZAxisReferenceSearch()
        {
            TmclReplyMessage tmclReplyMessage = null;

            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.STOP_REFERENCE_SEARCH, Z_MOTOR, 0x0000, ref tmclReplyMessage);
        }

        public bool zAxisReferenceSearchMoving()
        {
            TmclReplyMessage tmclReplyMessage = null;

            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.RFS, TMCL.STATUS_REFERENCE_SEARCH, Z_MOTOR, 0x0000, ref tmclReplyMessage);

            if (0x00 != tmclReplyMessage.Value)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes 1 to the direct output when turnOn is true and 0 when it is false; it uses the
        /// unguarded path, so it works with the lid open.
        /// </summary>
        public void turnOnFan(bool turnOn)
        {
            //Set I/O port #3 on or off to turn the default cooling fan on or off.
            byte DIRECT_OUTPUT = 1;
            byte IO_PORT_THREE = 2;
            int value = turnOn ? 1 : 0;
            TmclReplyMessage replyMessage = null;
            NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SIO, DIRECT_OUTPUT, IO_PORT_THREE, value, ref replyMessage);
        }

        /// <summary>
        /// These four limit setters use the unguarded path, so they change limits even while the
        /// lid reads open; each returns whether a valid reply came back.
        /// </summary>
        public bool SetYAxisMaximumSpeed(int speed)
        {
            TmclReplyMessage tmclReplyMessage = null;
            return NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, Y_MOTOR, speed, ref tmclReplyMessage);
        }

        public bool SetYAxisMaximumAcceleration(int acceleration)
        {
            TmclReplyMessage tmclReplyMessage = null;
            return NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, Y_MOTOR, acceleration, ref tmclReplyMessage);
        }

        public bool SetXAxisMaximumSpeed(int speed)
        {
            TmclReplyMessage tmclReplyMessage = null;
            return NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxPositioningSpeed, X_MOTOR, speed, ref tmclReplyMessage);
        }

        public bool SetXAxisMaximumAcceleration(int acceleration)
        {
            TmclReplyMessage tmclReplyMessage = null;
            return NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.SAP, TMCL.APMaxAcceleration, X_MOTOR, acceleration, ref tmclReplyMessage);
        }

        /// <summary>
        /// Reads the raw Y count and converts it at 6400 microsteps per mm, so -446000 becomes
        /// -69.6875. On failure the ref argument keeps its prior value and false is returned.
        /// </summary>
        public bool GetAbsoluteYPositionMillimeters(ref float yAbsolutePositionMillimeters)
        {
            bool retVal = false;
            int yAbsolutePositionMicroSteps = 0x00000000;

            if(true == this.GetAbsoluteYPositionMicroSteps(ref yAbsolutePositionMicroSteps))
            {
                float yAbsolutePositionMicrometers = StageController.ConvertMicroStepsToMicrometers(yAbsolutePositionMicroSteps);
                yAbsolutePositionMillimeters = yAbsolutePositionMicrometers / 1000.0f;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Inverse of MoveXRelativeToViewableArea: negates the plate-relative X distance, then
        /// subtracts the calibration and edge offsets. With offset 0, a plate-relative -20 mm gives
        /// 20 - 9.88 = 10.12 mm. x_pos is computed even when the read fails, from a distance of 0.
        /// </summary>
        public bool GetXRelativeToViewableArea(out float x_pos)
        {
            float x_dist_mm;
            bool retVal = GetXPositionRelativeToMicroplateMillimeters(out x_dist_mm);
            x_pos = (-1.0f * x_dist_mm) - this.CalibrationOffsetX - StageController.m_VIEWABLE_AREA_EDGE_OFFSET_X;

            return retVal;
        }

        /// <summary>
        /// Y counterpart without the sign flip: y_pos = plate-relative Y - CalibrationOffsetY -
        /// 6.74, so 20 mm with offset 0 gives 13.26 mm.
        /// </summary>
        public bool GetYRelativeToViewableArea(out float y_pos)
        {
            float y_dist_mm;
            bool retVal = GetYPositionRelativeToMicroplateMillimeters(out y_dist_mm);
            y_pos = y_dist_mm - this.CalibrationOffsetY - StageController.m_VIEWABLE_AREA_EDGE_OFFSET_Y;

            return retVal;
        }

        /// <summary>
        /// Converts plate-relative microsteps to mm, so 6400 becomes 1 mm; when the read fails, pos
        /// is 0 and false is returned.
        /// </summary>
        public bool GetXPositionRelativeToMicroplateMillimeters(out float pos)
        {
            int xPositionRelativeToMicroplateMicrosteps = 0;
            bool retVal = this.GetXPositionRelativeToMicroplateMicrosteps(out xPositionRelativeToMicroplateMicrosteps);
            pos = StageController.ConvertMicroStepsToMicrometers(xPositionRelativeToMicroplateMicrosteps) / 1000;

            return retVal;
        }

        /// <summary>
        /// Subtracts X_MICROPLATE_HOME_MICROSTEPS from the absolute count: an absolute 17000 gives
        /// 0 relative, and 23400 gives 6400, which is 1 mm.
        /// </summary>
        public bool GetXPositionRelativeToMicroplateMicrosteps(out int pos)
        {
            int xAbsolutePositionMicroSteps = 0x00000000;

            if(true == this.GetAbsoluteXPositionMicroSteps(ref xAbsolutePositionMicroSteps))
            {
                pos = xAbsolutePositionMicroSteps - X_MICROPLATE_HOME_MICROSTEPS;

                return true;
            }
            pos = 0;
            return false;
        }

        public bool GetYPositionRelativeToMicroplateMillimeters(out float pos)
        {
            int yPositionRelativeToMicroplateMicrosteps = 0;
            bool retVal = this.GetYPositionRelativeToMicroplateMicrosteps(out yPositionRelativeToMicroplateMicrosteps);
            pos = StageController.ConvertMicroStepsToMicrometers(yPositionRelativeToMicroplateMicrosteps) / 1000;

            return retVal;
        }

        /// <summary>
        /// An absolute count of -446000 gives 0 relative, and -439600 gives 6400, which is 1 mm.
        /// </summary>
        public bool GetYPositionRelativeToMicroplateMicrosteps(out int pos)
        {
            int yAbsolutePositionMicroSteps = 0x00000000;

            if (true == this.GetAbsoluteYPositionMicroSteps(ref yAbsolutePositionMicroSteps))
            {
                //We avoid division here as it can result in decimal numbers instead
                pos = yAbsolutePositionMicroSteps - Y_MICROPLATE_HOME_MICROSTEPS;
                return true;
            }
            pos = 0;
            return false;
        }

        /// <summary>
        /// An X count of 17000 gives 2.65625 mm, the same value as xHomePositionMillimeters.
        /// </summary>
        public bool GetAbsoluteXPositionMillimeters(ref float xAbsolutePositionMillimeters)
        {
            bool retVal = false;
            int xAbsolutePositionMicroSteps = 0x00000000;

            if (true == this.GetAbsoluteXPositionMicroSteps(ref xAbsolutePositionMicroSteps))
            {
                float xAbsolutePositionMicrometers = StageController.ConvertMicroStepsToMicrometers(xAbsolutePositionMicroSteps);
                xAbsolutePositionMillimeters = xAbsolutePositionMicrometers / 1000.0f;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Uses the Z scale and the sign-flipped Z count, so a returned count of 18215 gives about
        /// 0.99998 mm.
        /// </summary>
        public bool GetAbsoluteZPositionMillimeters(ref float zAbsolutePositionMillimeters)
        {
            bool retVal = false;
            int zAbsolutePositionMicroSteps = 0x00000000;

            if (true == this.GetAbsoluteZPositionMicroSteps(ref zAbsolutePositionMicroSteps))
            {
                float zAbsolutePositionMicrometers = StageController.ConvertZMicroStepsToMicrometers(zAbsolutePositionMicroSteps);
                zAbsolutePositionMillimeters = zAbsolutePositionMicrometers / 1000.0f;
                retVal = true;
            }

            return retVal;
        }

        /// <summary>
        /// Reads the actual-position parameter with 0 in the value field. The output is written
        /// only when the send succeeds, which requires a parsed reply with a matching command and a
        /// good checksum.
        /// </summary>
        public bool GetAbsoluteYPositionMicroSteps(ref int yAbsolutePositionMicroSteps)
        {
            bool retVal = false;
            TmclReplyMessage tmclReplyMessage = null;
            const int ABSOLUTE_POSITION = 0x00000000;

            if (true == NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.APActualPosition, Y_MOTOR, ABSOLUTE_POSITION, ref tmclReplyMessage))
            {
                retVal = true;
                yAbsolutePositionMicroSteps = tmclReplyMessage.Value;
            }

            return retVal;
        }

        public bool GetAbsoluteXPositionMicroSteps(ref int xAbsolutePositionMicroSteps)
        {
            bool retVal = false;
            TmclReplyMessage tmclReplyMessage = null;
            const int ABSOLUTE_POSITION = 0x00000000;

            if (true == NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.APActualPosition, X_MOTOR, ABSOLUTE_POSITION, ref tmclReplyMessage))
            {
                retVal = true;
                xAbsolutePositionMicroSteps = tmclReplyMessage.Value;
            }

            return retVal;
        }

        /// <summary>
        /// The flip on read pairs with the negation in MoveZStageToAbsolutePositionMicroSteps, so
        /// values returned and values commanded share one sign convention.
        /// </summary>
        public bool GetAbsoluteZPositionMicroSteps(ref int zAbsolutePositionMicroSteps)
        {
            bool retVal = false;
            TmclReplyMessage tmclReplyMessage = null;
            const int ABSOLUTE_POSITION = 0x00000000;

            if (true == NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.GAP, TMCL.APActualPosition, Z_MOTOR, ABSOLUTE_POSITION, ref tmclReplyMessage))
            {
                retVal = true;
                zAbsolutePositionMicroSteps = tmclReplyMessage.Value;
                // Opposite direction; flip the sign!
                zAbsolutePositionMicroSteps = zAbsolutePositionMicroSteps * -1;
            }

            return retVal;
        }

        /// <summary>
        /// Compares the live count with the last absolute target; if the read fails, the local
        /// stays 0 and is compared as it is.
        /// </summary>
        public bool xReachedCommandedPosition()
        {
            int xAbsolutePositionMicroSteps = 0;

            this.GetAbsoluteXPositionMicroSteps(ref xAbsolutePositionMicroSteps);
            return m_xMostRecentCommandedPositionMicroSteps == xAbsolutePositionMicroSteps;
        }

        public bool yReachedCommandedPosition()
        {
            int yAbsolutePositionMicroSteps = 0;

            this.GetAbsoluteYPositionMicroSteps(ref yAbsolutePositionMicroSteps);
            return m_yMostRecentCommandedPositionMicroSteps == yAbsolutePositionMicroSteps;
        }

        /// <summary>
        /// Both sides are in the flipped Z convention, so a target of 1000 counts as reached when
        /// the board reports -1000.
        /// </summary>
        public bool zReachedCommandedPosition()
        {
            int zAbsolutePositionMicroSteps = 0;

            this.GetAbsoluteZPositionMicroSteps(ref zAbsolutePositionMicroSteps);
            return m_zMostRecentCommandedPositionMicroSteps == zAbsolutePositionMicroSteps;
        }

        /// <summary>
        /// Moving means not reached, and ReachedAxisPosition judges that by velocity, not by the
        /// commanded target.
        /// </summary>
        public bool IsXStageMoving()
        {
            return !ReachedAxisPosition(X_MOTOR);
        }

        public bool IsYStageMoving()
        {
            return !ReachedAxisPosition(Y_MOTOR);
        }

        public bool IsZStageMoving()
        {
            return !ReachedAxisPosition(Z_MOTOR);
        }

        /// <summary>
        /// Sends a motor stop through the unguarded path, so stopping works while the lid reads
        /// open; abortStageMovement uses these once READY.
        /// </summary>
        public bool StopXMotor()
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MST;
            byte type = 0x00;
            byte motor = X_MOTOR;
            int value = 0x00000000;

            TmclReplyMessage tmclReplyMessage = null;

            return NonDeckCheckSendCmd(address, command, type, motor, value, ref tmclReplyMessage);
        }

        public bool StopYMotor()
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MST;
            byte type = 0x00;
            byte motor = Y_MOTOR;
            int value = 0x00000000;

            TmclReplyMessage tmclReplyMessage = null;

            return NonDeckCheckSendCmd(address, command, type, motor, value, ref tmclReplyMessage);
        }

        public bool StopZMotor()
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MST;
            byte type = 0x00;
            byte motor = Z_MOTOR;
            int value = 0x00000000;

            TmclReplyMessage tmclReplyMessage = null;

            return NonDeckCheckSendCmd(address, command, type, motor, value, ref tmclReplyMessage);
        }

        /// <summary>
        /// Writes fixed millimeter limits, -2 as the minimum and -63 as the maximum, so the maximum
        /// is the more negative number.
        /// </summary>
        public static void GetXAbsoluteRangeMicrometers(out float xMinimumMillimeters, out float xMaximumMillimeters)
        {
            /* This needs intimate knowledge of the stage, hard code the values for now at least */
            xMinimumMillimeters = -2.0F;
            xMaximumMillimeters = -63.0F;
        }

        /// <summary>
        /// The Y limits are 69 and -39 mm, again with the maximum below the minimum.
        /// </summary>
        public static void GetYAbsoluteRangeMicrometers(out float yMinimumMillimeters, out float yMaximumMillimeters)
        {
            /* Values taken from stage specs, should be within 0.5mm - 1.0mm backlash error */
            yMinimumMillimeters = 69.0F;
            yMaximumMillimeters = -39.0F;
        }

        /// <summary>
        /// Computes (1000 × microSteps) / 6400 in float: 6400 gives 1000 µm and 17000 gives 2656.25
        /// µm.
        /// </summary>
        public static float ConvertMicroStepsToMicrometers(int microSteps)
        {
            return (1000.0f * microSteps) / MICROSTEPS_PER_MM;
        }

        /// <summary>
        /// Computes 6400 × µm / 1000 and truncates toward zero with the int cast: 1000 µm gives
        /// 6400, 0.1 µm gives 0.64 and so 0, and negative values also truncate toward zero.
        /// </summary>
        public static int ConvertMicrometersToMicroSteps(float microMeters)
        {
            return (int)(MICROSTEPS_PER_MM * microMeters / 1000);
        }

        /// <summary>
        /// Z reverse conversion using the float form of Z_MICROSTEPS_PER_MM: 18215 microsteps gives
        /// about 999.98 µm.
        /// </summary>
        public static float ConvertZMicroStepsToMicrometers(int microSteps)
        {
            return (1000.0f * microSteps) / (float)Z_MICROSTEPS_PER_MM;
        }

        /// <summary>
        /// Widens to decimal and delegates, so float and decimal inputs round the same way.
        /// </summary>
        public static int ConvertZMicrometersToMicroSteps(float microMeters)
        {
            return ConvertZMicrometersToMicroSteps((decimal)microMeters);
        }

        /// <summary>
        /// Divides µm by 1000, multiplies by 18215.38… and rounds to the nearest whole microstep
        /// (Math.Round's default, ties to even): 11000 µm gives 200369.23, so 200369.
        /// </summary>
        public static int ConvertZMicrometersToMicroSteps(decimal microMeters)
        {
            decimal milliMeters = microMeters / 1000.0M;
            return (int)Math.Round(Z_MICROSTEPS_PER_MM * milliMeters, 0);
        }

        /// <summary>
        /// Converts mm to µm to microsteps and makes an absolute move; 1.5 mm becomes 9600
        /// microsteps.
        /// </summary>
        public bool MoveXStageToAbsolutePositionMillimeters(float milliMeters)
        {
            int microSteps = StageController.ConvertMicrometersToMicroSteps(milliMeters * 1000);
            return this.MoveXStageToAbsolutePositionMicroSteps(microSteps);
        }

        public bool MoveYStageToAbsolutePositionMillimeters(float milliMeters)
        {
            int microSteps = StageController.ConvertMicrometersToMicroSteps(milliMeters * 1000);
            return this.MoveYStageToAbsolutePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Z uses its own scale and rounding: 1 mm becomes 18215 in the caller's convention and is
        /// sent to the board as -18215.
        /// </summary>
        public bool MoveZStageToAbsolutePositionMillimeters(float milliMeters)
        {
            int microSteps = StageController.ConvertZMicrometersToMicroSteps(milliMeters * 1000);
            return this.MoveZStageToAbsolutePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Maps a viewable-area X coordinate to a plate-relative one with x_dist = -(9.88 +
        /// CalibrationOffsetX + xPos_mm). With offset 0 and xPos_mm 10.12, x_dist is about -20 mm,
        /// which is about -128000 microsteps and an absolute target near -111000 after adding
        /// 17000.
        /// </summary>
        public bool MoveXRelativeToViewableArea(float xPos_mm)
        {
            float x_dist_mm = -1.0f * (m_VIEWABLE_AREA_EDGE_OFFSET_X + this.CalibrationOffsetX + xPos_mm);

            System.Diagnostics.Trace.WriteLine($"sc.moveXRelativeToViewableArea(): m_VIEWABLE_AREA_EDGE_OFFSET = {m_VIEWABLE_AREA_EDGE_OFFSET_X}, Calibration OffsetX = {CalibrationOffsetX}, xPos_mm = {xPos_mm} mm x = {x_dist_mm}");
            return this.MoveXStageRelativeToMicroplateHomeMillimeters(x_dist_mm);
        }

        /// <summary>
        /// Y keeps the sign: y_dist = 6.74 + CalibrationOffsetY + yPos_mm. With offset 0 and
        /// yPos_mm 3.26, y_dist is about 10 mm, or 64000 microsteps, giving an absolute target near
        /// -382000 (64000 - 446000).
        /// </summary>
        public bool MoveYRelativeToViewableArea(float yPos_mm)
        {
            float y_dist_mm = StageController.m_VIEWABLE_AREA_EDGE_OFFSET_Y + this.CalibrationOffsetY + yPos_mm;

            System.Diagnostics.Trace.WriteLine($"sc.moveYRelativeToViewableArea(): m_VIEWABLE_AREA_EDGE_OFFSET = {m_VIEWABLE_AREA_EDGE_OFFSET_Y}, Calibration OffsetY = {CalibrationOffsetY}, yPos_mm = {yPos_mm} mm y = {y_dist_mm}");

            return this.MoveYStageRelativeToMicroplateHomeMillimeters(y_dist_mm);
        }

        /// <summary>
        /// Converts mm to microsteps and adds the home offset, so 0 mm lands exactly on 17000.
        /// </summary>
        public bool MoveXStageRelativeToMicroplateHomeMillimeters(float milliMeters)
        {
            int microSteps = StageController.ConvertMicrometersToMicroSteps(milliMeters * 1000);
            microSteps += X_MICROPLATE_HOME_MICROSTEPS;

            System.Diagnostics.Trace.WriteLine(string.Format("StageController.MoveXStageRelativeToMicroplateHomeMillimeters(): {0} mm = {1} microsteps", milliMeters, microSteps));

            return this.MoveXStageToAbsolutePositionMicroSteps(microSteps);
        }

        public bool MoveYStageRelativeToMicroplateHomeMillimeters(float milliMeters)
        {
            int microSteps = StageController.ConvertMicrometersToMicroSteps(milliMeters * 1000);
            microSteps += Y_MICROPLATE_HOME_MICROSTEPS;

            System.Diagnostics.Trace.WriteLine(string.Format("StageController.MoveYStageRelativeToMicroplateHomeMillimeters(): {0} mm = {1} microsteps", milliMeters, microSteps));

            return this.MoveYStageToAbsolutePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Stores the target before sending, then issues an absolute MVP through SendCmd; with lid
        /// sensing on, an open lid makes this stop all motors and throw.
        /// </summary>
        public bool MoveXStageToAbsolutePositionMicroSteps(int microSteps)
        {
            this.m_xMostRecentCommandedPositionMicroSteps = microSteps;

            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.ABS;
            byte motor = X_MOTOR;
            TmclReplyMessage tmclReplyMessage = null;

            return SendCmd(address, command, type, motor, microSteps, ref tmclReplyMessage);
        }

        public bool MoveYStageToAbsolutePositionMicroSteps(int microSteps)
        {
            this.m_yMostRecentCommandedPositionMicroSteps = microSteps;

            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.ABS;
            byte motor = Y_MOTOR;
            TmclReplyMessage tmclReplyMessage = null;

            return SendCmd(address, command, type, motor, microSteps, ref tmclReplyMessage);
        }

        /// <summary>
        /// The target is kept in the caller's sign and its negation is what the board receives,
        /// matching the flip that GetAbsoluteZPositionMicroSteps applies on read. It uses the
        /// unguarded path, so there is no lid check.
        /// </summary>
        public bool MoveZStageToAbsolutePositionMicroSteps(int microSteps)
        {
            this.m_zMostRecentCommandedPositionMicroSteps = microSteps;
            microSteps *= -1;

            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.ABS;
            byte motor = Z_MOTOR;
            TmclReplyMessage tmclReplyMessage = null;

            return NonDeckCheckSendCmd(address, command, type, motor, microSteps, ref tmclReplyMessage);
        }

        /// <summary>
        /// X and Y relative moves negate the request before sending, so +6400 changes the board
        /// count by -6400; neither move updates the commanded-position field.
        /// </summary>
        public bool MoveXStageToRelativePositionMicroSteps(int microSteps)
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.REL;
            byte motor = X_MOTOR;
            TmclReplyMessage tmclReplyMessage = null;

            return SendCmd(address, command, type, motor, -1 * microSteps, ref tmclReplyMessage);
        }

        public bool MoveYStageToRelativePositionMicroSteps(int microSteps)
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.REL;
            byte motor = Y_MOTOR;
            TmclReplyMessage tmclReplyMessage = null;

            return SendCmd(address, command, type, motor, -1 * microSteps, ref tmclReplyMessage);
        }

        /// <summary>
        /// Z relative moves send the count unchanged and skip the lid check.
        /// </summary>
        public bool MoveZStageToRelativePositionMicroSteps(int microSteps)
        {
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.MVP;
            byte type = TMCL.REL;
            byte motor = Z_MOTOR;
            TmclReplyMessage tmclReplyMessage = null;

            return NonDeckCheckSendCmd(address, command, type, motor, microSteps, ref tmclReplyMessage);
        }

        /// <summary>
        /// Converts with truncation at 6400 per mm and traces both values before the move.
        /// </summary>
        public bool MoveXStageToRelativePositionMilliMeters(float milliMeters)
        {
            int microSteps = StageController.ConvertMicrometersToMicroSteps(milliMeters * 1000);
            System.Diagnostics.Trace.WriteLine(string.Format("MoveXStageToRelativePositionMilliMeters(): milliMeters = {0}, microSteps = {1}", milliMeters, microSteps));

            return this.MoveXStageToRelativePositionMicroSteps(microSteps);
        }

        public bool MoveYStageToRelativePositionMilliMeters(float milliMeters)
        {
            int microSteps = StageController.ConvertMicrometersToMicroSteps(milliMeters * 1000);
            System.Diagnostics.Trace.WriteLine(string.Format("MoveYStageToRelativePositionMilliMeters(): milliMeters = {0}, microSteps = {1}", milliMeters, microSteps));

            return this.MoveYStageToRelativePositionMicroSteps(microSteps);
        }

        public bool MoveZStageToRelativePositionMilliMeters(float milliMeters)
        {
            int microSteps = StageController.ConvertZMicrometersToMicroSteps(milliMeters * 1000);
            return this.MoveZStageToRelativePositionMicroSteps(microSteps);
        }

        /// <summary>
        /// Returns true only if the actual-velocity query succeeds and reports 0; a failed query
        /// returns false, and motor IDs other than 0, 1 or 2 throw ArgumentException.
        /// </summary>
        private bool ReachedAxisPosition(byte motor)
        {
            bool retVal = false;

            if (motor != X_MOTOR && motor != Y_MOTOR && motor != Z_MOTOR)
            {
                throw new System.ArgumentException(string.Format("Unrecognized motor ID: {0}, must be {1} or {2}.", motor, X_MOTOR, Y_MOTOR), "motor");
            }

            byte command = TMCL.Commands.GAP;
            byte type = TMCL.APActualVelocity;
            byte address = DEFAULT_ADDRESS;
            int value = 0x00000000;
            
            TmclReplyMessage tmclReplyMessage = null;

            if(true == NonDeckCheckSendCmd(address, command, type, motor, value, ref tmclReplyMessage))
            {
                if(0x0000 == tmclReplyMessage.Value)
                {
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Reads input type 5, bank 0 directly; it returns false when the port is missing or
        /// closed, when the query fails, or when the value is anything other than 1.
        /// </summary>
        public bool isDeckLidOpen()
        {
            if (null == m_trinamicComPort)
            {
                return false;
            }
            if (!m_trinamicComPort.IsOpen)
            {
                return false;
            }

            bool retVal = false;
            byte address = DEFAULT_ADDRESS;
            byte command = TMCL.Commands.GIO;
            TmclReplyMessage tmclReplyMessage = null;
            byte type = 5;
            byte motor = 0;
            int value = 0x00000000;

            if(NonDeckCheckSendCmd(address, command, type, motor, value, ref tmclReplyMessage))
            {
                if (1 == tmclReplyMessage.Value)
                {
                    System.Diagnostics.Trace.WriteLine("The deck is open!");
                    retVal = true;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Guarded send used for motion and homing. With lid sensing on, it first queries the same
        /// input as isDeckLidOpen. If that reads 1, it sends stops to all three motors and throws
        /// SystemException; if the query itself fails, it returns false without sending the
        /// requested command.
        /// </summary>
        private bool SendCmd(byte address, byte command, byte type, byte motor, int value, ref TmclReplyMessage tmclReplyMessage)
        {
            if (null == m_trinamicComPort)
            {
                return false;
            }
            if (!m_trinamicComPort.IsOpen)
            {
                return false;
            }

            if (m_enableDeckLidPositionSensing)
            {
                TmclReplyMessage deckReplyMessage = null;
                byte deckType = 5;
                byte deckMotor = 0;

                if (NonDeckCheckSendCmd(address, TMCL.Commands.GIO, deckType, deckMotor, value, ref deckReplyMessage))
                {
                    if (1 == deckReplyMessage.Value)
                    {
                        NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.MST, 0, X_MOTOR, 0, ref tmclReplyMessage);
                        NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.MST, 0, Y_MOTOR, 0, ref tmclReplyMessage);
                        NonDeckCheckSendCmd(DEFAULT_ADDRESS, TMCL.Commands.MST, 0, Z_MOTOR, 0, ref tmclReplyMessage);

                        System.Diagnostics.Trace.WriteLine("The deck is open!  Command to the Trinamic board are not permitted.");
                        throw new System.SystemException("The deck of the Lumascope is open, stage operations not permitted.");
                    }
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("Deck check in 'SendCmd()' FAILED!");
                    return false;
                }
            }

            return NonDeckCheckSendCmd(address, command, type, motor, value, ref tmclReplyMessage);
        }

        /// <summary>
        /// Builds the command frame and exchanges it with no lid check; all traffic ends here. The
        /// 32-bit value is stored most-significant byte first, so -10000 becomes FF FF D8 F0, and
        /// the checksum byte is the sum of every earlier byte, wrapping modulo 256.
        /// </summary>
        private bool NonDeckCheckSendCmd(byte address, byte command, byte type, byte motor, int value, ref TmclReplyMessage tmclReplyMessage)
        {
            if (null == m_trinamicComPort)
            {
                return false;
            }
            if (!m_trinamicComPort.IsOpen)
            {
                return false;
            }

            string commandStr = TMCL.Commands.GetCommandDescription(command);
            byte[] cmd = new byte[TMCL.BYTES_PER_SEND_MESSAGE];
            cmd[TMCL.CMD_MODULE_ADDR_IDX] = address;
            cmd[TMCL.CMD_COMMAND_NUMBER_IDX] = command;
            cmd[TMCL.CMD_TYPE_NUMBER_IDX] = type;
            cmd[TMCL.CMD_MOTOR_OR_BANK_NUMBER_IDX] = motor;
            cmd[TMCL.CMD_VALUE_IDX] = (byte)(value >> 24);
            cmd[TMCL.CMD_VALUE_IDX + 1] = (byte)(value >> 16);
            cmd[TMCL.CMD_VALUE_IDX + 2] = (byte)(value >> 8);
            cmd[TMCL.CMD_VALUE_IDX + 3] = (byte)((value >> 0) & 0xff);
            cmd[TMCL.CMD_CHECKSUM_IDX] = 0;
            // byte += byte wraps silently in the default unchecked context, so 0xFF + 0x02 leaves
            // 0x01.
            for (int i = 0; i < TMCL.CMD_CHECKSUM_IDX; i++)
                cmd[TMCL.CMD_CHECKSUM_IDX] += cmd[i];
            string traceStr = "";
            for (int i = 0; i < TMCL.BYTES_PER_SEND_MESSAGE; i++)
            {
                traceStr += string.Format("[{0:X02}] ", cmd[i]);
            }

            // Only the exchange is locked, so a caller and the init thread cannot read each
            // other's replies.
            lock (m_sendCmdLockObj)
            {
                try
                {
                    string sendErrMsg = "";
                    bool retVal = true;

                    byte[] reply = m_trinamicComPort.Send(cmd, TMCL.BYTES_PER_REPLY_MESSAGE, out sendErrMsg); //Send 9-bytes, expect up to 9-bytes reply.

                    // A null reply returns false and leaves the caller's reference unchanged.
                    if (null == reply)
                    {
                        retVal = false;
                    }
                    else
                    {
                        // The reply is assigned to the caller's reference before it is checked, so
                        // on a command mismatch or a bad checksum the caller still receives it
                        // along with false.
                        tmclReplyMessage = new TmclReplyMessage(reply);
                        if (tmclReplyMessage.CommandNumber != command)
                        {
                            System.Diagnostics.Trace.WriteLine("SendCmd() ERROR: Command codes don't match.");
                            retVal = false;
                        }

                        if (tmclReplyMessage.ChecksumResult == false)
                        {
                            System.Diagnostics.Trace.WriteLine("SendCmd() ERROR: bad checksum.");
                            retVal = false;
                        }
                    }

                    return retVal;
                }
                catch (TimeoutException ex)
                {
                    // Only TimeoutException is caught and turned into false; other exceptions from
                    // the port propagate to the caller.
                    System.Diagnostics.Trace.WriteLine(string.Format("Exception in writing to Trinamic board.  Msg = {0}.", ex.Message));
                }
            }
            return false;
        }
    }
}
