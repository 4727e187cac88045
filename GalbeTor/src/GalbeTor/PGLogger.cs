/*
 * Writes comma-separated text log lines, each prefixed by a stopwatch tick count and optionally
 * the local date and time, to two files that take turns when one grows past a size limit.
 * StartLogger derives both file names from the given path, picks the file to continue, writes a
 * header line and then enables writing; until it succeeds every write reports ERROR. Each write
 * opens the current file in append mode, writes one encoded line, lets SwitchFile check the size,
 * and closes the file again. Byte arrays are first turned into text field by field using the
 * layout in fieldList. All calls update and return one shared PGLoggerStatus object.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalbeTor {
	/// <summary>
	/// A simple class that provides a method to append lines to the end of a file.
	/// </summary>
	public class PGLogger :IDisposable {
		#region --- DATA FIELDS ------------------------------------
		/// <summary>
		/// Stream for the current write; it is closed at the end of each write and of StartLogger,
		/// so between calls it refers to a closed stream.
		/// </summary>
		FileStream m_fs;
		bool m_disposed;
		double m_nanoSecsPerTick;
		string m_logPath = "";
		/// <summary>
		/// Full paths of the two alternating files, e.g. C:\logs\run.txt gives C:\logs\run1.txt and
		/// C:\logs\run2.txt.
		/// </summary>
		string m_logPath1 = "";
		string m_logPath2 = "";
		/// <summary>
		/// Compared in SwitchFile against the open stream's name without extension to tell which
		/// file is in use.
		/// </summary>
		string m_file1BaseName = "";
		string m_file2BaseName = "";
		/// <summary>
		/// Path every write appends to; set by StartLogger and changed only by SwitchFile.
		/// </summary>
		string m_fileInUse = "";
		/// <summary>
		/// Set only after StartLogger has written its header; while false, PvtWriteLine refuses to
		/// write.
		/// </summary>
		bool m_loggingEnabled;
		int m_fileSizeCheckCounter;

		const string DELIMITER_STR = ",";
		/// <summary>
		/// The file length is read only on every 100th write, so a file can grow past
		/// MAX_LOG_FILE_SIZE by the lines written since the last check.
		/// </summary>
		const int FILE_SIZE_CHECK_COUNT = 100;
		const int MAX_LOG_FILE_SIZE = 10000000;
		const string TRUNCATE_MSG = "(Line length over limit. Truncated.)";
		/// <summary>
		/// Limit in UTF-8 bytes for one encoded line, newline included; longer lines are cut by
		/// ByteArrayMaker.
		/// </summary>
		const int MAX_WRITE_LENGTH = 500;
		const int TRUNCATE_WRITE_LENGTH = 500;

		/// <summary>
		/// The labelled write overloads set this for one call and reset it to empty afterwards,
		/// whatever the result.
		/// </summary>
		string m_byteArrayLabel = string.Empty;
		/// <summary>
		/// The header keeps its own maker, so the header written after a file switch reuses the
		/// cached bytes, time stamp included, built in StartLogger.
		/// </summary>
		ByteArrayMaker m_headerByteArrayMaker = new ByteArrayMaker();
		ByteArrayMaker m_contentByteArrayMaker = new ByteArrayMaker();

		/// <summary>
		/// Byte arrays are read in list order from offset 0, each field taking byteLength bytes;
		/// the lengths must add up to the array length or the write returns ERROR.
		/// </summary>
		public List<PGLoggerByteField> fieldList = new List<PGLoggerByteField>();
		bool m_DisableLogging;

		#endregion data members

		#region --- PROPERTIES ------------------------------------

		/// <summary>
		/// When true, every public write returns OK at once without touching the file.
		/// </summary>
		public bool disableLogging {
			get { return m_DisableLogging; }
			set { m_DisableLogging = value; }
		}

		public string logpath {
			get { return m_logPath; }
		}

		public string fileInUse {
			get { return m_fileInUse; }
		}

		/// <summary>
		/// One object is returned by reference from every call, so a caller that keeps it sees it
		/// change on the next call.
		/// </summary>
		PGLoggerStatus m_status = new PGLoggerStatus();
		public PGLoggerStatus status { get { return m_status; } }
		#endregion properties

		#region --- METHODS ------------------------------------

		public PGLogger() {
			}

		/// <summary>
		/// Example: label "RX", fields CHAR(2) and HEX(2), bytes 4F 4B 0A FF give the text
		/// "RX,OK,0A-FF", which then goes to the string overload.
		/// </summary>
		PGLoggerStatus PvtWriteLine(byte[] byteArray, bool includeDateTime)
		{
			// The length check comes first so the field loops below never index past the array.
			if (!ByteArrayLengthIsCorrect(byteArray.Length))
			{
				m_status.val = PGLoggerStatusVal.ERROR;
				return m_status;
			}
			PGLoggerByteField pglb;
			int offset = 0;
			// Without a label the line starts with the delimiter, e.g. ",OK,0A-FF".
			string logLine = m_byteArrayLabel;
			for (int i = 0; i < fieldList.Count; i++)
			{
				pglb = fieldList[i];
				logLine += DELIMITER_STR;
				PGLoggerDataType dt = pglb.dataType;
				switch(dt)
				{
					case PGLoggerDataType.CHAR:
						// Each byte becomes the char with the same code, so bytes above 0x7F later
						// take two UTF-8 bytes.
						for (int j = offset; j < (offset + pglb.byteLength); j++)
						{
							logLine += Convert.ToChar(byteArray[j]);
						}
						break;
					case PGLoggerDataType.HEX:
						logLine += BitConverter.ToString(byteArray, offset, pglb.byteLength);
						break;
					case PGLoggerDataType.INT32BE:
						// Copying the bytes in reverse lets BitConverter, on a little-endian
						// machine, read them as a big-endian number; shorter fields leave the high
						// bytes zero, e.g. 01 02 becomes 02 01 00 00, read as 258.
						byte[] tmpByteArray = new byte[4];
						int tmpOffset = 0;
						for (int j = offset + pglb.byteLength - 1; j >= (offset); j--)
						{
							tmpByteArray[tmpOffset++] = byteArray[j];
						}
						logLine += BitConverter.ToInt32(tmpByteArray, 0).ToString();
						break;
					default:
						break;
				}
				// The offset advances even for an unknown data type, so later fields stay aligned.
				offset += pglb.byteLength;
			}
			return PvtWriteLine(logLine, includeDateTime);
		}

		bool ByteArrayLengthIsCorrect(int byteArrayLen)
		{
			int len=0;
			for (int i = 0; i < fieldList.Count; i++)
			{
				len += fieldList[i].byteLength;
			}
			return (len == byteArrayLen);
		}



		/// <summary>
		/// On an exception it returns ERROR with the exception in exc and leaves m_loggingEnabled
		/// as it was.
		/// </summary>
		public PGLoggerStatus StartLogger(string logPath) {
			try {
				// Prep the code
				PGLoggerStatus s = CheckPath(logPath);
				if (PGLoggerStatusVal.ERROR == s.val) {
					return s;
					}
				m_nanoSecsPerTick = TimeStamp.NanoSecsPerTick;

				// Determine the file paths
				Trace.WriteLine("StartLogger: received path arg = " + logPath);
				m_logPath = logPath;
				// The digit goes before the extension, e.g. run.txt becomes run1.txt and run2.txt.
				m_file1BaseName = Path.GetFileNameWithoutExtension(logPath) + "1";
				m_file2BaseName = Path.GetFileNameWithoutExtension(logPath) + "2";
				string logPathExt = Path.GetExtension(logPath);
				string baseDir = Path.GetDirectoryName(logPath);
				// CheckPath has already rejected paths whose directory part is empty.
				if (baseDir.Length > 0) {
					baseDir += "\\";
					}
				m_logPath1 = baseDir + m_file1BaseName + logPathExt;
				m_logPath2 = baseDir + m_file2BaseName + logPathExt;
				Trace.WriteLine("StartLogger: path1 = " + m_logPath1);
				Trace.WriteLine("StartLogger: path2 = " + m_logPath2);

				// Determine which file to begin with
				if (File.Exists(m_logPath1) && File.Exists (m_logPath2)) {
					// Which file is the newer one?
					DateTime path1CreatedTime = File.GetLastWriteTimeUtc(m_logPath1);
					DateTime path2CreatedTime = File.GetLastWriteTimeUtc(m_logPath2);
					// When both files exist, the one written to last is continued; equal times
					// choose file 1.
					string newFile = (0 <= DateTime.Compare(path1CreatedTime, path2CreatedTime)) ? m_logPath1 : m_logPath2;
					Trace.WriteLine("StartLogger: Starting with newest file " + Path.GetFileName(newFile));
					m_fileInUse = newFile;   // Start with the newer file
				} else if (File.Exists (m_logPath2)) {
					// Only file2 exists
					Trace.WriteLine("StartLogger: Starting with file " + m_file2BaseName);
					m_fileInUse = m_logPath2;   // Start with file 2, if it exists
				} else {
					// Default to the first file
					Trace.WriteLine("StartLogger: Starting with file " + m_file1BaseName);
					// File 1 is used when neither file exists or only file 1 does; append mode
					// creates it if needed.
					m_fileInUse = m_logPath1;
					}

				// Write the header

				m_headerByteArrayMaker.logContent = "Logger started. Tick unit = " + TimeStamp.NanoSecsPerTick.ToString() +
					"ns. Resolution = " + (1e9 / Convert.ToDouble(TimeStamp.Frequency)).ToString() + "ns.";
				// Example: a stopwatch frequency of 10,000,000 Hz gives a reported resolution of
				// 1e9 / 10,000,000 = 100 ns. The header always carries the date and time and is
				// wrapped in angle brackets.
				m_headerByteArrayMaker.includeDateTime = true;
				m_headerByteArrayMaker.thisIsAHeader = true;
				// Append mode keeps earlier runs' lines; FileShare.None keeps other openers out
				// only while this stream is open.
				m_fs = new FileStream(m_fileInUse, FileMode.Append, FileAccess.Write, FileShare.None);
				WriteHeader();
				m_fs.Close();
				// Ready to logging
				m_loggingEnabled = true;
				m_status.val = PGLoggerStatusVal.OK;
				m_status.exc = null;
				return m_status;
				} 

			catch (Exception e) {
				Trace.WriteLine(String.Format("(StartLogger)Exception: {0}", e.Message));
				if (m_fs != null) { m_fs.Close(); }
				m_status.val = PGLoggerStatusVal.ERROR;
				m_status.exc = e;
				return m_status;
				}
			} 

		/// <summary>
		/// Accepts any non-empty path with a directory part; a bare name such as run.txt fails
		/// because GetDirectoryName returns an empty string. Whether the directory exists is not
		/// checked.
		/// </summary>
		PGLoggerStatus CheckPath(string logPath) {
			m_status.val = PGLoggerStatusVal.ERROR;
			if (logPath == null | string.Empty == logPath) { return m_status; }
			string dir = Path.GetDirectoryName(logPath);
			if (string.Empty == dir) { return m_status; }
			m_status.val = PGLoggerStatusVal.OK;
			return m_status;
		}

		void WriteHeader()
		{
			// Arguments are evaluated left to right, so the byteArray getter rebuilds the bytes
			// before arrayLen is read and the length matches.
			m_fs.Write(m_headerByteArrayMaker.byteArray, 0, m_headerByteArrayMaker.arrayLen);
		}


		public void Dispose() {
			if (!m_disposed && m_fs != null) {
				m_fs.Close();
				}
			m_disposed = true;
			GC.SuppressFinalize(this);
			}

		~PGLogger() {
			// Fail "safe" by closing the file. If a log file was started then every write
			// operation ends with a file flush and close, so should only lose events
			// at the very end of a run. (One failure case is an unhandled exception;
			// Performing the logger clean up in the finalizer might catch some of these
			// events.)
			if (m_fs != null) { m_fs.Close(); }
			}

		/// <summary>
		/// Runs while the write's stream is still open, so m_fs.Length includes the line just
		/// written. A switch opens the other file with FileMode.Create, which empties it, and
		/// writes the header there; the caller then closes that stream and later writes append to
		/// it.
		/// </summary>
		void SwitchFile() {
			// To reduce overhead, this function doesn't get called every time
			// some logging event occurs.
			if (FILE_SIZE_CHECK_COUNT <= ++m_fileSizeCheckCounter) {
				m_fileSizeCheckCounter = 0;
				Trace.WriteLine("log file len is " + m_fs.Length.ToString());
				if (MAX_LOG_FILE_SIZE < m_fs.Length) {
					// The open stream's name, not m_fileInUse, decides which file comes next.
					if (Path.GetFileNameWithoutExtension(m_fs.Name).Equals(m_file1BaseName)) {
						Trace.WriteLine("SwitchFile: Switching to file " + m_file2BaseName);
						// Switch to FILE2, deleting existing contents.
						m_fs.Close();
						m_fs = new FileStream(m_logPath2, FileMode.Create, FileAccess.Write, FileShare.None);
						m_fileInUse = m_logPath2;
					} else {
						Trace.WriteLine("SwitchFile: Switching to file " + m_file1BaseName);
						// Switch to FILE1, deleting existing contents.
						m_fs.Close();
						m_fs = new FileStream(m_logPath1, FileMode.Create, FileAccess.Write, FileShare.None);
						m_fileInUse = m_logPath1;
						}
					WriteHeader();
					}
				}
			}

		/// <summary>
		/// Returns ERROR with exc null if StartLogger has not succeeded, OK after a write, or ERROR
		/// with the exception if opening or writing fails.
		/// </summary>
		PGLoggerStatus PvtWriteLine(string logLine, bool includeDateTime)
		{
			if (m_loggingEnabled)
			{
				try
				{
					// Open the file for writing
					m_contentByteArrayMaker.logContent = logLine;
					m_contentByteArrayMaker.includeDateTime = includeDateTime;
					// The file is reopened and closed around every line, so no stream stays open
					// between writes.
					m_fs = new FileStream(m_fileInUse, FileMode.Append, FileAccess.Write, FileShare.None);
					m_fs.Write(m_contentByteArrayMaker.byteArray, 0, m_contentByteArrayMaker.arrayLen);
					SwitchFile();
					m_fs.Close();
					m_status.val = PGLoggerStatusVal.OK;
					m_status.exc = null;
					return m_status;
				}
				catch (Exception e)
				{
					Trace.WriteLine(String.Format("(PvtWriteLine)Exception: {0}", e.Message));
					if (m_fs != null) { m_fs.Close(); }
					m_status.val = PGLoggerStatusVal.ERROR;
					m_status.exc = e;
					return m_status;
				}
			}
			else
			{
				m_status.val = PGLoggerStatusVal.ERROR;
				m_status.exc = null;
				return m_status;
			}
		}

		public PGLoggerStatus WriteLine(string byteArrayLabel, byte[] byteArray)
		{
			m_byteArrayLabel = byteArrayLabel;
			PGLoggerStatus s = WriteLine(byteArray);
			m_byteArrayLabel = string.Empty;
			return s;
		}

		public PGLoggerStatus WriteLine(byte[] byteArray)
		{
			if (m_DisableLogging)
			{
				m_status.val = PGLoggerStatusVal.OK;
				return m_status;
			}
			try
			{
				return PvtWriteLine(byteArray, false);
			}
			catch (Exception e)
			{
				Trace.WriteLine("WriteLine(byte[]): Exception: {0}", e.ToString());
				m_status.val = PGLoggerStatusVal.ERROR;
				m_status.exc = e;
				return m_status;
			}
		}

		/// <summary>
		/// Same as the labelled WriteLine, but the line is prefixed with the local date and time.
		/// </summary>
		public PGLoggerStatus WriteLineDateTime(string byteArrayLabel, byte[] byteArray)
		{
			m_byteArrayLabel = byteArrayLabel;
			PGLoggerStatus s = WriteLineDateTime(byteArray);
			m_byteArrayLabel = string.Empty;
			return s;
		}

		public PGLoggerStatus WriteLineDateTime(byte[] byteArray)
		{
			if (m_DisableLogging)
			{
				m_status.val = PGLoggerStatusVal.OK;
				return m_status;
			}
			try
			{
				return PvtWriteLine(byteArray, true);
			}
			catch (Exception e)
			{
				Trace.WriteLine("WriteLineDateTime(byte[]): Exception: {0}", e.ToString());
				m_status.val = PGLoggerStatusVal.ERROR;
				m_status.exc = e;
				return m_status;
			}
		}

		/// <summary>
		/// The text is written as given; commas inside it are not escaped.
		/// </summary>
		public PGLoggerStatus WriteLine(string logLine)
		{
			if (m_DisableLogging)
			{
				m_status.val = PGLoggerStatusVal.OK;
				return m_status;
			}
			try
			{
				return PvtWriteLine(logLine, false);
			}
			catch (Exception e)
			{
				Trace.WriteLine("WriteLine(string): Exception: {0}", e.ToString());
				m_status.val = PGLoggerStatusVal.ERROR;
				m_status.exc = e;
				return m_status;
			}
		}

		public PGLoggerStatus WriteLineDateTime(string logLine)
		{
			if (m_DisableLogging)
			{
				m_status.val = PGLoggerStatusVal.OK;
				return m_status;
			}
			try
			{
				return PvtWriteLine(logLine, true);
			}
			catch (Exception e)
			{
				Trace.WriteLine("WriteLineDateTime(string): Exception: {0}", e.ToString());
				m_status.val = PGLoggerStatusVal.ERROR;
				m_status.exc = e;
				return m_status;
			}
		}

		#endregion methods

		#region supporting classes and enums ------------------------------------

		/// <summary>
		/// CHAR renders bytes as characters, INT32BE as the signed decimal of a big-endian number
		/// of up to four bytes, HEX as dash-separated pairs.
		/// </summary>
		public enum PGLoggerDataType{
			CHAR,
			INT32BE,
			HEX
		}

		/// <summary>
		/// This class is used to describe the length and type of a byte field
		/// within a byte array.  Tells PGLogger how the string should be constructed.
		/// </summary>
		public class PGLoggerByteField
		{
			public PGLoggerDataType dataType = PGLoggerDataType.HEX;
			public int byteLength;

			public PGLoggerByteField(PGLoggerDataType dataType, int byteLength)
			{
				this.dataType = dataType;
				this.byteLength = byteLength;
			}
		}

		/// <summary>
		/// UNINITIALIZED is the value of a status that no call has set yet.
		/// </summary>
		public enum PGLoggerStatusVal {
			UNINITIALIZED,
			OK,
			ERROR
			}

		public class PGLoggerStatus {
			public PGLoggerStatusVal val;
			public Exception exc;


			/// <summary>
			/// Any value other than OK or ERROR yields "UNINITIALIZED".
			/// </summary>
			public override string ToString() {
				string s = "UNINITIALIZED";
				switch (val) {
					case PGLoggerStatusVal.OK:
						s = "OK";
						break;
					case PGLoggerStatusVal.ERROR:
						s = "ERROR";
						break;
					default:
						break;
					}
				return s;
				}
			}

		/// <summary>
		/// Builds and caches the UTF-8 bytes of one line. The bytes are rebuilt only when
		/// logContent or includeDateTime was set since the last read, so byteArray must be read
		/// before arrayLen; setting thisIsAHeader alone triggers no rebuild.
		/// </summary>
		class ByteArrayMaker
		{
			private byte[] pvtByteArray;
			private int pvtArrayLen;
			private bool pvtIncludeDateTime;
			private bool pvtLogContentChanged;
			private bool pvtIncludeDateTimeChanged;
			private bool pvtThisIsAHeader;
			private string pvtLogContent = "";
			private UTF8Encoding pvtUtf8Enc = new UTF8Encoding();

			public byte[] byteArray
			{
				get 
				{
					if (!(pvtLogContentChanged || pvtIncludeDateTimeChanged)) return pvtByteArray;

					pvtLogContentChanged = false;
					pvtIncludeDateTimeChanged = false;

					// The 19-digit tick count comes first, e.g. 0000000000012345678,RX,OK,0A-FF;
					// the date and time, if asked for, go in front of it.
					string logOutput = TimeStamp.GetTimeStampStr() + ",";
					logOutput += pvtLogContent;
					if (pvtIncludeDateTime)
					{
						logOutput = DateTime.Now.ToString(@"yyyy:MM:dd:HH:mm:ss.fffK") + "," + logOutput;
					}
					if (pvtThisIsAHeader)
					{
						// The brackets are added before the newline, so the newline stays outside
						// them.
						logOutput = "<" + logOutput + ">";
					}
					logOutput += Environment.NewLine;
					// Counts encoded bytes, newline included, not characters.
					pvtArrayLen = pvtUtf8Enc.GetByteCount(logOutput);
					if (MAX_WRITE_LENGTH < pvtArrayLen)
					{
						// The cut line keeps at most TRUNCATE_WRITE_LENGTH bytes of UTF-8, drops its own
						// new line and ends with TRUNCATE_MSG instead.
						int cutLength = Math.Min(TRUNCATE_WRITE_LENGTH, logOutput.Length);
						// Shortens by whole characters because multi-byte characters make the byte
						// count exceed the character count, e.g. 300 two-byte characters start at
						// 300 and stop at 250, which is 500 bytes. The finished line exceeds
						// MAX_WRITE_LENGTH by the message and newline.
						while (TRUNCATE_WRITE_LENGTH < pvtUtf8Enc.GetByteCount(logOutput.Substring(0, cutLength)))
						{
							cutLength--;
						}
						logOutput = logOutput.Substring(0, cutLength) + TRUNCATE_MSG + Environment.NewLine;
						pvtArrayLen = pvtUtf8Enc.GetByteCount(logOutput);
					}
					pvtByteArray = pvtUtf8Enc.GetBytes(logOutput);
					return pvtByteArray;
				}
			}

			public string logContent
			{
				get { return pvtLogContent; }
				set 
				{
					pvtLogContent = value;
					pvtLogContentChanged = true;
				}
			}

			public int arrayLen
			{
				get { return pvtArrayLen; }
			}

			public bool includeDateTime
			{
				get { return pvtIncludeDateTime; }
				set 
				{ 
					pvtIncludeDateTime = value;
					pvtIncludeDateTimeChanged = true;
				}
			}

			public bool thisIsAHeader
			{
				get { return pvtThisIsAHeader; }
				set { pvtThisIsAHeader = value; }
			}
		}
		#endregion supporting classes
		}
	}
