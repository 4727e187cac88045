/*
 * Manages a serial connection to a motor controller. Open scans every COM port the system reports
 * and opens each one in turn until one answers a 9-byte firmware-version query. It then keeps that
 * port's name and upper-cased description. Send transmits a prepared command, waits for a
 * fixed-size reply, and logs both directions through a shared logger whose byte-field layout
 * decides how each 9-byte frame is printed. A reply timeout closes the port, so Open must succeed
 * again before later sends work.
 */
using System;
using System.Diagnostics;

namespace GalbeTor
{
    internal sealed class TrinamicComPort : IDisposable
    {
        /// <summary>
        /// Shared by Open, Send and Close; its PortOpen flag is the only open or closed state this
        /// class reads.
        /// </summary>
        private WSC4CSerialCOM m_serialPort;
        public TrinamicComPort()
        {
            m_serialPort = new WSC4CSerialCOM();
            // Reported by PortName and PortDescription until Open finds a responding port; Close
            // leaves the last stored values in place.
            m_comPortName = "n/a";
            m_comPortDescription = "n/a";

            m_logger = new PGLogger();
            // The command/reply layout is the default, so Tx lines and most Rx lines are logged
            // with it.
            SetLoggerByteFieldsCmdReply();
        }

        /// <summary>
        /// Describes a frame as four single bytes, one 4-byte big-endian data value and a final hex
        /// byte: 1+1+1+1+4+1 = 9, the returned count, matching the 9-byte command built in Open.
        /// </summary>
        private int SetLoggerByteFieldsCmdReply()
        {
            m_logger.fieldList.Clear();
            PGLogger.PGLoggerByteField b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.INT32BE, 1);
            m_logger.fieldList.Add(b);
            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.INT32BE, 1);
            m_logger.fieldList.Add(b);
            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.INT32BE, 1);
            m_logger.fieldList.Add(b);
            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.INT32BE, 1);
            m_logger.fieldList.Add(b);
            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.INT32BE, 4);
            m_logger.fieldList.Add(b);
            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.HEX, 1);
            m_logger.fieldList.Add(b);
            return 9;
        }

        /// <summary>
        /// Alternative layout of 1 + 7 + 1 = 9 bytes that treats the middle seven bytes as
        /// characters; Send uses it only for firmware-version replies.
        /// </summary>
        private int SetLoggerByteFieldsChar()
        {
            m_logger.fieldList.Clear();
            PGLogger.PGLoggerByteField b;

            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.INT32BE, 1);
            m_logger.fieldList.Add(b);
            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.CHAR, 7);
            m_logger.fieldList.Add(b);
            b = new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.HEX, 1); //CRC
            m_logger.fieldList.Add(b);

            return 9;
        }

        public bool StartLogger(string logPath)
        {
            // Any logger status other than OK gives false.
            PGLogger.PGLoggerStatus s = m_logger.StartLogger(logPath);
            return (PGLogger.PGLoggerStatusVal.OK == s.val);
        }

        public bool DisableLogging
        {
            get { return m_logger.disableLogging; }
            set { m_logger.disableLogging = value; }
        }

        public string PortName
        {
            get { return m_comPortName; }
        }

        public string PortDescription
        {
            get { return m_comPortDescription; }
        }

        public int Timeout
        {
            get;
            private set;
        }

        public bool IsOpen
        {
            get { return m_serialPort.PortOpen; }
        }

        public bool Open(out string errorMsg)
        {
            bool retVal = false;
            // An already open port counts as success and keeps its stored name; no reopen or probe
            // happens.
            if (m_serialPort.PortOpen)
            {
                errorMsg = "Port already open.";
                return true;
            }
            // This text is returned when no port answers. A caught exception replaces it with that
            // exception's message, and a later successful port replaces it again.
            errorMsg = "Failed to connect to the Lumascope x/y/z control.  Verify that the \'Trinamic\' driver is installed and check the USB cable.";
            bool foundIt = false;
            foreach (COMPortInfo item in COMPortInfo.GetCOMPortsInfo())
            {
                // Check if the com port is for our target (and if so, if it can be connected to)
                string deviceDescr = item.Description.ToUpper(); // as reported from the device
                Trace.WriteLine(string.Format("COM Port item test if Trinamic: {0}", deviceDescr));
                m_logger.WriteLineDateTime("Searching COM ports for target ...");

                m_logger.WriteLine(string.Format("Trying COM port {0} ...", deviceDescr));

                // After one port answers, later ports are still enumerated and logged but never
                // opened, so the first responder wins.
                if (!foundIt)
                {
                    try
                    {
                        m_serialPort.OpenCOM(item.Name);
                        if (m_serialPort.PortOpen)
                        {
                            Trace.WriteLine(string.Format("Opened COM Port: {0}", deviceDescr));
                            // Found the one we're looking for.  Check if it is truly connected to our device ...
                            byte motorNum = 0;
                            int numSteps = 0; // Not used, set to zero
                            const int len = TMCL.BYTES_PER_REPLY_MESSAGE;
                            // Layout: address 1, command number, motor 0, type 0, four data bytes
                            // most-significant first (numSteps >> 24 down to numSteps), then
                            // checksum; with numSteps 0 all four data bytes are 0.
                            byte[] cmdArray = {
                                        1, TMCL.Commands.FIRMWARE_VERSION, // <id>, SYSTEM_FW_VERSION
                                        motorNum, 0,
                                        (byte) (numSteps >> 24), (byte) (numSteps >> 16), (byte) (numSteps >> 8), (byte) (numSteps), // data
                                        0 }; // checksum
                            string s;
                            int i = cmdArray.Length - 1;
                            cmdArray[i] = 0; // Checksum
                            // The checksum is the byte sum of the first eight bytes and wraps
                            // modulo 256, e.g. bytes summing to 300 give 44.
                            for (int j = 0; j < i; j++)
                            {
                                cmdArray[i] += cmdArray[j];
                            }
                            s = "";
                            // Send returns null on transmit failure or reply timeout; a timeout
                            // has already closed the port.
                            byte[] retArray = Send(cmdArray, len, out s);
                            if (null != retArray)
                            {
                                Trace.WriteLine(string.Format("Got response from COM Port: {0}", deviceDescr));

                                m_logger.WriteLineDateTime(string.Format("COM Port {0} responded.", deviceDescr));
                                foundIt = true;
                                retVal = true;
                                errorMsg = "Opened port successfully.";
                                m_comPortName = item.Name;
                                m_comPortDescription = deviceDescr;
                            }
                            else
                            {
                                // Closing a silent port lets the same serial object try the next
                                // candidate in the loop.
                                m_serialPort.CloseCOM();
                            }

                        }

                    }
                    catch (Exception e)
                    {
                        // A failing port does not end the scan; the loop continues with the next
                        // port.
                        errorMsg = string.Format("Failed to open COM port - {0}", e.Message);
                        m_logger.WriteLineDateTime("Failed to open COM port.");
                        Trace.WriteLine(errorMsg);
                    }
                }
            }

            return retVal;
        }

        public void Close()
        {
            // Calls CloseCOM without checking PortOpen; Dispose relies on this.
            m_serialPort.CloseCOM();
        }

        public byte[] Send(byte[] command, int responseMessageSize, out string errorMessage)
        {
            responseMessageSize = 0; /// No longer needed in this function
            errorMessage = "OK";
            // After a timeout has closed the port, every call lands here until Open succeeds
            // again.
            if (!m_serialPort.PortOpen)
            {
                m_logger.WriteLineDateTime("ERROR: TrinamicComPort.Send() called when serial port not open.");
                errorMessage = "ERROR: port not open.";
                return null;
            }
            if (m_serialPort.Transmit(command))
            {
                m_logger.WriteLine("Tx", command);

                const int EchoSize = TMCL.BYTES_PER_REPLY_MESSAGE;
                const int ReadTimeoutMs = 500;
                // Waits at most 500 ms for a full reply of BYTES_PER_REPLY_MESSAGE bytes before
                // treating the command as unanswered.
                if (m_serialPort.BlockUntilBytesReceived(EchoSize, ReadTimeoutMs))
                {
                    byte[] rxBuffer = new byte[EchoSize];
                    if (m_serialPort.Receive(ref rxBuffer))
                    {
                        // Firmware-version replies carry text in their middle bytes, so the shared
                        // layout is switched to characters for this one line and then restored.
                        // Without the restore, later Tx and Rx frames would be logged as text.
                        if (TMCL.Commands.FIRMWARE_VERSION == command[TMCL.CMD_COMMAND_NUMBER_IDX])
                        {
                            SetLoggerByteFieldsChar();
                            m_logger.WriteLine("Rx", rxBuffer);
                            SetLoggerByteFieldsCmdReply();
                        }
                        else
                        {
                            m_logger.WriteLine("Rx", rxBuffer);
                        }

                        errorMessage = "Data received OK.";
                        responseMessageSize = EchoSize;
                        return rxBuffer;
                    }
                }
                else
                {
                    // After this branch IsOpen reports false and Send keeps returning null until
                    // Open runs again.
                    m_logger.WriteLineDateTime("ERROR: Failed to receive reply for last sent command.");

                    errorMessage = string.Format("Failed to receive response from stage. Possible cause: bad USB connection.");
                    Trace.WriteLine(errorMessage);
                    //Forcibly closes the port so we never miss a reply
                    m_serialPort.CloseCOM();
                    Trace.Assert(!m_serialPort.PortOpen); // FAILED TO CLOSE!
                }
            }
            else
            {
                // A transmit failure leaves the port open; the raw command is logged after the
                // error line.
                m_logger.WriteLineDateTime("ERROR: Send failed for ...");
                m_logger.WriteLine(command);

            }
            // Reached on transmit failure, on reply timeout, or when Receive reports failure.
            return null; // Error
        }

        /// <summary>
        /// Closes anyway
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// Set only by Open, and only once a port answers its query.
        /// </summary>
        private string m_comPortName;
        private string m_comPortDescription;
        /// <summary>
        /// Its fieldList is shared state: whichever layout was set last is the one used for the
        /// next logged frame.
        /// </summary>
        private PGLogger m_logger;
    }
}
