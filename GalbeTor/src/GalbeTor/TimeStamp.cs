using System;
using System.Diagnostics;

namespace GalbeTor {
	/// <summary>
	/// Wraps high precision (roughly 100ns resolution) stopwatch to provide time
	/// stamps on events.
	/// </summary>
	class TimeStamp {

		/// <summary>
		/// The stopwatch starts when the class is first used, so ticks count from then, not from
		/// process start.
		/// </summary>
		static Stopwatch sw;
		static long sw_freq;   // stop watch timer's frequency

		// The .NET Stopwatch class has a 'Elapsed.Ticks' property, which the Microsoft
		// documentation says has a resolution of 100 ns., i.e. 1/(10MHz).  So, each tick
		// amounts to 100ns, which may not be true on all systems.

		static readonly double NANOSECS_PER_TICK = 100;

		// Conversions
		// 10,000,000 ticks per second (10MHz reference)
		static readonly double TIMESPAN_SECS_PER_TICK = 0.0000001;

		static TimeStamp() {                        
			sw = new Stopwatch();
			sw.Start();
			sw_freq = Stopwatch.Frequency;
			}

		/// <summary>
		/// These are TimeSpan ticks, 100 ns each whatever Stopwatch.Frequency is; the frequency
		/// only limits how finely they advance.
		/// </summary>
		public static long GetTimeStampTicks() { 
			return(sw.Elapsed.Ticks);
			}


		/// <summary>
		/// Nineteen digits fit any long, so the field never widens: 12345 ticks gives
		/// "0000000000000012345".
		/// </summary>
		public static string GetTimeStampStr() {
			// Return the time stamp as a string, right 19 characters wide, padded at left.
			return(sw.Elapsed.Ticks.ToString("0000000000000000000"));
			}
		

		public static double NanoSecsPerTick {
			get { return NANOSECS_PER_TICK; }
			}
		
		public static long Frequency {
			get { return(sw_freq); }
			}


		/// <summary>
		/// 12345 ticks gives 1,234,500 ns here and 0.0012345 s from GetSecs.
		/// </summary>
		public static double GetNanosecs() {
			return ((Convert.ToDouble(sw.Elapsed.Ticks)) * NANOSECS_PER_TICK);
			}

		public static double GetSecs() {
			return ((Convert.ToDouble(sw.Elapsed.Ticks)) * TIMESPAN_SECS_PER_TICK);
			}

		}	// end of class TimeStamp
	}
