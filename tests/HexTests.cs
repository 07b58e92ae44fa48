/*
 * Checks that ImportExportHex.ImportHexFile places Intel HEX data into the PIC18F45K20 program and
 * config buffers and returns failed for a malformed or missing file. Each test starts from the
 * device file with part 0 active and blank buffers.
 */
using System.IO;
using PICkit2V2;
using Xunit;

public class HexTests
{
    public HexTests()
    {
        Assert.True(PICkitFunctions.ReadDeviceFile());
        PICkitFunctions.ActivePart = 0;     // PIC18F45K20
        // Blank buffers read 0xFFFF, so any word the file does not touch keeps that value.
        PICkitFunctions.ResetBuffers();
    }

    [Fact]
    public void ImportMapsRecordsIntoProgramMemoryAndConfig()
    {
        string file = FormTests.HexFile("map.hex",
            FormTests.Record(0, 2, 0x00, 0x10),                 // segment 0x0010: from 0x100
            FormTests.Record(0x0002, 0, 0x12, 0x34, 0x56),
            FormTests.Record(0, 4, 0x00, 0x30),                 // linear 0x0030: config
            FormTests.Record(0x0003, 0, 0xAB),
            FormTests.Record(0, 1),
            FormTests.Record(0, 0, 0xEE));                      // after the end
        // A segment base of 0x0010 is 0x100, so the data starts at byte 0x102: word 0x81 holds
        // bytes 12 34 as 0x3412, and word 0x82 gets 56 in its low byte only, giving 0xFF56. A
        // linear base of 0x0030 puts 0xAB at 0x300003, the high byte of config word 1. The record
        // after the end-of-file record would have changed word 0, which stays 0xFFFF.
        Assert.Equal(Constants.FileRead.success, ImportExportHex.ImportHexFile(file));
        uint[] program = PICkitFunctions.DeviceBuffers.ProgramMemory;
        Assert.Equal(new uint[] { 0xFFFF, 0xFFFF, 0x3412, 0xFF56 }, new[] { program[0], program[0x80], program[0x81], program[0x82] });
        Assert.Equal(new uint[] { 0xFFFF, 0xABFF }, new[] { PICkitFunctions.DeviceBuffers.ConfigWords[0], PICkitFunctions.DeviceBuffers.ConfigWords[1] });
    }

    [Theory]
    [InlineData(":0400000012345678FF")]         // checksum
    [InlineData(":0400000012345678")]           // shorter than its length
    [InlineData("0400000012345678E8")]          // no start code
    [InlineData(":04000000123456ZZE8")]         // not hex
    [InlineData(null)]                          // no file
    public void ImportRejectsABadFile(string line)
    {
        // Each bad line sits between two good records, so failure must come from that line alone.
        string file = line == null ? Path.Combine(Path.GetTempPath(), "missing.hex") :
            FormTests.HexFile("bad.hex", FormTests.Record(0, 0, 0x01, 0x02), line, FormTests.Record(0, 1));
        Assert.Equal(Constants.FileRead.failed, ImportExportHex.ImportHexFile(file));
    }
}
