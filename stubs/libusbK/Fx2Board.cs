// Stand-in for the two USB boards that the libusbK stand-in lists, a device that is not rebuilt:
// the camera board (Cypress FX2, VID 0x04B4 / PID 0x1004) with an MT9P031 sensor (two-wire
// address 0x5D) and an LED controller (0x2A) behind its firmware, and an FX2 development board
// (PID 0x8613) that takes firmware. It answers the vendor requests the project sends, its
// descriptors, and the video pipe at alternate setting 3.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace libusbK
{
    public class Fx2Board
    {
        public static readonly Fx2Board Camera = new Fx2Board(0x1004, "USB Camera Board", "CAM0001");
        public static readonly Fx2Board DevelopmentBoard = new Fx2Board(0x8613, "FX2 Development Board", "DEV0001");
        internal static readonly Fx2Board[] All = { Camera, DevelopmentBoard };

        internal const byte STREAM_ALT_SETTING = 3;
        internal const byte STREAM_PIPE_ID = 0x82;

        const ushort VID = 0x04B4;
        const byte SENSOR_ADDRESS = 0x5D;
        const byte LED_ADDRESS = 0x2A;
        const int READ_TIMEOUT_MS = 20;
        static readonly byte[] FRAME_DELIMITER = { 0x01, 0xFE, 0x00, 0xFF };
        static readonly byte[] FIRMWARE_VERSION = { 0x01, 0x07 };

        private object m_lock = new object();
        private byte[] m_ram = new byte[0x10000];
        private ushort[] m_sensorRegisters = new ushort[256];
        private byte[] m_ledBrightness = new byte[256];
        private int m_ledBytesExpected;
        private byte m_ledId;
        private bool m_streaming;
        private long m_streamOffset;
        private Dictionary<int, int> m_pipePolicies = new Dictionary<int, int>();
        private string[] m_strings;

        internal KLST_DEVINFO_HANDLE DeviceInfo;

        private Fx2Board(int pid, string product, string serialNumber)
        {
            string path = string.Format(@"\\?\usb#vid_{0:x4}&pid_{1:x4}#{2}#{{1d2e3f40-5a6b-4c7d-8e9f-a0b1c2d3e4f5}}", VID, pid, serialNumber);
            DeviceInfo.Common.Vid = VID;
            DeviceInfo.Common.Pid = pid;
            DeviceInfo.DeviceDesc = product;
            DeviceInfo.DevicePath = path;
            DeviceInfo.SymbolicLink = path;
            DeviceInfo.Board = this;
            m_strings = new string[] { null, "Cypress Semiconductor", product, serialNumber };
            // Sensor power-up window: full array, row size 1943 and column size 2591.
            m_sensorRegisters[3] = 1943;
            m_sensorRegisters[4] = 2591;
        }

        /// <summary>
        /// The byte the sensor sends at a line and column of its window; it stays within 0x10 to
        /// 0xEF, so it never forms the frame delimiter.
        /// </summary>
        public static byte PatternByte(int line, int column)
        {
            return (byte)(0x10 + (line + column) % 0xE0);
        }

        public byte GetLedBrightness(byte ledId)
        {
            lock (m_lock)
            {
                return m_ledBrightness[ledId];
            }
        }

        internal bool ControlTransfer(WINUSB_SETUP_PACKET setupPacket, IntPtr buffer, int bufferLength, out int lengthTransferred)
        {
            int length = Math.Min(setupPacket.Length, bufferLength);
            bool toHost = (setupPacket.RequestType & 0x80) != 0;
            byte[] data = new byte[length];
            lengthTransferred = 0;
            lock (m_lock)
            {
                switch (setupPacket.Request)
                {
                    // In this stub, a write to CPUCS (0xE600) only stores the byte in RAM; on a
                    // real FX2, clearing bit 0 releases the 8051 to run the loaded code.
                    case 0xA0:  // firmware load: RAM at Value; CPUCS (0xE600) bit 0 holds the 8051 in reset
                        if (setupPacket.Value + length > m_ram.Length)
                        {
                            return false;
                        }
                        if (toHost)
                        {
                            Marshal.Copy(m_ram, setupPacket.Value, buffer, length);
                        }
                        else
                        {
                            Marshal.Copy(buffer, m_ram, setupPacket.Value, length);
                        }
                        break;
                    case 0xB3:  // two-wire write to the bus address in Index
                        Marshal.Copy(buffer, data, 0, length);
                        if (setupPacket.Index == SENSOR_ADDRESS)
                        {
                            for (int i = 1; i + 1 < length; i += 2)
                            {
                                m_sensorRegisters[(data[0] + i / 2) & 0xFF] = (ushort)((data[i] << 8) | data[i + 1]);
                            }
                        }
                        else if (setupPacket.Index == LED_ADDRESS)
                        {
                            foreach (byte b in data)
                            {
                                WriteLedByte(b);
                            }
                        }
                        else
                        {
                            return false;
                        }
                        break;
                    case 0xB4:  // sensor read from register Value, words high byte first
                        for (int i = 0; i < length; i++)
                        {
                            ushort word = m_sensorRegisters[(setupPacket.Value + i / 2) & 0xFF];
                            data[i] = (byte)(i % 2 == 0 ? word >> 8 : word);
                        }
                        Marshal.Copy(data, 0, buffer, length);
                        break;
                    case 0xBC:  // firmware version
                        length = Math.Min(length, FIRMWARE_VERSION.Length);
                        Marshal.Copy(FIRMWARE_VERSION, 0, buffer, length);
                        break;
                    case 0xBD:
                        m_streaming = true;
                        m_streamOffset = 0;
                        length = 0;
                        break;
                    case 0xBE:
                        m_streaming = false;
                        length = 0;
                        break;
                    case 0xB9:  // GPIF init
                        length = 0;
                        break;
                    default:
                        return false;
                }
            }
            lengthTransferred = length;
            return true;
        }

        /// <summary>
        /// The LED controller takes 0xFF, then the LED number, then its brightness.
        /// </summary>
        private void WriteLedByte(byte b)
        {
            if (m_ledBytesExpected == 1)
            {
                m_ledBrightness[m_ledId] = b;
                m_ledBytesExpected = 0;
            }
            else if (b == 0xFF)
            {
                m_ledBytesExpected = 2;
            }
            else if (m_ledBytesExpected == 2)
            {
                m_ledId = b;
                m_ledBytesExpected = 1;
            }
        }

        internal bool GetPipePolicy(byte pipeId, int policyType, ref int valueLength, int[] value)
        {
            lock (m_lock)
            {
                int stored;
                if (!m_pipePolicies.TryGetValue((pipeId << 8) | policyType, out stored))
                {
                    // In this stub, a policy that was never set gives false, while the libusbK and
                    // WinUSB pipe-policy reads return the policy's default value.
                    return false;
                }
                value[0] = stored;
                valueLength = sizeof(int);
                return true;
            }
        }

        internal bool SetPipePolicy(byte pipeId, int policyType, int valueLength, int[] value)
        {
            lock (m_lock)
            {
                m_pipePolicies[(pipeId << 8) | policyType] = value[0];
                return true;
            }
        }

        /// <summary>
        /// While streaming, each frame is the delimiter and then (row size + 1) lines of column
        /// size bytes, registers 3 and 4. Otherwise the read times out.
        /// </summary>
        internal bool ReadPipe(byte pipeId, IntPtr buffer, int bufferLength, out int lengthTransferred)
        {
            lengthTransferred = 0;
            byte[] data = new byte[bufferLength];
            lock (m_lock)
            {
                if (pipeId != STREAM_PIPE_ID || !m_streaming)
                {
                    // With no stream running, this stub fails the read after 20 ms; a real libusbK
                    // read with the default pipe timeout of zero waits until data arrives.
                    Monitor.Wait(m_lock, READ_TIMEOUT_MS);
                    return false;
                }
                int lineLength = m_sensorRegisters[4];
                long frameLength = FRAME_DELIMITER.Length + (long)(m_sensorRegisters[3] + 1) * lineLength;
                for (int i = 0; i < bufferLength; i++)
                {
                    long offset = m_streamOffset % frameLength;
                    if (offset < FRAME_DELIMITER.Length)
                    {
                        data[i] = FRAME_DELIMITER[offset];
                    }
                    else
                    {
                        offset -= FRAME_DELIMITER.Length;
                        data[i] = PatternByte((int)(offset / lineLength), (int)(offset % lineLength));
                    }
                    m_streamOffset++;
                }
            }
            Marshal.Copy(data, 0, buffer, bufferLength);
            lengthTransferred = bufferLength;
            // One transfer a millisecond, about the pace of the bus.
            Thread.Sleep(1);
            return true;
        }

        internal bool GetDescriptor(byte descriptorType, byte index, int length, byte[] buffer, out int lengthTransferred)
        {
            byte[] descriptor;
            lengthTransferred = 0;
            if (descriptorType == 1)
            {
                descriptor = new byte[] { 18, 1, 0x00, 0x02, 0xFF, 0xFF, 0xFF, 64,
                    (byte)(VID & 0xFF), (byte)(VID >> 8), (byte)DeviceInfo.Common.Pid, (byte)(DeviceInfo.Common.Pid >> 8),
                    0x00, 0x01, 1, 2, 3, 1 };
            }
            else if (descriptorType == 3 && index > 0 && index < m_strings.Length)
            {
                byte[] text = Encoding.Unicode.GetBytes(m_strings[index]);
                descriptor = new byte[text.Length + 2];
                descriptor[0] = (byte)descriptor.Length;
                descriptor[1] = 3;
                text.CopyTo(descriptor, 2);
            }
            else
            {
                // String index 0 gives false in this stub, whereas a real USB device answers it
                // with its list of language IDs.
                return false;
            }
            lengthTransferred = Math.Min(length, descriptor.Length);
            Array.Copy(descriptor, buffer, lengthTransferred);
            return true;
        }
    }
}
