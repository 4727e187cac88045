/*
 * Holds constants for the TMCL protocol as used here: byte positions in the nine-byte command and
 * reply frames, command numbers, axis and global parameter numbers and their values, plus two
 * lookups that turn a command number or reply status into text. TmclReplyMessage reads replies
 * with the RPY_ indices, joins the four value bytes most significant first, and checks that byte 8
 * equals the sum of bytes 0 to 7 modulo 256. Every member is a constant or static, so no instance
 * is needed.
 */
namespace GalbeTor {
	/// <summary>
	/// Trinamic Motion Control Language (TMCL) message layout, command numbers,
	/// parameter numbers and status descriptions for the motor / LED controller.
	/// </summary>
	class TMCL {

		/// <summary>
		/// Both frames have four header bytes, a four-byte value at indices 4 to 7 and a checksum
		/// at index 8.
		/// </summary>
		public const int BYTES_PER_SEND_MESSAGE = 9;
		public const int BYTES_PER_REPLY_MESSAGE = 9;


		// Fixed offsets into the message arrays
		public const int CMD_MODULE_ADDR_IDX = 0;
		public const int CMD_COMMAND_NUMBER_IDX = 1;
		public const int CMD_TYPE_NUMBER_IDX = 2;
		public const int CMD_MOTOR_OR_BANK_NUMBER_IDX = 3;
		public const int CMD_VALUE_IDX = 4;
		public const int CMD_CHECKSUM_IDX = 8;

		/// <summary>
		/// In a reply the reply address comes first and the module address second, the reverse of a
		/// command, and the status byte sits where a command carries its type.
		/// </summary>
		public const int RPY_REPLY_ADDR_IDX = 0;
		public const int RPY_MODULE_ADDR_IDX = 1;
		public const int RPY_STATUS_IDX = 2;
		public const int RPY_COMMAND_NUMBER_IDX = 3;
		public const int RPY_VALUE_IDX = 4;
		public const int RPY_CHECKSUM_IDX = 8;


		/// <summary>
		/// Command numbers go in byte CMD_COMMAND_NUMBER_IDX of a command and come back in byte
		/// RPY_COMMAND_NUMBER_IDX of its reply.
		/// </summary>
		public struct Commands {
			public const byte ROR =  1;
			public const byte ROL =  2;
			public const byte MST =  3;
			public const byte MVP =  4;
			public const byte SAP =  5;
			public const byte GAP =  6;
			public const byte SGP =  9;
			public const byte RFS = 13;
			public const byte SIO = 14;
			public const byte GIO = 15;
			public const byte WAIT = 27;
			
			public const byte FIRMWARE_VERSION = 0x88; // 136
			public const byte REQUEST_TARGET_POSITION_REACHED_EVENT = 0x8A; // 138

			/// <summary>
			/// Returns the constant's name for the numbers with a case below and "???" for any
			/// other, e.g. 6 gives "GAP".
			/// </summary>
			public static string GetCommandDescription(byte command) {
				string desc = "???";
				switch (command) {
					case TMCL.Commands.MST:
						desc = "MST";
						break;
					case TMCL.Commands.MVP:
						desc = "MVP";
						break;
					case TMCL.Commands.SAP:
						desc = "SAP";
						break;
					case TMCL.Commands.GAP:
						desc = "GAP";
						break;
					case TMCL.Commands.SGP:
						desc = "SGP";
						break;
					case TMCL.Commands.RFS:
						desc = "RFS";
						break;
					case TMCL.Commands.SIO:
						desc = "SIO";
						break;
					case TMCL.Commands.GIO:
						desc = "GIO";
						break;
					case TMCL.Commands.WAIT:
						desc = "WAIT";
						break;
					case TMCL.Commands.FIRMWARE_VERSION:
						desc = "FIRMWARE_VERSION";
						break;
					case TMCL.Commands.REQUEST_TARGET_POSITION_REACHED_EVENT:
						desc = "REQUEST_TARGET_POSITION_REACHED_EVENT";
						break;
					default:
						break;
				}
				return desc;
				}

