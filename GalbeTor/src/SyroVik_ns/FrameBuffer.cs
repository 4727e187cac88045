using System.Drawing;
using System.Drawing.Imaging;

namespace SyroVik_ns
{
    /// <summary>
    /// Turns the raw byte stream into complete greyscale frames. Bytes are ignored until the
    /// delimiter is seen, then copied into the current ring buffer until it fills. The reader
    /// always gets the most recently completed frame, never the one being written.
    /// </summary>
    class FrameBuffer
    {
        /// <summary>
        /// The ring buffers are created only when storeAs24bppRgbBitmap is true. The delimiter must
        /// not be empty.
        /// </summary>
        public struct FrameBufferParams
        {
            public int frameBufferCount;
            public byte[] delimiter;
            public bool storeAs24bppRgbBitmap;
            public int imageWidth;
            public int imageHeight;
            public int frameLength;
        }

        object locker;
        byte[] latest24bppRgbBuffer;
        byte[] dummyByteBuffer;
        DataBuffer24bppRgbBitmap[] bitmapBuffer;

        /// <summary>
        /// beingReadFrameIdx stays -1 until the first frame is taken, so no buffer is skipped
        /// before then.
        /// </summary>
        int currentFrameWriteIdx;
        int latestFrameWrittenIdx;
        int beingReadFrameIdx;
        DelimiterDetector delimiterDetector;
        bool delimiterDetected;
        bool frameAvailable;

        public FrameBufferParams fbParams;

        private byte[] aptinaBytes_;
        private int aptinaBytesIndex_;

        /// <summary>
        /// Matches the delimiter one byte at a time and keeps the partial match between calls, so a
        /// delimiter split across two transfers is still found.
        /// </summary>
        class DelimiterDetector
        {
            public byte[] delimiter { get; set; }
            private int index;
            private int delimiterMaxIndex;

            /// <summary>
            /// DelimiterDetector
            /// </summary>
            /// <param name="delimiter"></param>
            public DelimiterDetector(byte[] delimiter)
            {
                this.delimiter = delimiter;
                // An empty delimiter makes this -1, and the first comparison throws.
                delimiterMaxIndex = delimiter.Length - 1;
                index = 0;
            }

            /// <summary>
            /// SearchForDelimiter
            /// </summary>
            /// <param name="b"></param>
            /// <returns></returns>
            public bool SearchForDelimiter(byte b)
            {
                bool recheck;
                do
                {
                    recheck = false;
                    if (b == delimiter[index])
                    {
                        if (delimiterMaxIndex == index) // We reached the last byte
                        {
                            index = 0;
                            return true; // found; reset in preparation for next search
                        }
                        else
                        {
                            index++;
                            return false; //not found, but in progress
                        }
                    }
                    else //Not matching
                    {
                        // When a partial match breaks, the current byte is retried only against
                        // the first delimiter byte.
                        if (index > 0) //previous found matching bytes
                        {
                            index = 0;
                            recheck = true; // Check the current byte with regard the first one
                        }
                        else
                        {
                            return false;
                        }
                    }
                } while (recheck);
                return false;
            }
        }

        /// <summary>
        /// FrameBuffer
        /// </summary>
        /// <param name="parameters"></param>
        public FrameBuffer(FrameBufferParams parameters)
        {
            fbParams = parameters;

            // Initialize raw buffer, which will be used directly during read/write operations
            // Set frameAvailable flag to false
            if (fbParams.storeAs24bppRgbBitmap)
            {
                bitmapBuffer = new DataBuffer24bppRgbBitmap[fbParams.frameBufferCount];
                for (int i = 0; i < fbParams.frameBufferCount; i++)
                {
                    bitmapBuffer[i] = new DataBuffer24bppRgbBitmap(
                                            fbParams.imageWidth, fbParams.imageHeight);
                }
            }

            currentFrameWriteIdx = 0;
            latestFrameWrittenIdx = 0;
            beingReadFrameIdx = -1;
            frameAvailable = false;

            delimiterDetector = new DelimiterDetector(fbParams.delimiter);

            delimiterDetected = false;

            locker = new object();
            // Handed out instead of null when no new frame is ready.
            dummyByteBuffer = new byte[1];

            aptinaBytes_ = new byte[(fbParams.imageWidth * fbParams.imageHeight * 4)];
            aptinaBytesIndex_ = 0;

        }

        /// <summary>
        /// GetLatest24bppRgbBitmapFrameBuffer
        /// </summary>
        /// <param name="latestFrameBuffer"></param>
        /// <returns></returns>
        public bool GetLatest24bppRgbBitmapFrameBuffer(out byte[] latestFrameBuffer)
        {
            if (AtomicLock(false))
            {
                latestFrameBuffer = latest24bppRgbBuffer;
                return true;
            }
            else
            {
                latestFrameBuffer = dummyByteBuffer;
                return false;
            }
        }

