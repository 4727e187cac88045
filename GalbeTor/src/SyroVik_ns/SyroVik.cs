/*
 * Drives one USB camera board through libusbK: it finds the device by vendor and product ID, opens
 * it, and exposes firmware download, sensor register control, LED control and isochronous video
 * capture. Construction connects at once and creates the UsbK handle that every later call shares,
 * along with the I2C_Control and MT9P031_Control objects built on it. DeviceAdded can replace that
 * handle for a newly reported device. For the development-board product ID it pushes a hex image
 * into the board's RAM with vendor control requests, then releases the board's CPU from reset.
 * Video runs on a background thread owned by a ReadISOStream: ISOStreamStart creates it,
 * ISOStreamStop flags it, and Dispose joins it before freeing the handle. Gain, exposure and pixel
 * clock helpers turn user-facing index values into sensor register words and display text.
 */
using System;
using System.Drawing.Imaging;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using libusbK;

using static SyroVik_ns.MT9P031_Types;
using System.Diagnostics.Contracts;
using System.Runtime.CompilerServices;

namespace SyroVik_ns
{
    /// <summary>
    /// Owns the UsbK handle and the reader thread. Dispose must run to stop and join the thread,
    /// while the finalizer path only frees the handle.
    /// </summary>
    public class SyroVik : IDisposable	// libUsbClass
    {
        // Lumascope600 VID and PID
        public const ushort PID_LSCOPE = 0x1004;
        /// <summary>
        /// VID_CYPRESS is the only vendor ID DeviceAdded accepts. PID_FX2_DEV is the product ID
        /// that sends DeviceAdded down the firmware-download path instead of reading string
        /// descriptors.
        /// </summary>
        public const ushort VID_CYPRESS = 0x04B4;
        public const ushort PID_FX2_DEV = 0x8613;

        // Dependencies
        UsbK usbCoreFuncs;
        /// <summary>
        /// Set at the end of Dispose(bool), so a second Dispose call returns at once without
        /// freeing anything twice.
        /// </summary>
        bool _disposed;
        /// <summary>
        /// Rebuilt on each GetDeviceDescriptionList call, and the list returned to the caller is
        /// this same object.
        /// </summary>
        private List<string> deviceDescriptions;

        // Log options
        string strM600HexPathFile = "Lumascope600.hex";

        // Private fields
        private int pid;
        /// <summary>
        /// The IDs given to the constructor. GetDeviceInfo opens the first listed device whose Vid
        /// and Pid both equal them.
        /// </summary>
        private int vid;
        /// <summary>
        /// Frame size and delimiter. ISOStreamStart hands each new reader a VideoParameters
        /// carrying these values.
        /// </summary>
        private VideoParameters vp;
        /// <summary>
        /// Alternate setting 3 is selected before streaming, and pipeIndex 0 picks the first pipe
        /// of that setting for QueryPipe. pipeID 0x82 is the endpoint address used for pipe policy;
        /// by USB convention bit 7 marks an IN endpoint, so this is IN endpoint 2.
        /// </summary>
        private byte altInterfaceNum;
        private byte pipeID;
        private byte pipeIndex;

        /// <summary>
        /// deviceInfo is the handle GetDeviceInfo found. pipeInfo is filled during connection,
        /// while ISOStreamStart queries its own local copy.
        /// </summary>
        private KLST_DEVINFO_HANDLE deviceInfo;
        private WINUSB_PIPE_INFORMATION pipeInfo;
        /// <summary>
        /// Replaced by both GetDeviceInfo and GetDeviceDescriptionList, so it holds whichever list
        /// was built last.
        /// </summary>
        private LstK deviceList;

        /// <summary>
        /// The reader and its thread are replaced together by ISOStreamStart. The thread runs
        /// readISOStream.ReadStream until Cancel is set.
        /// </summary>
        private ReadISOStream readISOStream = null;
        private Thread readISOStreamThread = null;

        /// <summary>
        /// Both wrap usbCoreFuncs and are rebuilt whenever it is, in ConnectToUSBDevice and in
        /// DeviceAdded.
        /// </summary>
        private I2C_Control m_i2cControl;
        private MT9P031_Control m_MT9P031_Control;
        /// <summary>
        /// Filled from USB string descriptors by DeviceAdded, which clears all three first. A
        /// descriptor index of zero or a failed read therefore leaves an empty string.
        /// </summary>
        private string m_strManufacter = string.Empty;
        private string m_strProduct = string.Empty;
        private string m_strSerialNumber = string.Empty;
        /// <summary>
        /// Set only on the firmware-download path of DeviceAdded.
        /// </summary>
        private string m_strUsbName = string.Empty;
        /// <summary>
        /// The image buffer is 16384 bytes. m_u16EndAddr is one past the highest address any hex
        /// record wrote. m_hexFileLoaded turns true only after every chunk and the final release
        /// write succeed.
        /// </summary>
        private byte[] m_au8HexDownload;
        private bool m_hexFileLoaded;
        private ushort m_u16EndAddr;


        // Control Message Modifiers From:
        // USB Control Requests (http://www.beyondlogic.org/usbnutshell/usb6.htm)
        const byte REQ_HOST_TO_DEVICE = 0x00;
        /// <summary>
        /// These follow the USB bmRequestType layout, meant to be ORed together: bit 7 is
        /// direction, bits 6-5 the request type and bits 4-0 the recipient. REQ_VENDOR on its own,
        /// as HexFileDownload uses it, means host-to-device, vendor request, device recipient.
        /// </summary>
        const byte REQ_DEVICE_TO_HOST = 0x80;
        const byte REQ_STANDARD = 0x00;
        const byte REQ_CLASS = 0x20;
        const byte REQ_VENDOR = 0x40;
        const byte REQ_DEVICE = 0x00;
        const byte REQ_INTERFACE = 0x01;
        const byte REQ_ENDPOINT = 0x02;
        const byte REQ_OTHER = 0x03;

        // Internal Constants
        const byte VR_ANCHOR_DLD = 0xA0;								//used for hex file downloads
        /// <summary>
        /// Standard USB descriptor type codes, passed as the type argument of GetDescriptor.
        /// </summary>
        const byte DEVICE_TYPE1 = 0x01;
        const byte CONFIG_TYPE2 = 0x02;
        const byte STRING_TYPE3 = 0x03;
        const byte IFACE_TYPE4 = 0x04;
        const byte ENDPNT_TYPE5 = 0x05;
        const byte DEVQUAL_TYPE6 = 0x06;
        const byte OTHERSPEED_TYPE7 = 0x07;