			/// <summary>
			/// Maps a reply status byte to text: 100 and 101 mean success, 1 to 6 are errors, and
			/// anything else gives "???".
			/// </summary>
			public static string GetReturnCodeDescription(byte status) {
				string desc = "???";
				switch (status) {
					case 0x64:     // 100
						desc = "Successfully executed, no error.";
						break;
					case 0x65:     // 101
						desc = "Command loaded into TMCL program EEPROM.";
						break;
					case 1:
						desc = "Wrong checksum.";
						break;
					case 2:
						desc = "Invalid command.";
						break;
					case 3:
						desc = "Wrong type.";
						break;
					case 4:
						desc = "Invalid value.";
						break;
					case 5:
						desc = "Configuration EEPROM locked.";
						break;
					case 6:
						desc = "Command not available.";
						break;
					default:
						break;
				}
				return desc;
				}
			}

		/// <summary>
		/// Values for the type byte of a reference-search command.
		/// </summary>
		public const byte START_REFERENCE_SEARCH = 0;
		public const byte STOP_REFERENCE_SEARCH = 1;
		public const byte STATUS_REFERENCE_SEARCH = 2;


		// MVP (move to position) types
		public const byte ABS   = 0;    // absolute, ignore 3rd argument (motor)
		public const byte REL   = 1;    // relative, ignore 3rd argument (motor)
		public const byte COORD = 2;    // coordinated, 3rd argument (motor) is a motor group bit mask.

                                                             // R/W Access
		public const byte Motor0 = 0;
		public const byte Motor1 = 1;
		public const byte Motor2 = 2;
		public const byte Motor3 = 3;
		public const byte Motor4 = 4;
		public const byte Motor5 = 5;


		/// <summary>
		/// Axis parameter numbers, sent in the type byte of SAP and GAP; R marks read-only and R/W
		/// read-write. The numbers jump from 13 to 135.
		/// </summary>
		public const byte APNextPosition = 0;                // R/W
		public const byte APActualPosition = 1;              // R
		public const byte APNextVelocity = 2;                // R/W
		public const byte APActualVelocity = 3;              // R
		public const byte APMaxPositioningSpeed = 4;         // R/W
		public const byte APMaxAcceleration = 5;             // R/W
		public const byte APMaxCurrent = 6;                  // R/W
		public const byte APStandbyCurrent = 7;              // R/W
		public const byte APTargetPosReached = 8;            // R
		public const byte APRefSwitchStatus = 9;             // R
		public const byte APRightLimitSwitchStatus = 10;     // R
		public const byte APLeftLimitSwitchStatus = 11;      // R
		public const byte APRightLimitSwitchDisable = 12;    // R/W
		public const byte APLeftLimitSwitchDisable = 13;     // R/W
		public const byte APActualAcceleration = 135;        // R

		public const byte APRampMode = 138;                  // R/W

		public const byte APMicrostepResolution = 140;       // R/W
		public const byte APRefSwitchTolerance = 141;        // R/W
		public const byte APSnapshotPosition = 142;          // R
		public const byte APSoftStopFlag = 149;              // R/W
		public const byte APPositionLatchFlag = 151;         // R/W
		public const byte APRampDivisor = 153;               // R/W
		public const byte APPulseDivisor = 154;              // R/W
		public const byte APRefSearchMode = 193;             // R/W
		public const byte APRefSearchSpeed = 194;            // R/W
		public const byte APRefSwitchSpeed = 195;            // R/W
		public const byte APMixedDecay = 203;                // R/W
		public const byte APFreeWheeling = 204;              // R/W
		public const byte APStallguardThresholdLevel = 205;  // R/W
		public const byte APActualStallguardValue = 206;     // R
		public const byte APDriverErrorFlags = 208;          // R
		public const byte APEncoderPosition = 209;           // R/W
		public const byte APEncoderPredivAndFlags = 210;     // R/W
		public const byte APFullStepThreshold = 211;         // R/W
		public const byte APMaxEncoderDeviation = 212;       // R/W
		public const byte APGroupIndex = 213;                // R/W


		// TMCL reference search mode
			public const byte APVRefSearchOneSwitch = 1;
			public const byte APVRefSearchTwoSwitches = 2;
			
		// TMCL ramp modes
			public const byte APVRampModePosition = 0;
			public const byte APVRampModeVelocity = 2;
			
		// TMCL encoder mask flags
			public const byte APVEncoderAddOnCCW = 1;
			public const byte APVEncoderAlwaysTriggerNull = 2;
			public const byte APVEncoderClearEncoderOnNull = 4;
			public const byte APVEncoderHoldValueOnNull = 8;
			public const byte APVEncoderNullActiveHigh = 16;      // 0x10

		// GP = global parameters
		public const byte GPAutoStartMode = 77;
		public const byte GPEndPolaritySwitch = 79;
		
		public TMCL() {}
		}
	}
