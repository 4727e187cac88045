using System;
using System.Linq;
using System.Runtime.InteropServices;
using libusbK;
using System.ComponentModel;

namespace SyroVik_ns
{
  /// <summary>
  /// Wraps one opened UsbK handle. Every method is a single blocking control or pipe transfer on
  /// that handle and reports success as a bool rather than throwing.
  /// </summary>
  class KUsbClass
  {
    // DecHex – https://www.rapidtables.com/convert/number/decimal-to-hex.html
    // HexDec - https://www.rapidtables.com/convert/number/hex-to-decimal.html

    #region REQUEST TYPE constants (dHex 0-64)

    public const byte
      REQ_HOST_TO_DEVICE = 0,    //     dHex = 128 + 0:  0 == RequestType  (used in: SET_CPU_RESET_STATE_Downloaded, DOWNLOAD_Firmware_To_Device)
      REQ_DEVICE_TO_HOST = 128 + 0;   //     dHex = 128 + 0: 128 == RequestType (via LIBUSB ENUM for whole Request)

    public const byte
      REQ_STANDARD = 0,      //       dHex = 128 + + == X 0  == RT (for Standard dev req)
      REQ_CLASS = 1 * 32,    //       dHex = 128 + X32 == 32 == RT (for Class-specific req to endpt)
      REQ_VENDOR = 2 * 32;   //       dHex = 128 + X64 == 64 == RT (Vendor-specific: SET_CPU_RESET_STATE_Downloaded, DOWNLOAD_Firmware_To_Device)

    public const byte
      REQ_DEVICE = 0,   //                               dHex = 128 + 0:  0 == Index
      REQ_INTERFACE = 1,  //                             dHex = 128 + 1:  1 == Index
      REQ_ENDPOINT = 2,//                               dHex = 128 + 2:  2 == Index
      REQ_OTHER = 3;//                                  dHex = 128 + 3:  3 == Index

    #endregion


    #region Vendor specific - STANDARD definitions from CYPRESS (SAMPLE) firmware - LESS LIKELY TO CHANGE...

    // NOTE: From Cypress AN 65209, Sect “Vendor Class Requests for FX2LP”, "Table 7" - http://www.cypress.com/file/135136/download

    //FX2LP -specific SETUP Data Packet       Byte# in SETUP Data Packet
    //  - bRequest            B[1]  = VR_xyz
    //  - bRequestType        B[0]  = 128 + RequestType (128 + {0, 32, or 64}))        "Device-to-host / Host-to-device direction"

    public const byte VR_I2C_READb2 = 0xB2;           //  BYTE VendorRequest_TYPE = 128 + 64 = 192     BYTE bRequest = 178  WORD wValue = I2C_Address   INDEX = 0 Length = 1 <btye read>
    public const byte VR_I2C_WRITEb3 = 0xB3;        //  BYTE VendorRequest_TYPE = 128 + 64 = 192     BYTE bRequest = 179  WORD wValue = I2C_Address   INDEX = 0 Length = I2C_Message_Length 
    public const byte VR_I2C_MT9P031_READb4 = 0xB4;   //  BYTE VendorRequest_TYPE = 128 + 64 = 192     BYTE bRequest = 180  WORD wValue = I2C_Address   INDEX = Register_Address   Length = 1 <@ 16-bit value>

    public const byte VR_READ_GPIF_BYTEb6 = 0xB6;       //  BYTE VendorRequest_TYPE = 128 + 64 = 192     BYTE bRequest = 182  WORD wValue = NONE          INDEX = NONE                    Length = 1 <@GPIF_READBYTE>

    public const byte VR_READ_XDATAb7 = 0xB7;     //  BYTE VendorRequest_TYPE = 128 + 64 = 192     BYTE bRequest = 183  WORD wValue = NONE          INDEX = xData_Address           Length = xData_Length < array address of xData to read and length of xData to read>

