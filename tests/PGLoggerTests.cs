/*
 * Tests PGLogger's file handling and line format. StartLogger numbers the file it writes and
 * continues the newer of two existing numbered files. Fields decoded from a byte array follow a
 * label, over-long lines are cut, and a path without a folder leaves the logger refusing every
 * write.
 */
using System;
using System.IO;
using System.Text;
using GalbeTor;
using Xunit;

public class PGLoggerTests
{
    [Fact]
    public void ByteLinesFollowTheFieldListAfterTheLabel()
    {
        string folder = TempFolder.Create();
        PGLogger logger = new PGLogger();
        // Starting with "run.txt" writes to run1.txt, whose first line is the start message.
        Assert.Equal(PGLogger.PGLoggerStatusVal.OK, logger.StartLogger(Path.Combine(folder, "run.txt")).val);
        logger.fieldList.Add(new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.CHAR, 2));
        logger.fieldList.Add(new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.INT32BE, 2));
        logger.fieldList.Add(new PGLogger.PGLoggerByteField(PGLogger.PGLoggerDataType.HEX, 2));

        // Six bytes feed the three two-byte fields: 0x41 0x42 print as "AB", 0x01 0x02 read
        // big-endian give 1 * 256 + 2 = 258, and 0x0A 0xFF print as "0A-FF".
        Assert.Equal(PGLogger.PGLoggerStatusVal.OK, logger.WriteLine("rx", new byte[] { 0x41, 0x42, 0x01, 0x02, 0x0A, 0xFF }).val);
        // Three bytes are too few for the six the fields need, so the call fails and, as the line
        // count shows, writes nothing.
        Assert.Equal(PGLogger.PGLoggerStatusVal.ERROR, logger.WriteLine("rx", new byte[] { 0x41, 0x42, 0x01 }).val);

        string[] lines = File.ReadAllLines(Path.Combine(folder, "run1.txt"));
        Assert.Equal(2, lines.Length);
        Assert.Contains("Logger started.", lines[0]);
        Assert.Matches("^[0-9]{19},rx,AB,258,0A-FF$", lines[1]);
    }

    [Fact]
    public void StartLoggerContinuesInTheNewerOfTheTwoFiles()
    {
        string folder = TempFolder.Create();
        string file1 = Path.Combine(folder, "run1.txt");
        string file2 = Path.Combine(folder, "run2.txt");
        File.WriteAllText(file1, "old" + Environment.NewLine);
        File.WriteAllText(file2, "newer" + Environment.NewLine);
        // run1 is made an hour older, so run2 is the file logging continues in, after its existing
        // line.
        File.SetLastWriteTimeUtc(file1, DateTime.UtcNow.AddHours(-1));

        PGLogger logger = new PGLogger();
        logger.StartLogger(Path.Combine(folder, "run.txt"));
        logger.WriteLine("next line");

        Assert.Equal(new[] { "old" }, File.ReadAllLines(file1));
        string[] lines = File.ReadAllLines(file2);
        Assert.Equal(3, lines.Length);
        Assert.EndsWith(",next line", lines[2]);
    }

    [Fact]
    public void ALineOverFiveHundredBytesIsCutToFiveHundred()
    {
        string folder = TempFolder.Create();
        PGLogger logger = new PGLogger();
        logger.StartLogger(Path.Combine(folder, "run.txt"));

        // 300 copies of é are 600 UTF-8 bytes, over the 500-byte limit.
        Assert.Equal(PGLogger.PGLoggerStatusVal.OK, logger.WriteLine(new string('\u00E9', 300)).val);

        string[] lines = File.ReadAllLines(Path.Combine(folder, "run1.txt"));
        Assert.EndsWith("(Line length over limit. Truncated.)", lines[1]);
        // 499 is accepted as well as 500, since a cut that keeps whole two-byte characters cannot
        // always stop on exactly 500.
        Assert.InRange(Encoding.UTF8.GetByteCount(lines[1].Replace("(Line length over limit. Truncated.)", "")), 499, 500);
    }

    [Fact]
    public void APathWithoutAFolderIsRejectedAndNothingIsWritten()
    {
        PGLogger logger = new PGLogger();

        PGLogger.PGLoggerStatus status = logger.StartLogger("run.txt");

        Assert.Equal(PGLogger.PGLoggerStatusVal.ERROR, status.val);
        Assert.Equal(PGLogger.PGLoggerStatusVal.ERROR, logger.WriteLine("not started").val);
        Assert.Equal(PGLogger.PGLoggerStatusVal.ERROR, logger.WriteLine("rx", new byte[0]).val);
    }
}
