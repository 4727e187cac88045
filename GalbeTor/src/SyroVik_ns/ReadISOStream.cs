/*
 * Receives a camera's video stream over a libusbK pipe and assembles it into frames. The
 * constructor sizes a FrameBuffer ring from the VideoParameters. ReadStream then loops synchronous
 * reads into one pinned buffer until Cancel is set, adding each transfer's length to a counter and
 * appending its bytes to the frame buffer. Other threads meanwhile take finished frames and read
 * or reset the counter under the same lock.
 */
using System;
using System.Runtime.InteropServices;
using libusbK;

namespace SyroVik_ns
{
    /// <summary>
    /// Reads the video pipe until Cancel is set and hands every transfer to a ring of three 24 bpp
    /// frame buffers, counting the bytes received.
    /// </summary>
    class ReadISOStream
    {
        const int FRAME_BUFFER_COUNT = 3;
        const int READ_BUFFER_SIZE = 16 * 1024;

        private FrameBuffer m_frameBuffer;
        private ulong m_numBytesReceived;
        private object m_countLockObj = new object();

        /// <summary>
        /// Set from another thread; ReadStream returns after the transfer in progress.
        /// </summary>
        public volatile bool Cancel;

        public ReadISOStream(VideoParameters vp)
        {
            FrameBuffer.FrameBufferParams fbParams = new FrameBuffer.FrameBufferParams();
            fbParams.frameBufferCount = FRAME_BUFFER_COUNT;
            fbParams.delimiter = vp.frameDelimiter;
            fbParams.storeAs24bppRgbBitmap = true;
            fbParams.imageWidth = vp.width;
            fbParams.imageHeight = vp.height;
            // Three bytes per pixel, so 640 by 480 gives 921,600 bytes.
            fbParams.frameLength = vp.width * vp.height * 3;
            m_frameBuffer = new FrameBuffer(fbParams);
        }

        public void ReadStream(UsbK usbk, ref WINUSB_PIPE_INFORMATION pipeInfo)
        {
            byte[] readBuffer = new byte[READ_BUFFER_SIZE];
            // Pinned so the address passed to ReadPipe stays fixed while the garbage collector
            // runs; the finally block frees it even if a read throws.
            GCHandle pinnedBuffer = GCHandle.Alloc(readBuffer, GCHandleType.Pinned);
            try
            {
                while (!Cancel)
                {
                    int transferred;
                    // A read that returns false adds nothing, and the loop tries again until
                    // Cancel is set.
                    if (usbk.ReadPipe(pipeInfo.PipeId, pinnedBuffer.AddrOfPinnedObject(), readBuffer.Length, out transferred, IntPtr.Zero))
                    {
                        // += on the ulong is a read-modify-write, so it shares this lock with the
                        // reader and the reset to keep their updates whole.
                        lock (m_countLockObj)
                        {
                            m_numBytesReceived += (ulong)transferred;
                        }
                        m_frameBuffer.Append24bppRgbBitmap(readBuffer, 0, transferred);
                    }
                }
            }
            finally
            {
                pinnedBuffer.Free();
            }
        }

        public bool GetLatest24bppBuffer(out byte[] buffer)
        {
            return m_frameBuffer.GetLatest24bppRgbBitmapFrameBuffer(out buffer);
        }

        public bool GetNumBytesReceived(ref ulong numBytesReceived)
        {
            lock (m_countLockObj)
            {
                numBytesReceived = m_numBytesReceived;
            }
            // Always returns true; the count is the only result.
            return true;
        }

        public void ResetNumBytesReceived()
        {
            lock (m_countLockObj)
            {
                m_numBytesReceived = 0;
            }
        }
    }
}