    /// <summary>
    /// Host-to-device vendor request with no data stage. The chunk count rides in wValue.
    /// </summary>
    public const byte VR_READ_GPIF_N_BYTESb8 = 0xB8;     //  BYTE VendorRequest_TYPE = 64       BYTE bRequest = 184  WORD wValue = Num_Chunks    INDEX = ZERO !!!!               Length = ZERO !!!
    // NOTE: Necessary to set correct TYPE & to send wValue (#chunks of bytes to read) ON CONTROL ENDPOINT to have Firmware enable GPIF State Machine to READ_N_BYTES at CONTROL ENDPOINT HANDLER

    //  USB number to call referred to as VENDOR_CMD_READ which calls VendorCmdRead() in isocDevice.cpp  (which calls gpifTrigger() small pg 17 in GPIF FX2LP Des Guide "GPIF Tech 1.8 Release")

    //    When you can read (i.e. you are not attempting to read more than the device has available to read), 
    //    you need issue the number of control transfers required to read all of the data the device has available.  
    //    The return value from each control transfer will indicate how many bytes were actually copied into your buffer 
    //    (you have specified how many bytes you want to read via the wLength parameter of your control transfer). 
    //    When the Firmware Terminal Count (TC) is reached or your bulk IN endpoint receives more data than it can hold, 
    //    ReadPipe() should return 0 and GetLastError() should return ERROR_GEN_FAILURE == 31.
    public const byte VR_INIT_GPIFb9 = 0xB9;      //  BYTE VendorRequest_TYPE = 64     BYTE bRequest = 185  WORD wValue = NONE          INDEX = NONE                    Length = ZERO !!!    

    public const byte VR_IMAGE_SENSOR_CLK_MANAGED_WRITEba = 0xBA;       //  BYTE VendorRequest_TYPE = 128 + 64 = 192     BYTE bRequest = 186 

    public const byte VR_SET_IFCLK_SRCbb = 0xBB;  //  BYTE VendorRequest_TYPE = 64     BYTE bRequest = 187  WORD wValue = NONE          INDEX =VALUE to Write                    Length = ZERO !!!

    public const byte VR_CODE_VERSION_GETbc = 0xBC; //  BYTE VendorRequest_TYPE = 128 + 64 = 192     BYTE bRequest = 188  WORD wValue = NONE          INDEX = NONE                    Length = 2 !!!    <response VALUES IS 2 BYTES !!!>

    public const byte VR_START_STREAMING_bd = 0xBD;     //  BYTE VendorRequest_TYPE = 64     BYTE bRequest = 189  WORD wValue = NONE          INDEX = NONE                    Length = ZERO

    public const byte VR_STOP_STREAMING_be = 0xBE;     //  BYTE VendorRequest_TYPE = 64     BYTE bRequest = 190  WORD wValue = NONE          INDEX = NONE                    Length = ZERO !!!    

    #endregion




    #region USB Bus Configurations  #pragma warning disable CS0169

    //FX2LP-specific: 
    public enum AlternateInterfaceNumbers
    {
      Alt0_BulkIN = 0,       //  CLASS:  BULK IN  
      Alt1_IsocIN = 1,       //  CLASS:  ISOC IN.
    }

    public enum IFCLK_SOURCE_SETTINGS
    {
      IFCLK_SOURCE_INTERNAL = 0,  //   clk_48 MHz == 48000000Hz      
      IFCLK_SOURCE_EXTERNAL = 1  //    clk_EXTERNAL == 30000000Hz == 30 MHz
    }

    #endregion


    #region private fields

    UsbK m_usbk;
    #endregion

    public KUsbClass(UsbK usbk)
    {
      // The handle is held, not owned. This class never closes or disposes it.
      m_usbk = usbk;
    }

    #region Public Functions
    #region XDATA Special Commands

