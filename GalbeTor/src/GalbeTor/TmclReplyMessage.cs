using System;
using System.Diagnostics;

namespace GalbeTor
	{
	/// <summary>
	/// One nine-byte controller reply. A null array leaves every value zero and ToString reporting
	/// no data; a wrong length throws.
	/// </summary>
	class TmclReplyMessage
		{
		byte m_replyAddress;     // from reply[0]
		byte m_moduleAddress;    // from reply[1]
		byte m_status;           // from reply[2]
		byte m_commandNumber;    // from reply[3]
		Int32 m_value;           // from (reply[4] << 24 | reply[5] << 16 | reply[6] << 8 | reply[7])
		byte m_checksum;         // from reply[8]
		bool m_checksumResult;   // comparison of calculated checksum and received checksum
		bool m_initialized;      // if the data has been processed to values.

		byte[] m_messageBytes;   // raw message bytes



		public override string ToString()
			{
			string data = "No data processed.";
			if (m_initialized) 
				{
				string cmdDescription = TMCL.Commands.GetCommandDescription(m_commandNumber);
				data = string.Format("reply address: {0}, module address: {1}, status : {2}, cmd: {3}, value: {4}, checksum: 0x{5:X02}",
					m_replyAddress, m_moduleAddress, m_status, cmdDescription, m_value, m_checksum);
				}
			return data;
			}
		
		public TmclReplyMessage() {}

		public TmclReplyMessage(byte[] messageBytes)
			{
			m_messageBytes = messageBytes;
			ParsesBytesToValues(messageBytes);
			}


		/// <summary>
		/// Returns the caller's own array, not a copy.
		/// </summary>
		public byte[] GetRawMessageBytes()
			{
			return m_messageBytes;
			}
		private void ParsesBytesToValues(byte[] messageBytes)
		{
			// Set up the raw array after checking for validity.
			m_messageBytes = messageBytes;
			if (messageBytes == null) { return; }
			if (TMCL.BYTES_PER_REPLY_MESSAGE != messageBytes.Length)
			{
				throw new ArgumentException(string.Format("Incorrect number of bytes for the array, {0} is correct.", TMCL.BYTES_PER_REPLY_MESSAGE), "messageBytes");
			}

			// Parse the byte array into the useful values. 
			// Updates class properties ModuleAddress, CommandNumber, Status, Value, and Checksum.
			m_replyAddress = messageBytes[TMCL.RPY_REPLY_ADDR_IDX];
			m_moduleAddress = messageBytes[TMCL.RPY_MODULE_ADDR_IDX];
			m_status = messageBytes[TMCL.RPY_STATUS_IDX];
			m_commandNumber = messageBytes[TMCL.RPY_COMMAND_NUMBER_IDX];
			// Big-endian, and byte 4 lands in the sign bit: 00 00 01 2C gives 300, FF FF FF FF
			// gives -1.
			m_value = messageBytes[TMCL.RPY_VALUE_IDX];
			m_value <<= 8;
			m_value |= messageBytes[TMCL.RPY_VALUE_IDX + 1];
			m_value <<= 8;
			m_value |= messageBytes[TMCL.RPY_VALUE_IDX + 2];
			m_value <<= 8;
			m_value |= messageBytes[TMCL.RPY_VALUE_IDX + 3];
			m_checksum = messageBytes[TMCL.RPY_CHECKSUM_IDX];

			// Calculate checksum
			byte csCalc = 0;
			m_checksumResult = false;
			// Byte sum of bytes 0 to 7, wrapping at 256: 02 01 64 06 00 00 01 2C sums to 154, so
			// byte 8 must be 0x9A.
			for (int i = 0; i < TMCL.BYTES_PER_REPLY_MESSAGE - 1; i++)
			{
				csCalc += messageBytes[i];
			}
			// A mismatch does not throw; the values stay filled in and only ChecksumResult shows
			// it.
			if (csCalc == m_checksum)
			{
				m_checksumResult = true;
			}
			else
			{
				Trace.WriteLine(string.Format("Checksum failed: calculated = {0:X02}, rx = {1:X02}", csCalc, m_checksum));
			}
			m_initialized = true;
		}

		public byte ReplyAddress
		{
			get { return m_replyAddress; }
		}

		public byte ModuleAddress
			{
			get { return m_moduleAddress; }
			}


		public byte Status
			{
			get { return m_status; }
			}

		public byte CommandNumber
			{
			get { return m_commandNumber; }
			}


		public Int32 Value
			{
			get { return m_value; }
			}

		public byte Checksum
			{
			get { return m_checksum; }
			}

		public bool ChecksumResult
			{
			get { return m_checksumResult; }
			}
		}
	}