        // image sensor registers
        public const byte IMAGE_SENSOR_SHUTTER_WIDTH_LOWER = 0x09;
        /// <summary>
        /// Sensor register addresses written through ImageSensorRegisterWrite. SetExposure writes
        /// the shutter-width register and SetGlobalGain the global gain register.
        /// </summary>
        public const byte IMAGE_SENSOR_RESET = 0x0D;
        public const byte IMAGE_SENSOR_GLOBAL_GAIN = 0x35;
        public const byte IMAGE_SENSOR_GREEN1_GAIN = 0x2B;
        public const byte IMAGE_SENSOR_BLUE_GAIN = 0x2C;
        public const byte IMAGE_SENSOR_RED_GAIN = 0x2D;
        public const byte IMAGE_SENSOR_GREEN2_GAIN = 0x2E;

        /// <summary>
        /// Upper exposure bound offered to callers; SetExposure itself writes whatever value it
        /// receives.
        /// </summary>
        public const int MAX_IMAGE_SENSOR_EXPOSURE = 1943;
        /// <summary>
        /// MAX_ANALOG_GAIN * 3 = 96 is the fixed analog part SetGlobalGain uses above value 41.
        /// MAX_DIGITAL_GAIN = 30720 equals the digital part it computes for the top value 161: (161
        /// - 41) * 256.
        /// </summary>
        const UInt16 MAX_ANALOG_GAIN = 32;
        const UInt16 MAX_DIGITAL_GAIN = 7680 * 4;

        /// <summary>
        /// The gain parameter runs from 1 to 161. GainMultiplier maps 1 to 1.0 and 161 to 8 + 120 =
        /// 128.
        /// </summary>
        public const int MAX_GLOBAL_GAIN_PARAMETER_VALUE = 161;
        public const int RECOMMENDED_MIN_GLOBAL_GAIN_PARAMETER_VALUE = 1;

        internal static SyroVik_UtilityForm utilForm;

        // Properties

        public string HexPath
        {
          // StreamReader resolves a relative path here against the process's current directory
          // when HexFileDownload opens it.
          get { return strM600HexPathFile; }
          set { strM600HexPathFile = value; }
        }

        /// <summary>
        /// pid and vid are stored as int and narrowed here, so only their low 16 bits are reported.
        /// </summary>
        public UInt16 ProductID { get { return (UInt16)pid; } }
        public UInt16 VendorID { get { return (UInt16)vid; } }
        public string ProductName { get { return m_strProduct; } }



        // Constructors

        public SyroVik(int vid, int pid, int frameWidthPixels, int frameHeightPixels)
        {
            // Builds VideoParameters from a fixed four-byte frame delimiter and the given size,
            // then connects exactly as the other constructor does.
            Trace.WriteLine("syrovik line 220 ctor");
            VideoParameters vp = new VideoParameters
            {
                frameDelimiter = new byte[] { 0x01, 0xFE, 0x00, 0xFF },
                width = frameWidthPixels,
                height = frameHeightPixels
            };

            SyroVik_Init(vid, pid, vp);
        }

        /// <summary>
        /// Takes caller-supplied VideoParameters and connects through SyroVik_Init.
        /// </summary>
        public SyroVik(int vid, int pid, VideoParameters vp)
        {
            Trace.WriteLine("syrovik line 241 ctor");
            SyroVik_Init(vid, pid, vp);

        }

        /// <summary>
        /// Sets the interface and pipe selection first, because ConnectToUSBDevice reads
        /// altInterfaceNum and pipeIndex to choose the setting and query the pipe.
        /// </summary>
        private void SyroVik_Init(int vid, int pid, VideoParameters vp)
        {
            this.vid = vid;
            this.pid = pid;
            this.vp = vp;

            altInterfaceNum = 3;
            pipeID = 0x82;
            pipeIndex = 0;
            Trace.WriteLine("SyroVik.SyroVik_Init line 259 prior to Connect");

            ConnectToUSBDevice();
        }

        /// <summary>
        /// Opens the device matching vid and pid, builds both controllers on it, selects the
        /// alternate setting and queries the pipe. Each step runs only if the earlier ones
        /// succeeded, through the short-circuit on success, so a missing device never dereferences
        /// the null usbCoreFuncs. The outcome stays in the local success. On failure the
        /// constructor still returns, and usbCoreFuncs and the controllers stay null.
        /// </summary>
        private void ConnectToUSBDevice()
        {
            bool success = true;
            if (GetDeviceInfo(out deviceInfo))
            {
                usbCoreFuncs = new UsbK(deviceInfo);
                m_i2cControl = new I2C_Control(usbCoreFuncs);
                m_MT9P031_Control = new MT9P031_Control(usbCoreFuncs);
            }
            else
            {
                success = false;
            }

            if (!success || !usbCoreFuncs.SetCurrentAlternateSetting(altInterfaceNum))
            {
                success = false;
            }

            if (!success || !GetPipeInfo(out pipeInfo))
            {
                success = false;
            }
        }
        #region IDisposeable
        /// <summary>
        /// Passes false, so the reader thread is not joined, yet the USB handle below is still
        /// freed.
        /// </summary>
        ~SyroVik()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, a live reader is told to cancel and then joined before the handle
        /// is freed, so ReadStream is not left running on a freed handle. Join blocks until the
        /// thread notices Cancel. On the UsbK object, Free runs before Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                if (readISOStreamThread != null)
                {
                    if (readISOStreamThread.IsAlive)
                    {
                        readISOStream.Cancel = true;
                        readISOStreamThread.Join();
                    }
                }
            }