    public unsafe bool ReadXDATA(ushort u8Address, ref byte[] u8Values, ushort u8ReadCount)
    {
      // Guards the pinned-pointer transfer from writing past the end of u8Values. A zero count
      // passes this check and asks for no data.
      if (u8ReadCount > u8Values.Length)
      {
        return false;
      }

      WINUSB_SETUP_PACKET usbPacketA;
      // The direction bit (128) combined with vendor type (64) gives 192, a device-to-host vendor
      // request.
      usbPacketA.RequestType = KUsbClass.REQ_VENDOR | KUsbClass.REQ_DEVICE_TO_HOST; //128 + 64 = 192   BYTE VendorRequest_TYPE
      usbPacketA.Request = VR_READ_XDATAb7;           //   183
      usbPacketA.Value = 0;  //  NONE!
      usbPacketA.Index = u8Address;    //  5012   xData_Address
      usbPacketA.Length = u8ReadCount; //  xData_Length

      int lengthTransferred = 0;
      // fixed pins u8Values while the device writes into it.
      fixed (byte* pValues = u8Values)
      {
        if (m_usbk.ControlTransfer(usbPacketA, (IntPtr)pValues, u8ReadCount, out lengthTransferred, IntPtr.Zero))
        {
          // Returns true only when the device returns every requested byte. A short reply returns
          // false, though the bytes it did send are already in u8Values.
          if (u8ReadCount == lengthTransferred) //  u8ReadCount=u8Values.lenght   
          {
            return true;
          }
        }
      }
      return false;
    }


    public bool SetIFCLK_Source(IFCLK_SOURCE_SETTINGS setting)
    {
      int lengthTransferred = 0;
      WINUSB_SETUP_PACKET usbPacketB;
      // A one-byte buffer is allocated only so there is a valid pointer to pass. The length is 0,
      // so nothing is read or written.
      byte[] datBuf_b = new byte[1];

      usbPacketB.RequestType = KUsbClass.REQ_VENDOR; // 64   BYTE VendorRequest_TYPE
      usbPacketB.Request = VR_SET_IFCLK_SRCbb;           //187
      // The clock choice travels in wIndex, not wValue. 0 selects the internal clock and 1 the
      // external one, per IFCLK_SOURCE_SETTINGS.
      usbPacketB.Index = (ushort)setting;
      usbPacketB.Value = 0;           //  PACKET Value: NONE! 
      usbPacketB.Length = 0;           //  NO PACKET data to transfer  

      if (m_usbk.ControlTransfer(usbPacketB, Marshal.UnsafeAddrOfPinnedArrayElement(datBuf_b, 0), 0, out lengthTransferred, IntPtr.Zero))
      {
        // A no-data request is expected to report zero bytes. Any other count is treated as
        // failure.
        if (lengthTransferred == 0)
        {
          return true;
        }
      }
      return false;
    }
    #endregion

    public bool SetAlternateInterface(byte interfaceNumber)
    {
      bool boolResult;

      // interfaceNumber is passed as the alternate setting value, such as
      // AlternateInterfaceNumbers.Alt0_BulkIN or Alt1_IsocIN cast to byte.
      boolResult = m_usbk.SetCurrentAlternateSetting(interfaceNumber);


      if (boolResult == true)
      {
        // The timeout applies only to EP2 IN (0x82), and only after the alternate setting change
        // succeeds. A failed switch skips the policy and returns false.
        int[] dat = new int[] { 3000 };  // maximum packet timeout in milliseconds.  3000 ms no response == USBD_STATUS == “USBD_STATUS_ CANCELLED” (0xC0010000)
        boolResult = m_usbk.SetPipePolicy(
          0x82,  // EP2 IN
          (int)PipePolicyType.PIPE_TRANSFER_TIMEOUT,
          Marshal.SizeOf(typeof(int)),
          dat);
      }
      return boolResult;
    }

    public bool StartStreaming()
    {
      int _transferred = 0;
      WINUSB_SETUP_PACKET _setupPacket;
      // Used as a placeholder pointer only, because the transfer length is 0.
      byte[] _databuf = new byte[1];

      _setupPacket.RequestType = KUsbClass.REQ_VENDOR; // 64   BYTE VendorRequest_TYPE
      _setupPacket.Request = VR_START_STREAMING_bd;           //   189
      _setupPacket.Index = 0;    //  NONE!
      _setupPacket.Value = 0;  //  NONE!
      _setupPacket.Length = 0; //  xData_Length
      if (m_usbk.ControlTransfer(_setupPacket, Marshal.UnsafeAddrOfPinnedArrayElement(_databuf, 0), 0, out _transferred, IntPtr.Zero))
      {
        if (_transferred == 0) // expected return
        {
          return true;
        }
      }
      return false;
    }

