/*
 * Checks that TmclReplyMessage reads status from byte 2, command number from byte 3, a signed
 * big-endian value from bytes 4 to 7, and a checksum from byte 8.
 */
using System;
using GalbeTor;
using Xunit;

public class TmclReplyMessageTests
{
    static byte[] Reply(byte v0, byte v1, byte v2, byte v3)
    {
        byte[] reply = { 2, 1, 100, 6, v0, v1, v2, v3, 0 };
        for (int i = 0; i < 8; i++)
        {
            // Byte addition wraps, so byte 8 keeps only the low byte of the sum of bytes 0 to 7.
            reply[8] += reply[i];
        }
        return reply;
    }

    [Fact]
    public void ValueIsReadBigEndianAndSigned()
    {
        TmclReplyMessage message = new TmclReplyMessage(Reply(0xFF, 0xFF, 0xD8, 0xF0));

        // 0xFFFFD8F0 read as a signed 32-bit value is -10000.
        Assert.Equal(-10000, message.Value);
        Assert.Equal(100, message.Status);
        Assert.Equal(6, message.CommandNumber);
    }

    [Fact]
    public void ChecksumResultComparesTheByteSumOfBytesZeroToSeven()
    {
        byte[] reply = Reply(0x00, 0x00, 0x01, 0x2C);
        Assert.True(new TmclReplyMessage(reply).ChecksumResult);

        reply[8]++;
        TmclReplyMessage corrupted = new TmclReplyMessage(reply);
        Assert.False(corrupted.ChecksumResult);
        // A bad checksum only clears ChecksumResult; bytes 0x01 0x2C still read as 300.
        Assert.Equal(300, corrupted.Value);
    }

    [Fact]
    public void AReplyThatIsNotNineBytesIsRefused()
    {
        Assert.Throws<ArgumentException>(() => new TmclReplyMessage(new byte[8]));
    }
}