        /// <summary>
        /// SearchForDelimiter
        /// </summary>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool SearchForDelimiter(byte b)
        {
            return delimiterDetector.SearchForDelimiter(b);
        }


        /// <summary>
        /// Append24bppRgbBitmap
        /// </summary>
        /// <param name="sourceArray"></param>
        /// <param name="startIndex"></param>
        /// <param name="lengthToAppend"></param>
        public void Append24bppRgbBitmap(byte[] sourceArray, int startIndex, int lengthToAppend)
        {
            int transferred;
            int fullLength = startIndex + lengthToAppend;

            bool loop;
            do
            {
                loop = false;
                if (delimiterDetected) //& COPY:   WRITES DATA into the circular buffer
                {
                    // A false result means every byte went into the frame, and the frame continues
                    // on the next call.
                    if (bitmapBuffer[currentFrameWriteIdx].WriteToImageFrame(ref sourceArray,
                        startIndex, lengthToAppend, out transferred))
                    {
                        //Mark that a whole frame was put into the ring
                        AtomicLock(true);

                        delimiterDetected = false;

                        // If the frame filled on exactly the last byte, nothing is left over, and
                        // the next call starts by searching.
                        if (lengthToAppend > transferred)
                        {
                            lengthToAppend -= transferred;
                            startIndex += transferred;
                            loop = true;
                        }
                    }
                }
                else //SEARCH for the delimiter
                {
                    int i;
                    for (i = startIndex; i < fullLength; i++)
                    {
                        if (delimiterDetector.SearchForDelimiter(sourceArray[i]))
                        {
                            delimiterDetected = true;
                            // Frame data starts on the byte after the delimiter's last byte. If
                            // that was the final byte of this call, the loop ends and the next
                            // call copies from its first byte.
                            startIndex = ++i;
                            lengthToAppend = fullLength - startIndex;
                            break;
                        }
                    }
                    if (i < fullLength) //Bytes remain after the delimiter
                    {
                        loop = true;
                    }
                }
            } while (loop);
        }