    public bool StopStreaming()
    {
      int _transferred = 0;
      WINUSB_SETUP_PACKET _setupPacket;
      byte[] _databuf = new byte[1];

      _setupPacket.RequestType = KUsbClass.REQ_VENDOR; // 64   BYTE VendorRequest_TYPE
      _setupPacket.Request = VR_STOP_STREAMING_be;           //   190
      _setupPacket.Index = 0;    //  NONE!
      _setupPacket.Value = 0;  //  NONE!
      _setupPacket.Length = 0; //  xData_Length
      if (m_usbk.ControlTransfer(_setupPacket, Marshal.UnsafeAddrOfPinnedArrayElement(_databuf, 0), 0, out _transferred, IntPtr.Zero))
      {
        if (0 == _transferred)
        {
          return true;
        }
      }
      return false;
    }

    public unsafe bool GetFx2FirmwareVersion(out short firmwareVersionWord)
    {
      int _transferred = 0;
      WINUSB_SETUP_PACKET _setupPacket;
      byte[] _databuf = new byte[2];

      _setupPacket.RequestType = KUsbClass.REQ_VENDOR | KUsbClass.REQ_DEVICE_TO_HOST; //128 + 64 = 192   BYTE VendorRequest_TYPE
      _setupPacket.Request = VR_CODE_VERSION_GETbc;           //   188
      _setupPacket.Index = 0;    //  NONE!
      _setupPacket.Value = 0;  //  NONE!
      _setupPacket.Length = 2; //  xData_Length
      fixed (byte* pDatabuf = _databuf)
      {
        if (m_usbk.ControlTransfer(_setupPacket, (IntPtr)pDatabuf, 2, out _transferred, IntPtr.Zero))
        {
          if (2 == _transferred)
          {
            System.Diagnostics.Trace.WriteLine("GetFx2FirmwareVersion() success: " + _databuf[0].ToString() + ", " + _databuf[1].ToString() + ".");
            // The bytes are swapped before conversion, so _databuf[0] becomes the high byte on a
            // little-endian host. For example, bytes {1, 2} give 0x0102 = 258.
            byte[] _tempo = new byte[] { _databuf[1], _databuf[0] };
            firmwareVersionWord = BitConverter.ToInt16(_tempo, 0);
            return true;
          }
        }
      }
      System.Diagnostics.Trace.WriteLine("GetFx2FirmwareVersion() FAILED" );

      // The out parameter must be set on every path, so failure reports 0.
      firmwareVersionWord = 0;
      return false;
    }

    #region GPIF FIFO Special Commands

    public bool InitGPIF_FIFOs()
    {
      int _transferred = 0;
      WINUSB_SETUP_PACKET _setupPacket;
      byte[] _databuf = new byte[1];

      _setupPacket.RequestType = KUsbClass.REQ_VENDOR; // 64   BYTE VendorRequest_TYPE
      _setupPacket.Request = VR_INIT_GPIFb9;           //   185
      _setupPacket.Index = 0;    //  NONE!
      _setupPacket.Value = 0;  //  NONE!
      _setupPacket.Length = 0; //  xData_Length

      if (m_usbk.ControlTransfer(_setupPacket, Marshal.UnsafeAddrOfPinnedArrayElement(_databuf, 0), 0, out _transferred, IntPtr.Zero))
      {
        if (0 == _transferred)
        {
          return true;
        }
      }
      return false;
    }


    /// <summary>
    /// The device-side unit for VR_READ_GPIF_N_BYTESb8. The host read size is this value times the
    /// requested chunk count.
    /// </summary>
    public const int GPIF_READ_CHUNK_SIZE = 512;  //  OF EACH 8-bit READ!

