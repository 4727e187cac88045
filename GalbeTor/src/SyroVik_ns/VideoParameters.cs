namespace SyroVik_ns
{
    /// <summary>
    /// The stream's frame layout: the delimiter that starts each frame and the image size in
    /// pixels. SyroVik copies it for the reader thread.
    /// </summary>
    public class VideoParameters
    {
        public byte[] frameDelimiter;
        public int width;
        public int height;
    }
}