        /// <summary>
        /// AtomicLock
        /// </summary>
        /// <param name="setFrameAvailable"></param>
        /// <returns></returns>
        private bool AtomicLock(bool setFrameAvailable)
        {
            lock (locker)
            {
                if (setFrameAvailable)
                {
                    //This is the index of the frame written to (not read from)
                    latestFrameWrittenIdx = currentFrameWriteIdx;
                    // With three buffers, if frame 2 completes while frame 0 is being read, the
                    // writer moves to 1, not 0. With two, skipping would land on the frame just
                    // completed, so the writer takes the one being read instead; with only one,
                    // the index wraps back onto the frame being read.
                    frameAvailable = true;

                    //Calculate the index to write the next Frame_##, based on "the write index"
                    currentFrameWriteIdx =
                                (++currentFrameWriteIdx == fbParams.frameBufferCount)
                                            ? 0
                                            : currentFrameWriteIdx;

                    //Skip the frame being read from, and use the next in the set to write to.
                    if ((currentFrameWriteIdx == beingReadFrameIdx) && (2 < fbParams.frameBufferCount))
                    {
                        //Recalculate index to the Frame_## to be written to.
                        currentFrameWriteIdx =
                                    (++currentFrameWriteIdx == fbParams.frameBufferCount)
                                                ? 0
                                                : currentFrameWriteIdx;
                    }

                    return true;
                }
                else // not making a frame available, maybe it's a "Get request"
                {
                    // Each completed frame is handed out only once. Asking again before the next
                    // frame completes returns false. The array handed out is the ring buffer
                    // itself.
                    if (frameAvailable)
                    {
                        latest24bppRgbBuffer =
                                    bitmapBuffer[latestFrameWrittenIdx].bmapDataBytes;
                        //Update wrt latest (which frame is currently being read)
                        beingReadFrameIdx = latestFrameWrittenIdx;
                        frameAvailable = false;
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// DataBuffer24bppRgbBitmap - class definition and methods
        /// </summary>
        internal class DataBuffer24bppRgbBitmap
        {
            internal struct BitMapParamsType
            {
                public Bitmap bmap;
                public BitmapData bmapData;
                public Point ptTopLeft;
                public Rectangle rectBmap;
                public int stride;
                public int bmapDataBytesArraySize;
                public int width;
                public int height;
                public int pixelCount;
                public bool initialized;
                public int BytesPerPixel;
            }

            private static BitMapParamsType BitMapParams;
            public byte[] bmapDataBytes;

            private int appendDataIdx;
            private int row;
            private byte[] sourceArray;
            private int sourceIdx;
            private int transferred;
            private int lengthToAppend;
            private int totalPixelCount;

            /// <summary>
            /// Counts stream bytes since the frame started, across calls. It is reset only when a
            /// frame completes.
            /// </summary>
            private int aptinaPixelCount_;

            // A static constructor is a special member function that is initiated by
            // the runtime. It is used to initialize any static data and does so before
            // the class is instantiated and any static or non-static functions are
            // called upon a class instance.
            //
            static DataBuffer24bppRgbBitmap()
            {
                BitMapParams = new BitMapParamsType();
                BitMapParams.BytesPerPixel = 3;
                BitMapParams.initialized = false;
            }

            /// <summary>
            /// DataBuffer24bppRgbBitmap
            /// </summary>
            /// <param name="imageWidth"></param>
            /// <param name="imageHeight"></param>
            public DataBuffer24bppRgbBitmap(int imageWidth, int imageHeight)
            {
                if (!BitMapParams.initialized || (BitMapParams.width != imageWidth) || (BitMapParams.height != imageHeight))
                {
                    BitMapParams.bmap = new Bitmap(imageWidth, imageHeight, PixelFormat.Format24bppRgb);

                    BitMapParams.ptTopLeft = new Point(0, 0);
                    BitMapParams.rectBmap = new Rectangle(BitMapParams.ptTopLeft, BitMapParams.bmap.Size);
                    // The bitmap is locked only to read its stride. Each row is padded to a
                    // multiple of 4 bytes: width 641 needs 1923 bytes, which pads to 1924.
                    BitMapParams.bmapData = BitMapParams.bmap.LockBits(BitMapParams.rectBmap, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                    BitMapParams.stride = BitMapParams.bmapData.Stride;
                    BitMapParams.bmap.UnlockBits(BitMapParams.bmapData);
                    BitMapParams.bmapDataBytesArraySize = BitMapParams.bmap.Height * BitMapParams.stride;
                    BitMapParams.width = imageWidth;
                    BitMapParams.height = imageHeight;
                    BitMapParams.pixelCount = imageWidth * imageHeight;
                    BitMapParams.initialized = true;
                }

                // Each frame gets its own array of height * stride bytes. For 640 x 480 that is
                // 1920 * 480 = 921600.
                bmapDataBytes = new byte[BitMapParams.bmapDataBytesArraySize];

                appendDataIdx = 0;
                row = 0;
                totalPixelCount = 0;
            }

            /// <summary>
            /// getTotalPixelCount
            /// </summary>
            /// <returns></returns>
            public int getTotalPixelCount()
            {
                return totalPixelCount;
            }

            /// <summary>
            /// Test
            /// </summary>
            /// <param name="testSelector"></param>
            public void Test(int testSelector)
            {
            }

            /// <summary>
            /// WriteToImageFrame
            /// </summary>
            /// <param name="sourceArrayArg"></param>
            /// <param name="sourceStartIndexArg"></param>
            /// <param name="lengthToAppendArg"></param>
            /// <param name="transferredArg"></param>
            /// <returns></returns>
            public bool WriteToImageFrame(ref byte[] sourceArrayArg, int sourceStartIndexArg, int lengthToAppendArg, out int transferredArg)
            {
                int lastPixelIndex = sourceStartIndexArg + lengthToAppendArg - 1;
                bool readyForNewFrame = false;
                transferredArg = 0;
                // Each line is width + 1 bytes. The first width + 2 bytes are dropped, then width
                // bytes are kept and one dropped per line. For width 4: bytes 1-6 are dropped,
                // 7-10 kept, 11 dropped, 12-15 kept.
                int size = BitMapParams.width + 1;

                for (int sourceIdx = sourceStartIndexArg; sourceIdx <= lastPixelIndex; sourceIdx++)
                {
                    byte sourceByte = sourceArrayArg[sourceIdx];
                    transferredArg++;
                    aptinaPixelCount_++;

                    //Skip the leading bytes and the extra byte of each line
                    int x = aptinaPixelCount_ - (size + 1);
                    if ((aptinaPixelCount_ > (size + 1)) && (x % size != 0))
                    {
                        // The frame is complete when fewer than three bytes remain. 921600 bytes
                        // hold 307200 pixels, and the next kept byte ends the frame. That byte
                        // counts as transferred but is not stored.
                        if (appendDataIdx + 2 < bmapDataBytes.Length)
                        {
                            //Copy the byte to all three colors of the 24-bit RGB pixel.
                            bmapDataBytes[appendDataIdx++] = sourceByte;
                            bmapDataBytes[appendDataIdx++] = sourceByte;
                            bmapDataBytes[appendDataIdx++] = sourceByte;
                            // At the end of a row the padding up to the stride is skipped.
                            if (appendDataIdx % BitMapParams.stride == BitMapParams.width * BitMapParams.BytesPerPixel)
                            {
                                appendDataIdx += BitMapParams.stride - BitMapParams.width * BitMapParams.BytesPerPixel;
                            }
                        }
                        else
                        {
                            // The array is not cleared, so the next frame overwrites it from the
                            // start.
                            appendDataIdx = 0;
                            aptinaPixelCount_ = 0;
                            readyForNewFrame = true;
                            break;
                        }
                    }
                }
                return readyForNewFrame;
            }
        }
    }
}