    public unsafe bool GPIF_ReadNBytes(ushort readCountChunks, ref byte[] usbInData)
    {
      bool _result;
      // Starts at -1, so if the control transfer fails before this is set, it cannot match a zero
      // transfer length.
      int _transferred = -1;
      byte[] _databuf = new byte[1];  // dummy 1 byte data buffer

      WINUSB_SETUP_PACKET usbPacket_2;

      // The direction bit is clear, so this is a host-to-device request with no data stage. The
      // read itself goes over the bulk pipe.
      usbPacket_2.RequestType = KUsbClass.REQ_VENDOR;  // 64
      usbPacket_2.Request = VR_READ_GPIF_N_BYTESb8;      //   184

      // Value carries the chunk count, and each chunk is GPIF_READ_CHUNK_SIZE bytes. For example,
      // 4 chunks ask for 2048 bytes.
      usbPacket_2.Value = readCountChunks;    //  SHORT = x256 == Num_Chunks
      usbPacket_2.Index = 0; // NONE!
      usbPacket_2.Length = 0; // NONE!

     // Both factors are ints, so a chunk count of 65535 gives 65535 * 512 = 33,553,920 bytes, with
     // no ushort overflow. usbInData must hold at least this many bytes, because ReadPipe gets the
     // pointer with no length check.
     int _transferLength = GPIF_READ_CHUNK_SIZE * readCountChunks;  //    512 == CHUNK_SIZE

      //  CONTROL PACKET USED TO CONFIRM TO USB BUS THAT YOU ARE READY TO RECEIVE TERMINAL COUNT # BYTES
      _result = m_usbk.ControlTransfer(usbPacket_2, Marshal.UnsafeAddrOfPinnedArrayElement(_databuf, 0), 0, out _transferred, IntPtr.Zero);

      if (_result)
      {
        WINUSB_PIPE_INFORMATION pipeInformation;

        // A failed QueryPipe throws here, so the catch logs it and ReadPipe is skipped. _result
        // stays false, so the method returns false.
        _result = m_usbk.QueryPipe(3, 0, out pipeInformation);

        try
        {
          if (!_result)
          {
            throw new Win32Exception(Marshal.GetLastWin32Error());
          }

          // Pipe 0x82 is the EP2 IN pipe whose timeout SetAlternateInterface sets. The read
          // follows the B8 control request, so the device is already moving data when the bulk
          // read is posted.
          // fixed pins usbInData for the whole blocking read.
          fixed (byte* pInData = usbInData)
          {
            _result = m_usbk.ReadPipe(0x82, (IntPtr)pInData, _transferLength, out _transferred, IntPtr.Zero);
          }
        }
        catch (Win32Exception w32Ex)
        {
          Console.WriteLine(w32Ex.Message);
          Console.WriteLine(w32Ex.ErrorCode.ToString());     //  ERROR_CODE 31?
          Console.WriteLine(w32Ex.NativeErrorCode.ToString());
          Console.WriteLine(w32Ex.StackTrace);
          Console.WriteLine(w32Ex.Source);
          Console.WriteLine(w32Ex.GetBaseException().Message);

        }

      }

      if (!_result)
      {
        // This value is read but not used further.
        int error = Marshal.GetLastWin32Error();
      }

      // Success needs the read to succeed and the full byte count to arrive. A short read, such as
      // one cut off at the terminal count, returns false even when some data landed in usbInData.
      if (_result == true && _transferLength == _transferred)
      {
        return true;
      }
      return false;
    }

    public unsafe bool GPIF_ReadByte(out byte gpifReadByte)
    {
      int _transferred = 0;
      byte[] _databuf;

      WINUSB_SETUP_PACKET usbPacket_1;
      usbPacket_1.RequestType = KUsbClass.REQ_VENDOR | KUsbClass.REQ_DEVICE_TO_HOST; //128 + 64 = 192   BYTE VendorRequest_TYPE
      usbPacket_1.Request = VR_READ_GPIF_BYTEb6;           //   182
      usbPacket_1.Value = 0;  //  NONE!
      usbPacket_1.Index = 0; // NONE!
      usbPacket_1.Length = 1; // one byte read back
      _databuf = new byte[1];

      // The direction bit is set, so the device returns exactly one byte in the data stage. Any
      // other count returns false with gpifReadByte set to 0.
      fixed (byte* pDatabuf = _databuf)
      {
        if (m_usbk.ControlTransfer(usbPacket_1, (IntPtr)pDatabuf, 1, out _transferred, IntPtr.Zero))
        {
          if (1 == _transferred)
          {
            gpifReadByte = _databuf[0]; //  returned byte is _databuf[0]
            return true;
          }
        }
      }
      gpifReadByte = 0;
      return false;
    }

    #endregion


    #endregion
  }
}
