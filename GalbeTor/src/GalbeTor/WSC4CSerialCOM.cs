using System;
using System.Linq;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GalbeTor
{
    /// <summary>
    /// Wraps a native serial library loaded at run time with LoadLibrary and GetProcAddress. All
    /// Sio delegates are bound in the constructor, and every call after that goes through them
    /// using the zero-based port index held in port.
    /// </summary>
    class WSC4CSerialCOM
    {
        /// <summary>
        /// StdCall must match the calling convention of the DLL exports. A mismatch corrupts the
        /// stack on return instead of failing cleanly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe delegate int SioKeyCodeDel(Int32 KeyCode);
        unsafe SioKeyCodeDel SioKeyCode;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe delegate int SioDoneDel(Int32 Port);
        unsafe SioDoneDel SioDone;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe delegate int SioGetsDel(Int32 Port, byte* Buffer, Int32 Count);
        unsafe SioGetsDel SioGets;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe delegate int SioRxQueDel(Int32 Port);
        unsafe SioRxQueDel SioRxQue;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe delegate int SioTxQueDel(Int32 Port);
        unsafe SioTxQueDel SioTxQue;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe delegate int SioResetDel(Int32 Port, Int32 RxQueSize, Int32 TxQueSize);
        unsafe SioResetDel SioReset;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        unsafe delegate int SioPutsDel(Int32 Port, byte* Buffer, Int32 Count);
        unsafe SioPutsDel SioPuts;

        // Registration key code for the serial port library (placeholder).
        const Int32 WSC_KEY_CODE = 0;

        /// <summary>
        /// Bare file names, so Windows resolves them through its normal DLL search order.
        /// </summary>
        const string DLL_PATH_32 = "wsc32.dll";
        const string DLL_PATH_64 = "wsc64.dll";

        //return value for most functions if serial port is currently navailable for this research, i.e. waiting for incoming data or still transmitting data
        public const int WSC_BUSY = -100;

        //returned by SioGet when there are no bytes in the receive queue
        public const int WSC_NO_DATA = -100;

        //applies only to SioIOCTL and indicates an invalid command (either unrecognized or not implemented)
        public const int WSC_RANGE = -101;

        //a variety of meanings based on which function it gets returned from.  Basically it means the function failed because it saw a possible error condition.
        public const int WSC_ABORTED = -102;

        //Generally, it means the Windows serial API returned an error when it was called, and is accompanied by a secondary Windows error message
        public const int WSC_WIN32ERR = -103;

        //Indicates SioKeyCode call failed because the evaluation period EXPIRED or is/was never called.  Only occurs when using the evaluation version of the DLL where the evaluation period has expired or SioKeyCode was never called.  In either case SioKeyCode should be called with a valid code to remove this error.
        public const int WSC_EXPIRED = -104;

        //. In the context of this library,a TX buffer/queue is the combination of the main processor buffer (that the user tells the library to work with),
        //the TX FIFO built into most UARTs, and any bytes that may be left in the transmit shift register.
        //As long as the library can detect that any bytes are still being transmitted out, it will prevent the user's buffer from being overwritten
        //until the library knows that it is physically impossible for any of the bytes to still be being transmitted physically out.  At that point the library
        //will allow the user's buffer to be overwritten.  If the user gives the library a poorly designed user buffer management scheme (i.e. one already
        //in use/pending), the library will prevent it from happening
        public const int WSC_BUFFERS = -105;

        //Indicates the library is unable to create an internal, high priority thread to process data.  The library tried to create it several times until
        //the system return an out of elements/handles error.  Lots of applications running on your system may be causing the library and all applications to fail.
        public const int WSC_THREAD = -106;

        //Returned by SioGets when the timeout time (as specified in the Timeout field of the DCB) elapsed with not enough bytes being received to satisfy
        //the SioGets request.  See SioGets for information on how the library handles this situation.  Also returned by other MSC functions when requested to return
        //a certain amount of bytes but did not return that much even though it was successful on the attempt.
        public const int WSC_TIMEOUT = -107;

        //Indicates that the specified COM port ID is not 1 through 32
        public const int WSC_IE_BADID = -1;

        //Indicates that the serial port given by the specified Port or PortName parameter is already opened and cannot be opened again
        public const int WSC_IE_OPEN = -2;

        //Indicates that the serial port given by the specified Port or PortName parameter is not open for use with WSC but is available to use, and therefore can be opened
        public const int WSC_IE_NOPEN = -3;

        //Indicates that the main program/process is unable to allocate enough memory to open the specified serial port or read/store the DCB or Default DCB
        public const int WSC_IE_MEMORY = -4;

        //Indicates that the DCB or Default DCB could not set all its specified communication parameters, i.e. the Windows SetDCB call failed.  This means
        //that WSC could not be opened with exactly the communication parameters requested in the specified DCB.
        public const int WSC_IE_DEFAULT = -5;

        //Indicates that the specified port cannot be opened as an asynchronous serial port.  Either it doesn’t exist or Windows does not understand how to communicate
        //with it.
        public const int WSC_IE_HARDWARE = -10;

        //Indicates that the Windows opened the specified serial port and accepted a byte size of less than 5 or greater than 8, which the library can’t work with.
        public const int WSC_IE_BYTESIZE = -11;

        //Indicates that Windows did not accept the requested baud rate and substituted a different one making the requested DCB not good to open WSC with
        public const int WSC_IE_BAUDRATE = -12;

        //A general error that indicates a problem with the serial port existing while WSC was using it, and WSC had to shut itself down becaues it couldn't work with the port.
        public const int WSC_IO_ERROR = -13;

        //task to accomplish
        public const int WSC_GET_VERSION = 0x56;    // gets version number of DLL
        public const int WSC_GET_BUILD = 0x42;    // gets build number of DLL
        public const int WSC_IS_32BITS = 0x33;    // gets whether 32 bit DLL or not (1 = 32 bit, 0 = 16 bit)\

        /// <summary>
        /// Set only after SioReset succeeds and cleared only after SioDone succeeds. Every I/O
        /// method checks it first.
        /// </summary>
        bool pvtPortOpen = false;
        string pvtErrorMsg;
        /// <summary>
        /// Zero-based index derived in OpenCOM, for example "COM3" gives 2.
        /// </summary>
        Int32 port;

        public bool PortOpen { get { return pvtPortOpen; } }
        public string ErrorMsg { get { return pvtErrorMsg; } }

        #region Standard Initialize/Dispose Code
        private System.ComponentModel.Container components = null;
        protected void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
        }
        #endregion

        [DllImport("kernel32.dll")]
        static extern IntPtr LoadLibrary(string dllFilespec);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

        [DllImport("kernel32.dll")]
        static extern bool FreeLibrary(IntPtr hProcAddr);

        IntPtr pWscDll = IntPtr.Zero;
        IntPtr pWscProc = IntPtr.Zero;

        /// <summary>
        /// Picks the DLL that matches the process bitness, binds each export, then registers the
        /// key code. On a key error it returns early with ErrorMsg set and PortOpen still false.
        /// </summary>
        public WSC4CSerialCOM()
        {
            // Check the process architecture.
            string procArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // A 32-bit process on 64-bit Windows sees "x86" here, so the 32-bit DLL is chosen to
            // match the process rather than the OS. "AMD64" contains no "86", so the order of
            // these checks does not matter for those two values.
            if (procArchitecture.Contains("86"))          // 32-bit.
            {
                Trace.WriteLine("Loading 32 bit dll: wsc32.dll.");
                pWscDll = LoadLibrary(DLL_PATH_32);
            }
            else if (procArchitecture.Contains("64"))     // 64-bit.
            {
                Trace.WriteLine("Loading 64 bit dll: wsc64.dll.");
                pWscDll = LoadLibrary(DLL_PATH_64);
            }
            else  // process architecture is not definitive.
            {
                System.Windows.Forms.MessageBox.Show("Unrecognized execution environment. Expected 32 or 64 bit.");
            }

            // Without the library there is nothing to bind, so the constructor returns with ErrorMsg
            // set and PortOpen false.
            if (IntPtr.Zero == pWscDll)
            {
                pvtErrorMsg = "The serial library could not be loaded.";
                Trace.WriteLine(pvtErrorMsg);
                return;
            }

            // Each export is looked up by its exact name. All seven delegates must be bound before
            // SioKeyCode is called below.
            pWscProc = GetProcAddress(pWscDll, "SioKeyCode");
            SioKeyCode = (SioKeyCodeDel)Marshal.GetDelegateForFunctionPointer(pWscProc, typeof(SioKeyCodeDel));

            pWscProc = GetProcAddress(pWscDll, "SioDone");
            SioDone = (SioDoneDel)Marshal.GetDelegateForFunctionPointer(pWscProc, typeof(SioDoneDel));

            pWscProc = GetProcAddress(pWscDll, "SioGets");
            SioGets = (SioGetsDel)Marshal.GetDelegateForFunctionPointer(pWscProc, typeof(SioGetsDel));

            pWscProc = GetProcAddress(pWscDll, "SioRxQue");
            SioRxQue = (SioRxQueDel)Marshal.GetDelegateForFunctionPointer(pWscProc, typeof(SioRxQueDel));

            pWscProc = GetProcAddress(pWscDll, "SioTxQue");
            SioTxQue = (SioTxQueDel)Marshal.GetDelegateForFunctionPointer(pWscProc, typeof(SioTxQueDel));

            pWscProc = GetProcAddress(pWscDll, "SioReset");
            SioReset = (SioResetDel)Marshal.GetDelegateForFunctionPointer(pWscProc, typeof(SioResetDel));

            pWscProc = GetProcAddress(pWscDll, "SioPuts");
            SioPuts = (SioPutsDel)Marshal.GetDelegateForFunctionPointer(pWscProc, typeof(SioPutsDel));

            //Must be called once per program to enable the serial port library.
            int returnValue = SioKeyCode(WSC_KEY_CODE);

            // A negative result is one of the WSC_ error codes above. Zero or more means the
            // library accepted the key.
            Trace.WriteLine(string.Format("SioKeyCode called. Result = {0}.", returnValue));

            if (returnValue < 0)
            {
                pvtErrorMsg = string.Format("SioKeyCode Error {0}.", returnValue);
                Trace.WriteLine(pvtErrorMsg);
                return;
            }
            pvtPortOpen = false;
        }

        ///<summary>
        ///This function blocks, or pauses processing waiting for the specified number of bytes
        ///to be received within the specified amount of time.  
        ///Note that this function is called once every 5 milliseconds. This likely won't be
        ///exact but will be good enough for the purposes here.
        ///</summary>
        /// <param name="byteCount">[IN] the number of bytes the array will hold</param>
        /// <param name="timeoutMilliseconds">[IN] the number of milliseconds to block while looking for the required number of bytes</param>
        /// <returns>
        /// returns true if the yte count is equal to, or greater than the number specified in bytes.
        /// returns false if the specified time in milliseconds is reached while awaiting the specified byte count.
        /// </returns>
        public bool BlockUntilBytesReceived(int byteCount, long timeoutMilliseconds)
        {
            // With the port closed this returns false at once, without waiting.
            if (pvtPortOpen)
            {
                //specified timeout is in milliseconds.  This function is called in 5 millisecond intervals
                //so compute the number of attempts to do in the specified amount of time.
                // One more check than whole intervals, so a timeout under 5 ms still checks once.
                int retryCount = (int)(timeoutMilliseconds / 5) + 1;

                for (int retryAttempt = 0; retryAttempt < retryCount; retryAttempt++)
                {
                    //escape out as soon as the byte count is achieved.
                    if (byteCount <= SioRxQue(port))
                        return true;

                    System.Threading.Thread.Sleep(5);
                }
            }
            return false;
        }

        ///<summary>
        ///Opens the specified serial comm port.
        ///</summary>
        /// <param name="comPortName">[IN] string of the name of the PC's COM port. </param>
        /// <returns>
        /// returns true if the port was opened successfully.
        /// returns false on a failure. 
        ///</returns>
        public bool OpenCOM(string comPortName)
        {
            // Calling this while already open returns true and leaves port unchanged, even if a
            // different name is passed.
            if (!pvtPortOpen)
            {
                // Specified port number has to be zero-index-based.
                port = Convert.ToInt32(comPortName.TrimStart(new char[] { 'C', 'O', 'M' })) - 1;
                // Opens the port with 2048-byte receive and transmit queues.
                int returnValue = SioReset(port, 2048, 2048);
                if (returnValue < 0)
                {
                    pvtErrorMsg = string.Format("SioReset Error {0}.", returnValue);
                    Trace.WriteLine(pvtErrorMsg);
                    return false;
                }
                pvtPortOpen = true;
            }
            return true;
        }

        public bool CloseCOM()
        {
            // Closing a port that is not open is reported as success.
            if (pvtPortOpen)
            {
                int returnValue = SioDone(port);
                if (returnValue < 0)
                {
                    pvtErrorMsg = string.Format("SioDone Error {0}.", returnValue);
                    Trace.WriteLine(pvtErrorMsg);
                    return false;
                }
                pvtPortOpen = false;
            }
            return true;
        }

        public bool Transmit(byte[] data)
        {
            // The ref overload only lets the array reference be passed through. The contents are
            // sent unchanged.
            return Transmit(ref data);
        }

        public unsafe bool Transmit(ref byte[] data)
        {
            if (!pvtPortOpen) return false;
            Int32 returnValue;

            // fixed pins the array so the garbage collector cannot move it while native code holds
            // the pointer.
            fixed (byte* pData = data)
            {
                // Sends the whole array. A negative result, or fewer bytes accepted than sent,
                // counts as failure.
                returnValue = SioPuts(port, pData, data.Length);
            }

            if (returnValue < data.Length)
            {
                return false;
            }

            return true;
        }

        public unsafe bool Receive(ref byte[] data)
        {
            if (!pvtPortOpen) return false;
            Int32 returnValue;

            fixed (byte* pData = data)
            {
                // Reads at most data.Length bytes. The count actually read is not returned, so
                // callers usually wait with BlockUntilBytesReceived first, which makes sure enough
                // bytes are queued to fill the array.
                returnValue = SioGets(port, pData, data.Length);
            }

            if (returnValue < 0)
            {
                return false;
            }

            return true;
        }
    }
}