            // Runs on both paths. The null check matters because a failed connect leaves
            // usbCoreFuncs null.
            if (usbCoreFuncs != null)
            {
                usbCoreFuncs.Free();
                usbCoreFuncs.Dispose();
            }
            _disposed = true;
        }
        #endregion IDisposeable

        /// <summary>
        /// Forwards to the active reader. With no reader yet it returns false and a one-byte
        /// buffer, so callers must check the result before using the data.
        /// </summary>
        public bool GetLatest24bppBuffer(out byte[] buffer)
        {
            if (readISOStream != null)
            {
                return readISOStream.GetLatest24bppBuffer(out buffer);
            }
            else
            {
                buffer = new byte[1];
                return false;
            }
        }

        public bool ISOStreamStart()
        {
            WINUSB_PIPE_INFORMATION pipeInfo;

            // A reader still running from an earlier start is stopped and joined first, so only
            // one thread reads the pipe.
            if ((readISOStreamThread != null) && readISOStreamThread.IsAlive)
            {
                readISOStream.Cancel = true;
                readISOStreamThread.Join();
            }

            // Reselects the alternate setting before each start. Whether the start fails is
            // decided by QueryPipe below.
            usbCoreFuncs.SetCurrentAlternateSetting(altInterfaceNum);

            // Each reader gets its own VideoParameters with the stored width and height. The
            // frameDelimiter array is assigned, not copied, so every reader shares it with vp.
            VideoParameters vpara = new VideoParameters
            {
                width = this.vp.width,
                height = this.vp.height,
                frameDelimiter = this.vp.frameDelimiter
            };

            readISOStream = new ReadISOStream(vpara);

            if (!usbCoreFuncs.QueryPipe(altInterfaceNum, pipeIndex, out pipeInfo))
            {
                return false;
            }

            // The lambda captures the local pipeInfo that QueryPipe just filled and passes it by
            // ref to ReadStream on the new thread.
            readISOStreamThread = new Thread(() => readISOStream.ReadStream(usbCoreFuncs, ref pipeInfo));
            if (readISOStreamThread == null)
            {
                return false;
            }

            // As a background thread it does not keep the process alive. ISOStreamStop only sets
            // Cancel and does not wait; Dispose and the next ISOStreamStart join.
            readISOStreamThread.IsBackground = true;
            readISOStreamThread.Priority = ThreadPriority.Highest;
            readISOStreamThread.Start();
            return true;
        }

        /// <summary>
        /// Only flags the reader; its thread ends by itself once ReadStream sees Cancel. Does
        /// nothing if no stream was ever started.
        /// </summary>
        public void ISOStreamStop()
        {
            if (readISOStream != null)
            {
                readISOStream.Cancel = true;
            }            
        }

        /// <summary>
        /// Returns false and leaves numBytesReceived unchanged when no reader exists. Otherwise it
        /// returns the reader's result and count.
        /// </summary>
        public bool GetNumBytesReceived(ref ulong numBytesReceived)
        {
            if (readISOStream == null)
            {
                return false;
            }
            return readISOStream.GetNumBytesReceived(ref numBytesReceived);
        }

        public void ResetNumBytesReceived()
        {
            if (readISOStream != null)
            {
                readISOStream.ResetNumBytesReceived();
            }
        }

        /// <summary>
        /// Sets the transfer-timeout policy on endpoint 0x82 in three steps. It reads the current
        /// value into a buffer seeded with -1, writes the new value, then reads back into a buffer
        /// seeded with -2. The read-back value is not compared with the request, so true means only
        /// that all three calls succeeded. valueLen is reset before the second read because
        /// GetPipePolicy takes it by ref.
        /// </summary>
        private bool SetPipeTimeout(int pipeTimeoutMilliseconds)
        {
            int[] value = { -1 };
            int valueLen = Marshal.SizeOf(typeof(Int32));

            if (!usbCoreFuncs.GetPipePolicy(pipeID, (int)PipePolicyType.PIPE_TRANSFER_TIMEOUT, ref valueLen, value))
            {
                return false;
            }

            value[0] = pipeTimeoutMilliseconds;
            if (!usbCoreFuncs.SetPipePolicy(pipeID, (int)PipePolicyType.PIPE_TRANSFER_TIMEOUT,
                                        Marshal.SizeOf(typeof(Int32)), value))
            {
                return false;
            }

            value[0] = -2;
            valueLen = Marshal.SizeOf(typeof(Int32));
            if (!usbCoreFuncs.GetPipePolicy(pipeID, (int)PipePolicyType.PIPE_TRANSFER_TIMEOUT, ref valueLen, value))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a fresh device list and walks it, returning the first entry whose Pid and Vid
        /// equal the stored ones. MoveNext overwrites deviceInfo each step, so on success it holds
        /// the matching entry. A failed Count, an empty list or no match gives a default handle and
        /// false.
        /// </summary>
        private bool GetDeviceInfo(out KLST_DEVINFO_HANDLE deviceInfo)
        {
            int itemsCount = 0;
            deviceList = new LstK(KLST_FLAG.NONE);
            System.Diagnostics.Trace.WriteLine(String.Format("syrovik.GetDeviceInfo line 535 pid = {0:X4} and vid = {1:X4} list = {2}", pid, vid, this.deviceList));
            if (deviceList.Count(ref itemsCount) && itemsCount > 0)
            {
                Trace.WriteLine("GetDeviceInfo line 538 passed conditional");
                while (deviceList.MoveNext(out deviceInfo))
                {
                    Trace.WriteLine("GetDeviceInfo line 541 inside while");
                    if (pid == deviceInfo.Common.Pid && vid == deviceInfo.Common.Vid)
                    {
                        return true;
                    }
                }
            }
            deviceInfo = new KLST_DEVINFO_HANDLE();
            return false;
        }

        /// <summary>
        /// On success pipeInfo describes pipe pipeIndex of alternate setting altInterfaceNum. On
        /// failure it is a default struct.
        /// </summary>
        private bool GetPipeInfo(out WINUSB_PIPE_INFORMATION pipeInfo)
        {
            if (usbCoreFuncs.QueryPipe(altInterfaceNum, pipeIndex, out pipeInfo))
            {
                return true;
            }

            pipeInfo = new WINUSB_PIPE_INFORMATION();
            return false;
        }

        /// <summary>
        /// Initialize the device list from existing plugged devices
        /// </summary>
        public List<string> GetDeviceDescriptionList()
        {
            KLST_DEVINFO_HANDLE deviceInfo;
            int itemsCount = 0;
            // Each call returns a new list with one DeviceDesc per listed device, in list order.
            // With no devices the list is empty.
            deviceList = new LstK(KLST_FLAG.NONE);
            deviceDescriptions = new List<string>();
            Trace.WriteLine("libUSB.GetDeviceDescriptionList line 587");
            if (deviceList.Count(ref itemsCount) && itemsCount > 0)
            {
                while (deviceList.MoveNext(out deviceInfo))
                {
                    deviceDescriptions.Add(deviceInfo.DeviceDesc);
                }
            }
            return deviceDescriptions;
        }


        /// <summary>
        /// Loads a hex image into the board's RAM. It writes 0x01 to CPUCS to hold the CPU in
        /// reset, parses the file into m_au8HexDownload, sends the image in chunks of up to 2048
        /// bytes, then writes 0x00 to CPUCS to release it. Every write is vendor request
        /// VR_ANCHOR_DLD with the target RAM address in Value. A path shorter than four characters
        /// returns before any of this, so the board is not reset.
        /// </summary>
        private unsafe void HexFileDownload()
        {
            int i=0;
            string strLine = string.Empty;
            int iXferd;
            WINUSB_SETUP_PACKET Pkt;
            UInt16 u16Addr = 0;
            UInt16 u16Len = 0;
            UInt16 u16MaxLen = 2048;

            Trace.WriteLine("HexFileDownload()");

            if (strM600HexPathFile.Length < 4)
            {
                return;
            }

            // The buffer is filled with 0xFF, not zero, so gaps between hex records are sent as
            // 0xFF.
            m_au8HexDownload = new byte[16384];
            m_u16EndAddr = 0; //set to high address in hex file

            //set buffer to zero
            for (i = 0; i < 16384; i++)
            {
                m_au8HexDownload[i] = 0xFF;
            }

            Trace.WriteLine("HexFileDownload()..............");
            Trace.WriteLine(strM600HexPathFile);

            //place 8051 in reset
            //send 0x1 to address CPUCS (0xE600) to reset CPU

            Pkt.RequestType = REQ_VENDOR; // Direction from computer to device
            Pkt.Request = VR_ANCHOR_DLD; //Request is write to RAM
            Pkt.Index = 0; // No Index required for this write
            Pkt.Value = 0xE600; //Address CPUCS for reset
            Pkt.Length = 1;
            // Byte 0 doubles as the one-byte reset payload. It is set before parsing, so a record
            // at address 0 overwrites it before the image is sent.
            m_au8HexDownload[0] = 0x01; //set au8HexBuf[0] with data lenght

            // Each transfer pins m_au8HexDownload with fixed while the board reads from it.
            fixed (byte* pHexDownload = m_au8HexDownload)
            {
                if (usbCoreFuncs.ControlTransfer(
                    Pkt,
                    (IntPtr)pHexDownload,
                    1,
                    out iXferd,
                    IntPtr.Zero))
                {
                    Trace.WriteLine("HexFileDownload(): 8051 placed in reset.");
                }
                else
                {
                    Trace.WriteLine("HexFileDownload(): FAILED to place 8051 in reset.");
                }
            }

            // Read hex file (intel format) m_au8HexDownload[16384]
            StreamReader file = new StreamReader(strM600HexPathFile);
            // The reader is closed even if a malformed line makes HexLineParse throw. That
            // exception still leaves this method after the reset write, with the CPU held in
            // reset.
            try
            {
                while ((strLine = file.ReadLine()) != null)
                {
                    HexLineParse(strLine);
                }
            }
            finally
            {
                file.Close();
            }

            //Send m_au8HexDownload to device!
            bool imageSent = true;
            // Worked example with m_u16EndAddr = 5000: chunks of 2048 bytes go at 0 and at 2048.
            // At 4096, 4096 + 2048 > 5000, so u16Len and u16MaxLen become 904 and u16Addr ends at
            // 5000. An image with end address 0 sends no chunks but still attempts the release.
            u16Len = 2048;
            u16Addr = 0;

            while (u16Addr < m_u16EndAddr)
            {

                Pkt.RequestType = REQ_VENDOR; // Direction from computer to device
                Pkt.Request = VR_ANCHOR_DLD; //Request is write to RAM
                Pkt.Index = 0; // No Index required for this write
                // u16MaxLen is also the step added to u16Addr. Shrinking it here makes the last
                // step land exactly on m_u16EndAddr, which ends the loop.
                if (u16Addr + u16MaxLen > m_u16EndAddr)
                {
                    //last packet.  Fewer than 2048 bytes to send
                    u16Len = (UInt16)(m_u16EndAddr - u16Addr);
                    u16MaxLen = u16Len;
                }

                Pkt.Length = u16Len;
                Pkt.Value = u16Addr; //Address to load m_au8HexDownload in FX2LP

                fixed (byte* pHexDownload = m_au8HexDownload)
                {
                    // imageSent accumulates with &=, so one failed chunk makes it false while the
                    // remaining chunks are still sent.
                    imageSent &= usbCoreFuncs.ControlTransfer(Pkt, (IntPtr)(pHexDownload + u16Addr), u16Len, out iXferd, IntPtr.Zero);
                }
                u16Addr += u16MaxLen;

            }

            Pkt.RequestType = REQ_VENDOR; // Direction from computer to device
            Pkt.Request = VR_ANCHOR_DLD; //Request is write to RAM
            Pkt.Index = 0; // No Index required for this write
            Pkt.Value = 0xE600; //Address CPUCS for reset
            Pkt.Length = 1;
            m_au8HexDownload[0] = 0x00; //set au8HexBuf[0] with data lenght

            // A failed chunk leaves the 8051 in reset rather than run a partial image.
            fixed (byte* pHexDownload = m_au8HexDownload)
            {
                if (imageSent && usbCoreFuncs.ControlTransfer(
                    Pkt,
                    (IntPtr)pHexDownload,
                    1,
                    out iXferd,
                    IntPtr.Zero))
                {
                    m_hexFileLoaded = true;
                    Trace.WriteLine("HexFileDownload(): Released 8051 from reset.");
                }
                else
                {
                    Trace.WriteLine("HexFileDownload(): FAILED to release 8051 from reset.");
                }
            }
        }

        /// <summary>
        /// Parses one hex record of the form :LLAAAATT followed by LL data byte pairs, writing the
        /// bytes from address AAAA onward into m_au8HexDownload. Example: :03001000AABBCC writes
        /// three bytes at 0x0010-0x0012 and raises m_u16EndAddr to 0x0013 if it was lower. Empty
        /// lines and lines not starting with a colon are skipped, and the trailing checksum is not
        /// read. Bad hex digits or a short line throw from Parse or Substring, and an address past
        /// 16383 throws on the array index.
        /// </summary>
        private void HexLineParse(string strLine) 
        {
            int i = 0;
            int u16DataSize;
            UInt16 u16Addr;
            int iRecordType;
            int iData;
            if(strLine.Length == 0 || strLine.Substring(0,1) != ":")
            {
                return;
            }

            u16DataSize = int.Parse(strLine.Substring(1,2), NumberStyles.HexNumber);
            u16Addr = UInt16.Parse(strLine.Substring(3,4), NumberStyles.HexNumber);
            iRecordType = int.Parse(strLine.Substring(7,2), NumberStyles.HexNumber);

            // A type 1 record returns without writing anything, and the caller keeps reading later
            // lines. Any other non-zero type is logged, and its bytes are still written as data.
            if(iRecordType != 0)
            {
                if( iRecordType == 1 )
                {
                    return;
                }

                // spew to log but keep going
                Trace.WriteLine(string.Format("Bad record type  {0}", strLine));
            }

            i = 0;
            int iPos = 9;
            while( i < u16DataSize)
            {
                //get the data from the line
                iData = int.Parse(strLine.Substring(iPos,2), NumberStyles.HexNumber);
                m_au8HexDownload[u16Addr] = (byte)iData;
                u16Addr++;
                iPos += 2;
                i++;
            }

            // m_u16EndAddr only grows, so it ends as one past the highest byte of any record,
            // whatever order the records come in.
            if(u16Addr > m_u16EndAddr)
            {
                m_u16EndAddr = u16Addr;
            }
        }

        /// <summary>
        /// Handles a newly reported device. It takes the VID from the four hex digits after vid_ in
        /// DevicePath and ignores any device whose VID is not VID_CYPRESS. It then binds
        /// usbCoreFuncs and both controllers to this device and reads the PID from SymbolicLink the
        /// same way. The development PID triggers a firmware download and returns. Any other PID
        /// has its device descriptor read and its manufacturer, product and serial strings fetched.
        /// </summary>
        public void DeviceAdded(KLST_DEVINFO_HANDLE deviceInfo)
        {
            #region define
            byte u8DescriptorType;
            byte u8DescriptorIndex;

            DEVICE_DESCRIPTOR_STRUCT deviceDescriptor;
            int u32BytesRet = 0;
            int iTransferLen = 49;
            int iBufferLen = 100;
            byte[] au8Buff = new byte[iBufferLen];

            string strDevPath;

            UInt16 u16Vid;
            UInt16 u16Pid;
            int i;
            #endregion define

            System.Diagnostics.Trace.WriteLine("DeviceAdded()");

            deviceDescriptor = new DEVICE_DESCRIPTOR_STRUCT();
            u8DescriptorType = DEVICE_TYPE1;
            u8DescriptorIndex = 0;
            m_strManufacter = string.Empty;
            m_strProduct = string.Empty;
            m_strSerialNumber = string.Empty;

            // open Lumascope 600 video
            // Check if it is the right VID device

            i = deviceInfo.DevicePath.IndexOf("vid_");
            // Example: a path containing vid_04b4 yields 0x04B4, which passes the check below.
            u16Vid = UInt16.Parse(deviceInfo.DevicePath.Substring(i + 4, 4), NumberStyles.HexNumber);
            if (VID_CYPRESS != u16Vid)
            {
                return;
            }

            usbCoreFuncs = new UsbK(deviceInfo);

            m_i2cControl = new I2C_Control(usbCoreFuncs);
            m_MT9P031_Control = new MT9P031_Control(usbCoreFuncs);

            strDevPath = deviceInfo.SymbolicLink;
            i = strDevPath.IndexOf("pid_");
            u16Pid = UInt16.Parse(strDevPath.Substring(i + 4, 4), NumberStyles.HexNumber);


            if (u16Pid == PID_FX2_DEV)
            {
                m_strUsbName = "FX2 Development board";
                HexFileDownload();
                return;
            }


            u8DescriptorType = DEVICE_TYPE1;
            u8DescriptorIndex = 0;
            // Requests up to iTransferLen (49) bytes into the 100-byte buffer. ByteArrayTranslate
            // then reads only the first 18 bytes, the standard device descriptor.
            usbCoreFuncs.GetDescriptor(u8DescriptorType, u8DescriptorIndex, iTransferLen, au8Buff, iBufferLen, out u32BytesRet);
            deviceDescriptor.ByteArrayTranslate(au8Buff);

            u8DescriptorIndex = deviceDescriptor.u8ManufacturerIX;
            // The type is switched to string descriptors once here and reused for the product and
            // serial reads below.
            u8DescriptorType = STRING_TYPE3;

            if (u8DescriptorIndex != 0)
            {
                if (false != usbCoreFuncs.GetDescriptor(u8DescriptorType, u8DescriptorIndex, iTransferLen, au8Buff, iBufferLen, out u32BytesRet))
                {
                    // A string descriptor is a length byte and a type byte followed by UTF-16LE
                    // text, hence the offset 2 and u32BytesRet - 2. Example: 10 bytes returned
                    // decode as 4 characters.
                    m_strManufacter = Encoding.Unicode.GetString(au8Buff, 2, u32BytesRet - 2);
                }

            }

            // Read product information
            u8DescriptorIndex = deviceDescriptor.u8ProductIX;
            if (u8DescriptorIndex != 0)
            {
                iBufferLen = 100;
                u32BytesRet = 0;
                if (false != usbCoreFuncs.GetDescriptor(u8DescriptorType, u8DescriptorIndex, iTransferLen, au8Buff, iBufferLen, out u32BytesRet))
                {
                    m_strProduct = Encoding.Unicode.GetString(au8Buff, 2, u32BytesRet - 2);
                }
            }

            u8DescriptorIndex = deviceDescriptor.u8SerialNumberIX;
            if (u8DescriptorIndex != 0)
            {
                iBufferLen = 100;
                u32BytesRet = 0;
                if (false != usbCoreFuncs.GetDescriptor(u8DescriptorType, u8DescriptorIndex, iTransferLen, au8Buff, iBufferLen, out u32BytesRet))
                {
                    m_strSerialNumber = Encoding.Unicode.GetString(au8Buff, 2, u32BytesRet - 2);
                }
            }
        }

        /// <summary>
        /// Mirrors the 18-byte USB device descriptor with Pack = 1. ByteArrayTranslate fills it
        /// field by field from a raw buffer instead of marshalling it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct DEVICE_DESCRIPTOR_STRUCT
        {
            public byte u8Length;
            public byte u8DescriptorType;
            public UInt16 bcdUSB;
            public byte u8DeviceClass;
            public byte u8DeviceSubClass;
            public byte u8DeviceProtocol;
            public byte u8MaxPacketSize0;
            public UInt16 u16VendorID;
            public UInt16 u16ProductID;
            public UInt16 bcdRelease;
            public byte u8ManufacturerIX;
            public byte u8ProductIX;
            public byte u8SerialNumberIX;
            public byte u8NumConfigurations;
            /// <summary>
            /// 16-bit fields are read little-endian, low byte first. For example, bytes 8 and 9
            /// holding 0xB4 and 0x04 give u16VendorID 0x04B4. The buffer must hold at least 18
            /// bytes or indexing throws.
            /// </summary>
            public void ByteArrayTranslate(byte[] au8Buff)
            {
                this.u8Length = au8Buff[0];
                this.u8DescriptorType = au8Buff[1];
                this.bcdUSB = (UInt16)((au8Buff[3] << 8) + au8Buff[2]);
                this.u8DeviceClass = au8Buff[4];
                this.u8DeviceSubClass = au8Buff[5];
                this.u8DeviceProtocol = au8Buff[6];
                this.u8MaxPacketSize0 = au8Buff[7];
                this.u16VendorID = (UInt16)((au8Buff[9] << 8) + au8Buff[8]);
                this.u16ProductID = (UInt16)((au8Buff[11] << 8) + au8Buff[10]);
                this.bcdRelease = (UInt16)((au8Buff[13] << 8) + au8Buff[12]);
                this.u8ManufacturerIX = au8Buff[14];
                this.u8ProductIX = au8Buff[15];
                this.u8SerialNumberIX = au8Buff[16];
                this.u8NumConfigurations = au8Buff[17];
            }
        }

        /// <summary>
        /// Sends three single-byte I2C writes to the LED controller address: 0xFF, then the LED ID,
        /// then the brightness, with a 10 ms pause after each. It returns true without looking at
        /// the writes.
        /// </summary>
        public bool LedControllerWrite(byte ledId, byte brightness)
        {
            int iData = 0x0FF;
            m_i2cControl.WriteOneByte(I2C_Control.LED_I2C_ADDRESS, iData);
            Thread.Sleep(10);
            iData = ledId;
            m_i2cControl.WriteOneByte(I2C_Control.LED_I2C_ADDRESS, iData);
            Thread.Sleep(10);
            iData = brightness;
            m_i2cControl.WriteOneByte(I2C_Control.LED_I2C_ADDRESS, iData);
            Thread.Sleep(10);
            return (true);
        }


        /// <summary>
        /// Takes the speed number provided by the user interface and returns
        /// a description (pixel clock frequency) used to generate PLL parameters.
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        public static string GetPixelClockDescription(int speed)
        {
            // speed indexes the text table directly; an index outside it throws
            // IndexOutOfRangeException.
            return MT9P031_Const.AptinaPixelClockTextValues[speed];
        }

        public static int GetPixelClockDescriptionCount()
        {
            // Gives callers the valid speed range: 0 up to this count minus one.
            return MT9P031_Const.AptinaPixelClockTextValues.Length;
        }

        /// <summary>
        /// Takes a speed number and sets the pixel clock on the image sensor.
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        public bool SetImageSensorPixelClockFrequency(int speed)
        {
            System.Diagnostics.Trace.WriteLine(String.Format(
                "Changing the image sensor PLL to {0} ...",
                MT9P031_Const.AptinaPixelClockTextValues[speed])
                );
            // AptinaPixelClockSettings holds two words per speed, so speed 3 reads entries 6 and
            // 7. The first word packs the m factor above the PLL_m_Factor_os8 shift and the n
            // divider in its low byte. The second word is used as the p1 divider unchanged.
            UInt16 pllConfig1 = MT9P031_Const.AptinaPixelClockSettings[speed * 2];
            UInt16 pllConfig2 = MT9P031_Const.AptinaPixelClockSettings[(speed * 2) + 1];
            System.Diagnostics.Trace.WriteLine(String.Format(
                    "Selected PLL values: 0x{0:X04} and 0x{1:X04}.",
                    pllConfig1, pllConfig2)
            );

            UInt16 mfactor = (UInt16)(pllConfig1 >> MT9P031_Const.PLLConfig1.PLL_m_Factor_os8);
            UInt16 ndivider = (UInt16)(pllConfig1 & 0xFF);
            UInt16 p1Divider = pllConfig2;

            PLL_Parameters pllParameters = new PLL_Parameters(
                mfactor, ndivider, p1Divider);
            bool retVal = m_MT9P031_Control.SetPLLParameters(pllParameters);

            System.Diagnostics.Trace.WriteLine(String.Format(
                "Wrote WORD to image sensor.  m_factor = 0x{0:X04}, n_divider = 0x{1:X04}, p1_divider = 0x{2:X04}, result = {3}.",
                    mfactor, ndivider, p1Divider, retVal)
            );

            return retVal;
        }

        /// <summary>
        /// Formats the exposure time for the given pixel clock index and row time.
        /// </summary>
        /// <param name="clockSpeedIndex">Index of the image sensor pixel clock.</param>
        /// <param name="rowtime">Typically the exposure of the image sensor.</param>
        /// <returns></returns>
        public static string GetExposureMultiplierText(int clockSpeedIndex, int rowtime)
        {
            // The exposure text is rowtime times the per-clock multiplier, with three decimals.
            // ExposureTimeMilliseconds returns the same product unformatted.
            return string.Format("{0:F3}", rowtime * MT9P031_Const.ExposureMultiplier[clockSpeedIndex]);
        }

        public static double ExposureTimeMilliseconds(int clockSpeedIndex, int rowtime)
        {
            return rowtime * MT9P031_Const.ExposureMultiplier[clockSpeedIndex];
        }

        public bool ImageSensorRegisterWrite(UInt16 registerId, UInt16 value)
        {
            // registerId is narrowed to byte, so only its low 8 bits select the register: 0x135
            // would address 0x35.
            bool retVal = m_MT9P031_Control.WriteWord16((byte)registerId, value);

            System.Diagnostics.Trace.WriteLine(String.Format(
                "Wrote WORD to image sensor.  Register = 0x{0:X02}, value = 0x{1:X02}, result = {2}.",
                    registerId, value, retVal)
            );

            return retVal;
        }

        public bool SetExposure(UInt16 exposure)
        {
            return ImageSensorRegisterWrite(
                SyroVik.IMAGE_SENSOR_SHUTTER_WIDTH_LOWER, exposure
            );
        }

        /// <summary>
        /// Maps the gain parameter to a multiplier in three linear bands. Up to 25 it steps by
        /// 0.125 from 1.0, so 25 gives 4.0. From 26 to 41 it steps by 0.25 from 4.0, so 41 gives
        /// 8.0. Above 41 it steps by 1 from 8, so 42 gives 9. value - 1 is computed as int, so 0
        /// gives 0.875 without wrapping.
        /// </summary>
        public static float GainMultiplier(ushort value)
        {
            float gain = 0.0f;

            if (value <= 25)
            {
                gain = 1.0f + ((value - 1) * 0.125f);
            }
            else if (value > 25 && value <= 41)
            {
                gain = 4.0f + ((value - 25) * 0.25f);
            }
            else
            {
                gain = 8 + (value - 41);
            }

            return gain;
        }

        public static double GetExposureMultiplier(int clock_speed)
        {
            return MT9P031_Const.ExposureMultiplier[clock_speed];
        }

        /// <summary>
        /// value is passed by ref so the read result lands in the caller's variable. Its contents
        /// after a failed read depend on ReadWord16.
        /// </summary>
        public bool ImageSensorRegisterRead(UInt16 registerId, ref UInt16 value)
        {
            bool retVal = m_MT9P031_Control.ReadWord16((byte)registerId, ref value);

            System.Diagnostics.Trace.WriteLine(String.Format(
                "Read WORD from image sensor.  Register = 0x{0:X02}, value = 0x{1:X02}, result = {2}.",
                    registerId, value, retVal));

            return retVal;
        }

        /// <summary>
        /// Sets global gain using settings described in page 33 of the datasheet.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool SetGlobalGain(UInt16 value)
        {
            // Builds the global gain register word from the same 1-161 parameter as
            // GainMultiplier, in three bands. Up to 25 the word is value - 1 + 8, so 1 gives 8 and
            // 25 gives 32. From 26 to 41 it is value - 26 + 17 plus bit 6 (64), so 26 gives 81
            // (0x51) and 41 gives 96 (0x60).
            UInt16 g_gain = 0;
            if (value > 41)
            {
                // Example: 42 gives 256 + 96 = 352 (0x160), and 161 gives 30720 + 96 = 30816
                // (0x7860). Bit 6 is already set by 96, so the OR below does not change these. The
                // UInt16 cast wraps once value - 41 reaches 256, that is from 297 up.
                UInt16 digitalGain = value;
                UInt16 analogGain = (UInt16)((MAX_ANALOG_GAIN * 2) + (MAX_ANALOG_GAIN));
                //analog gain * 3
                digitalGain -= 41;
                digitalGain = (UInt16)(digitalGain * 256);
                g_gain = digitalGain;
                g_gain += analogGain;
                g_gain |= 0x0040;
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "LEVEL 3: value = {0}, analogGain = {1}, digitalGain = {2}",
                    value, analogGain, digitalGain));
            }
            else if (value > 25 && value <= 41)
            {
                UInt16 analogGain = value;
                analogGain -= 26;
                //64(01000000) is bit 6 for 2 and 3 times analog gain
                analogGain += 17;
                analogGain += 64;
                g_gain |= analogGain;
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "LEVEL 2: value = {0}, analogGain = {1}", value, analogGain));
            }
            else
            {
                UInt16 analogGain = value;
                // UInt16 compound arithmetic is unchecked here, so value 0 wraps through 65535 and
                // ends as 7.
                analogGain -= RECOMMENDED_MIN_GLOBAL_GAIN_PARAMETER_VALUE;
                analogGain += 8;
                g_gain = analogGain;
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "LEVEL 1: value = {0}, analogGain = {1}", value, analogGain));
            }

            return ImageSensorRegisterWrite(SyroVik.IMAGE_SENSOR_GLOBAL_GAIN, g_gain);
        }

        /// <summary>
        /// Uses the same bands as GainMultiplier, computed in double and formatted with 3, 2 or 0
        /// decimals by band. For example, 1 gives 1.000, 26 gives 4.25 and 42 gives 9.
        /// </summary>
        public static string GetGainMultiplierText(UInt16 value)
        {
            double gain = 0.0;
            string retVal;

            if (value <= 25)
            {
                gain = 1.0 + ((value - 1) * 0.125);
                retVal = string.Format("{0:F3}", gain);
            }
            else if (value > 25 && value <= 41)
            {
                gain = 4.0 + ((value - 25) * 0.25);
                retVal = string.Format("{0:F2}", gain);
            }
            else
            {
                gain = 8 + (value - 41);
                retVal = string.Format("{0:F0}", gain);
            }

            return retVal;
        }

        /// <summary>
        /// Performs all image sensor settings for our preferred settings.
        /// </summary>
        public void InitImageSensor()
        {
            //"MT9P031 12-bit 12 MP CMOS image sensor (March 2009) Revision G"
            //(http://www.onsemi.com/pub_link/Collateral/MT9P031-D.PDF)
            //p. 101.  Recommended Register Settings "Revision 2" - "Preview" -  Updated: May 7 2010

            //write window and PLL config
            byte[] windowReg = { 0x02, 0x00, 0x03, 0x1E, 0x03, 0xFF, 0x03, 0xFF };     //row and column start and size from data sheet image sensor
            // Each array is passed to Write by ref as raw bytes for the register named in that
            // call.
            byte[] lockReg = { 0x00, 0x51 };
            byte[] normReg = { 0x00, 0x53 };
            byte[] pllConfigReg = { 0x1B, 0x01, 0x00, 0x0D };

            // Each write must succeed before the next one runs. The 0x0051 and 0x0053 writes to
            // the same target bracket the PLL config write, with 10 ms between steps. Failures
            // return silently, and InitBLC runs only after all four succeed.
            if (!m_MT9P031_Control.Write(MT9P031_Const.RowStart_reg1, ref windowReg))
            {
                return;
            }

            System.Threading.Thread.Sleep(10);
            if (!m_MT9P031_Control.Write(MT9P031_Const.PLLControl_reg16, ref lockReg))
            {
                return;
            }
            System.Threading.Thread.Sleep(10);

            if (!m_MT9P031_Control.Write(MT9P031_Const.PLLConfig1_reg17, ref pllConfigReg))
            {
                return;
            }

            System.Threading.Thread.Sleep(10);

            if (!m_MT9P031_Control.Write(MT9P031_Const.PLLControl_reg16, ref normReg))
            {
                return;
            }

            System.Threading.Thread.Sleep(10);

            // InitBLC's result is dropped, so InitImageSensor reports neither its own failures nor
            // those of InitBLC.
            InitBLC();
        }


        /// <summary>
        /// Initializes BLC writes prescribed in
        /// http://www.aptina.com/docs_landing/notes.jsp#TN-09-251.
        /// </summary>
        public bool InitBLC()
        {
            // All three writes are attempted even when an earlier one fails. retVal is true once
            // at least one succeeds, so true does not mean all three took.
            bool retVal = false;

            const byte REG_BLACK_LEVEL_CALIBRATION = 0x62;
            const byte REG_READ_MODE_2 = 0x20;
            const byte REG_ROW_BLACK_TARGET = 0x49;

            const ushort VAL_BLACK_LEVEL_CALIBRATION = 0x6000;
            const ushort VAL_READ_MODE_2 = 0x0040;
            const ushort VAL_ROW_BLACK_TARGET = 0x0000;

            //BlackLevelCalibration(a) = 15 LSB
            if (m_MT9P031_Control.WriteWord16(REG_BLACK_LEVEL_CALIBRATION, VAL_BLACK_LEVEL_CALIBRATION))
            {
                retVal = true;
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "Wrote 0x{0:X4} to Black_Level_Calibration register 0x{1:X4}.",
                        VAL_BLACK_LEVEL_CALIBRATION, REG_BLACK_LEVEL_CALIBRATION)
                );
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "Failed to write 0x{0:X4} to Black_Level_Calibration register 0x{1:X4} of the image sensor.",
                        VAL_BLACK_LEVEL_CALIBRATION, REG_BLACK_LEVEL_CALIBRATION)
                );
            }

            //bit 6 Black Level Drift 1:Enable, Read_Mode_2[6]
            if (m_MT9P031_Control.WriteWord16(REG_READ_MODE_2, VAL_READ_MODE_2))
            {
                retVal = true;
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "Wrote 0x{0:X4} to Read_Mode_2 register 0x{1:X2}.", VAL_READ_MODE_2, REG_READ_MODE_2)
                );
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "Failed to write 0x{0:X4} to Read_Mode_2 register 0x{1:X4} of the image sensor.", VAL_READ_MODE_2, REG_READ_MODE_2)
                );
            }

            //Row_Black_Target(t) Y_enable Sensitivity 0
            if (m_MT9P031_Control.WriteWord16(REG_ROW_BLACK_TARGET, VAL_ROW_BLACK_TARGET))
            {
                retVal = true;
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "Wrote 0x{0:X4} to Row_Black_Target register 0x{1:X2}.", VAL_ROW_BLACK_TARGET, REG_ROW_BLACK_TARGET)
                );
            }
            else
            {
                System.Diagnostics.Trace.WriteLine(String.Format(
                    "Failed to write 0x{0:X4} to Row_Black_Target register 0x{1:X4} of the image sensor.", VAL_ROW_BLACK_TARGET, REG_ROW_BLACK_TARGET)
                );
            }
            return retVal;
        }

        /// <summary>
        /// Writes the requested window, then reads it back. It returns true only if the write
        /// succeeded and GetWindowSize compares equal to the element sent, using ==. The
        /// description, such as 640 x 480 = 307200, travels in the element.
        /// </summary>
        public bool SetWindowSize(int width, int height)
        {
            bool retVal = false;
            string description = String.Format(
                "{0} x {1} = {2}", width, height, (width * height));
            MT9P031_Const.WindowSizeElement windowSizeElement = new MT9P031_Const.WindowSizeElement(width, height, description);

            if (m_MT9P031_Control.SetWindowSize(windowSizeElement))
            {
                if (m_MT9P031_Control.GetWindowSize() == windowSizeElement)
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Square window: 1024 gives 1024 x 1024 = 1048576. The rest is the same write-and-verify
        /// as the two-argument overload.
        /// </summary>
        public bool SetWindowSize(int pixelCountSide)
        {
            bool retVal = false;

            int width = pixelCountSide;
            int height = pixelCountSide;
            string description = String.Format(
                "{0} x {1} = {2}", width, height, (width * height));
            MT9P031_Const.WindowSizeElement windowSizeElement = new MT9P031_Const.WindowSizeElement(width, height, description);

            if (m_MT9P031_Control.SetWindowSize(windowSizeElement))
            {
                if (m_MT9P031_Control.GetWindowSize() == windowSizeElement)
                {
                    retVal = true;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Each of these wraps usbCoreFuncs in a new KUsbClass per call, so nothing is kept between
        /// calls. They use whatever handle usbCoreFuncs holds at that moment, including one
        /// DeviceAdded has since replaced.
        /// </summary>
        public bool StartStreaming()
        {
            KUsbClass usb = new KUsbClass(usbCoreFuncs);
            return usb.StartStreaming();
        }

        public bool StopStreaming()
        {
            KUsbClass usb = new KUsbClass(usbCoreFuncs);
            return usb.StopStreaming();
        }

        public bool GetFx2FirmwareVersion(out short firmwareVersionWord)
        {
            KUsbClass usb = new KUsbClass(usbCoreFuncs);
            return usb.GetFx2FirmwareVersion(out firmwareVersionWord);
        }

        public bool InitializeGPIF()
        {
            KUsbClass usb = new KUsbClass(usbCoreFuncs);
            return usb.InitGPIF_FIFOs();
        }

    }
}
