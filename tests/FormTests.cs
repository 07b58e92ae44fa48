/*
 * Drives the QwikProgram2 form the way a user would, through its Write/Update button, its Device
 * menu and its hex-file dialog handler, then reads back the status bar, the file label and the
 * chip's memory. The programmer is controlled through the PK2_STANDIN_FIRMWARE, PK2_STANDIN_CHIP
 * and PK2_STANDIN_POWER environment variables, which Start sets before each form is created and
 * some tests change before clicking Detect. Every action ends in WaitReady, which pumps Windows
 * messages until the form's background work has re-enabled its controls. Hex images are built
 * record by record with Record and HexFile, so each test controls the exact bytes programmed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PICkit2V2;
using QwikProgram2v2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// All tests share static PICkitFunctions state and process environment variables, which is why the
/// assembly attribute above turns off parallel test runs.
/// </summary>
public class FormTests
{
    [Fact]
    public void StartDetectsProgrammerAndChip()
    {
        using (QwikProgram2Form form = Start())
            Assert.Equal("PICkit 2 v2.1.0, PIC18F45K20 rev. 03 detected.", Status(form));
    }

    [Theory]
    [InlineData("none", null, null, "PICkit 2 not detected.")]
    [InlineData(null, "none", null, "PICkit 2 v2.1.0 detected.")]
    [InlineData(null, "4C01", null, "PICkit 2 v2.1.0, PIC18F46J50 rev. 01 detected.")]
    [InlineData(null, "2183", null, "PICkit 2 v2.1.0 detected.")]
    [InlineData(null, null, "vdd", "Warning: Vdd contention detected.")]
    [InlineData(null, null, "vpp", "Warning: Vss contention detected.")]
    [InlineData(null, null, "both", "Warning: Vdd and Vss contention detected. ")]
    [InlineData("1.5.4", null, null, "Firmware update required.  Click Update.")]
    [InlineData("bootloader", null, null, "Firmware update required.  Click Update.")]
    public void DetectShowsWhatIsFound(string firmware, string chip, string power, string status)
    {
        using (QwikProgram2Form form = Start())
        {
            // A null value removes the variable, so only the variables given in the row take
            // effect on the next detection.
            Environment.SetEnvironmentVariable("PK2_STANDIN_FIRMWARE", firmware);
            Environment.SetEnvironmentVariable("PK2_STANDIN_CHIP", chip);
            Environment.SetEnvironmentVariable("PK2_STANDIN_POWER", power);
            Click(form, Menu(form, "Device", "Detect"));
            Assert.Equal(status, Status(form));
            // Only old firmware or a programmer in bootloader mode relabels the button as Update;
            // every other row expects it to stay Write.
            Assert.Equal(firmware == "1.5.4" || firmware == "bootloader" ? "Update" : "Write", Button(form).Text);
        }
    }

    [Fact]
    public void OpenHexFileLoadsAnImageAndRejectsABadOne()
    {
        using (QwikProgram2Form form = Start())
        {
            // The second name is long enough that the label shows only its end.
            string first = K20Image("first.hex", 0x12), second = K20Image("second_image_in_a_long_name.hex", 0x34);
            Open(form, first);
            // A long path is shortened to its first 3 characters, "..." and its last 16
            // characters.
            Assert.Equal(first.Substring(0, 3) + "..." + first.Substring(first.Length - 16), Label(form));
            Assert.True(Button(form).Enabled);
            Open(form, second);
            // "_a_long_name.hex" is exactly the 16 characters the label keeps.
            Assert.EndsWith("_a_long_name.hex", Label(form));
            // The bytes of this record add up to 0x118, so the correct checksum would be E8, not
            // FF; the failed load also clears the image that was loaded before.
            Open(form, HexFile("bad.hex", ":0400000012345678FF"));
            Assert.Equal("(no hex file loaded)", Label(form));
            Assert.False(Button(form).Enabled);
        }
    }

    [Fact]
    public void StartLoadsTheImageNamedForThePart()
    {
        // At startup the form loads a file named after the detected part from the current
        // directory, so the copy must exist before Start.
        File.Copy(K20Image("any.hex", 0x56), "qbPIC18F45K20.hex", true);
        try
        {
            using (QwikProgram2Form form = Start())
                Assert.Equal("qbPIC18F45K20.hex", Label(form));
        }
        finally
        {
            // Deleted so later tests start with no image loaded.
            File.Delete("qbPIC18F45K20.hex");
        }
    }

    [Theory]
    [InlineData("2083")]
    [InlineData("4C01")]
    public void WriteProgramsAndVerifiesBothParts(string chip)
    {
        using (QwikProgram2Form form = Start(chip: chip))
        {
            // Two writes in a row, so the second value must replace the first on the chip.
            foreach (byte value in new byte[] { 0x12, 0x34 })
            {
                string image = chip == "2083" ? K20Image("k20_" + value + ".hex", value) : HexFile("j50_" + value + ".hex",
                    Record(0, 0, value, 0xEF, 0x00, 0xF0), Record(0x0FF0, 0, value, value, value, value),
                    Record(0xFFF8, 0, 0xA1, 0xF7, 0xBF, 0xF4, 0xC7, 0xFD, 0xFF, 0xF1), Record(0, 1));
                // The companion file holds the value as four hex digits, for example "0034"
                // followed by a newline for 0x34.
                File.WriteAllText(image + ".vector", value.ToString("X4") + "\n");
                Open(form, image);
                Click(form, Button(form));
                Assert.Equal("Programming successful.", Status(form));
                // The two data bytes are read back as one little-endian word: for 0x12 the
                // expected word is 0x1212.
                Assert.Equal(value | value << 8, ChipWord(chip == "2083" ? 0x0100 : 0x0FF0));
                // With 0x34 the expected word is 0xEF00 | 0x1A = 0xEF1A.
                Assert.Equal(0xEF00 | value >> 1, ChipWord(0x200028));      // the debug vector's first word
            }
            // The bytes A1 F7 written at 0xFFF8 read back little-endian as 0xF7A1.
            if (chip == "4C01")
                Assert.Equal(0xF7A1, ChipWord(0xFFF8));      // config, in the last row
        }
    }

    [Fact]
    public void EraseBlanksTheChipAndAWriteAfterItVerifies()
    {
        using (QwikProgram2Form form = Start())
        {
            string image = K20Image("erase.hex", 0x78);
            Open(form, image);
            Click(form, Button(form));
            Click(form, Menu(form, "Device", "Erase"));
            Assert.Equal("Erasure successful.", Status(form));
            Assert.Equal("(no hex file loaded)", Label(form));
            Open(form, image);
            Click(form, Button(form));
            Assert.Equal("Programming successful.", Status(form));
        }
    }

    [Fact]
    public void WriteReportsAWordThatDoesNotVerify()
    {
        using (QwikProgram2Form form = Start())
        {
            Open(form, K20Image("broken.hex", 0x9A));
            // A write script that reads instead leaves the chip blank.
            DevicePartParams part = PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart];
            part.ProgMemWrScript = part.ProgMemRdScript;
            Click(form, Button(form));
            // The image loaded fine, so the failure can only come from comparing chip memory
            // against the image.
            Assert.Equal("Program memory programming failed.", Status(form));
        }
    }

    [Fact]
    public void WriteDuringAContentionWarningLeavesTheFormReady()
    {
        using (QwikProgram2Form form = Start(power: "vdd"))
        {
            Open(form, K20Image("contention.hex", 0x42));
            Click(form, Button(form));
            Assert.Equal("Warning: Vdd contention detected.", Status(form));
            Assert.True(Menu(form, "Device", "Detect").Enabled);
        }
    }

    [Fact]
    public void UpdateLoadsTheFirmwareIntoAProgrammerWithOldFirmware()
    {
        using (QwikProgram2Form form = Start("1.5.4"))
        {
            string folder = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();      // no firmware image there
            try
            {
                Click(form, Button(form));
            }
            finally
            {
                Environment.CurrentDirectory = folder;
            }
            // The first click ran from the temp folder, so the firmware file was not found.
            Assert.Equal("Firmware download failed.", Status(form));
            // The working directory is restored, so this click finds the firmware, and afterwards
            // the programmer is detected again with the new version.
            Click(form, Button(form));
            Assert.Equal("PICkit 2 v2.1.0, PIC18F45K20 rev. 03 detected.", Status(form));
            Assert.Equal("Write", Button(form).Text);
            Assert.Equal("(no hex file loaded)", Label(form));     // the firmware is no image for the chip
            Assert.False(Button(form).Enabled);
        }
    }

    [Fact]
    public void BootloaderDownloadAndVerifyFail()
    {
        BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
        // Each Start runs a detection with the given firmware setting and the form is disposed at
        // once; only the resulting programmer state matters to the bootloader calls that follow.
        Start("none").Dispose();
        Assert.False(Pk2BootLoader.ReadHexAndDownload(worker, "PK2V020100.hex"));   // no programmer
        Start("bootloader").Dispose();
        Assert.False(Pk2BootLoader.ReadHexAndDownload(worker, "missing.hex"));
        // Verify fails before any download because the programmer does not yet hold this image.
        Assert.False(Pk2BootLoader.ReadHexAndVerify(worker, "PK2V020100.hex"));     // not loaded yet
        Assert.True(Pk2BootLoader.ReadHexAndDownload(worker, "PK2V020100.hex"));
        Assert.True(Pk2BootLoader.ReadHexAndVerify(worker, "PK2V020100.hex"));
        // Verifying against a different image must fail after a successful download.
        Assert.False(Pk2BootLoader.ReadHexAndVerify(worker, K20Image("other.hex", 0x01)));
    }

    // Sets the stand-in's scene as a fresh plug-in, then starts the program.
    static QwikProgram2Form Start(string firmware = null, string chip = null, string power = null)
    {
        // BackgroundWorker raises its completion events through the current synchronization
        // context; with a Windows Forms context they are queued to this thread and run during
        // Application.DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Detecting once with no programmer first means the new form does not begin from the
        // programmer state left by the previous test.
        Environment.SetEnvironmentVariable("PK2_STANDIN_FIRMWARE", "none");
        PICkitFunctions.DetectPICkit2Device();
        Environment.SetEnvironmentVariable("PK2_STANDIN_FIRMWARE", firmware);
        Environment.SetEnvironmentVariable("PK2_STANDIN_CHIP", chip);
        Environment.SetEnvironmentVariable("PK2_STANDIN_POWER", power);
        QwikProgram2Form form = new QwikProgram2Form();
        form.Show();
        WaitReady(form);
        return form;
    }

    // Pumps the form until its worker is done: Write or Detect is enabled again.
    static void WaitReady(QwikProgram2Form form)
    {
        // After 60 seconds the loop gives up without failing, and the test's own assertions then
        // report the wrong state.
        DateTime end = DateTime.Now.AddSeconds(60);
        do
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        while (!(Button(form).Enabled || Menu(form, "Device", "Detect").Enabled) && DateTime.Now < end);
        // One more pump lets any queued completion handlers update the status text before the
        // caller reads it.
        Application.DoEvents();
    }

    // An image for the PIC18F45K20: code, and config at 0x300000.
    static string K20Image(string name, byte value)
    {
        // Records in order: a 4-byte code record at 0, two value bytes at 0x0100, an extended
        // linear address of 0x0030 so the next record lands at 0x300000, 16 config bytes, and the
        // end-of-file record.
        return HexFile(name, Record(0, 0, value, 0xEF, 0x00, 0xF0), Record(0x0100, 0, value, value),
            Record(0, 4, 0x00, 0x30), Record(0, 0, 0x00, 0x08, 0x1F, 0x1F, 0x00, 0x88, 0x81, 0x00, 0x0F, 0xC0, 0x0F, 0xE0, 0x0F, 0x40),
            Record(0, 1));
    }

    public static string HexFile(string name, params string[] records)
    {
        // Files go into a qp2tests folder under the temp path; CreateDirectory does nothing if it
        // already exists, and WriteAllLines overwrites an earlier file of the same name.
        string path = Path.Combine(Path.GetTempPath(), "qp2tests", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, records);
        return path;
    }

    /// <summary>
    /// Builds one Intel HEX record: length, 16-bit address high byte first, type, data, then a
    /// checksum that makes all bytes sum to zero modulo 256. Record(0, 1) gives bytes 00 00 00 01
    /// with sum 1, so the checksum is (byte)-1 = 0xFF and the result is ":00000001FF".
    /// </summary>
    public static string Record(int address, int type, params byte[] data)
    {
        byte[] record = new byte[data.Length + 4];
        record[0] = (byte)data.Length;
        record[1] = (byte)(address >> 8);
        record[2] = (byte)address;
        record[3] = (byte)type;
        data.CopyTo(record, 4);
        int sum = 0;
        foreach (byte b in record)
            sum += b;
        return ":" + BitConverter.ToString(record).Replace("-", "") + ((byte)-sum).ToString("X2");
    }

    // As the dialog does when a file is chosen.
    static void Open(QwikProgram2Form form, string fileName)
    {
        ((OpenFileDialog)Private(form, "openHexFileDialog")).FileName = fileName;
        // The form's private FileOk handler is called through reflection with a null sender; it
        // reads the file name set on the dialog just above.
        typeof(QwikProgram2Form).GetMethod("openHexFileDialog_FileOk", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(form, new object[] { null, new CancelEventArgs() });
    }

    static void Click(QwikProgram2Form form, object control)
    {
        // Buttons and menu items have separate PerformClick methods, so the control's type decides
        // which one is called.
        if (control is Button)
            ((Button)control).PerformClick();
        else
            ((ToolStripItem)control).PerformClick();
        // Every click can start background work, so the caller only continues once the form is
        // ready again.
        WaitReady(form);
    }

    // The word the chip holds at a byte address, read with the active part's scripts.
    static int ChipWord(int address)
    {
        // The address is sent first, the address-set script applies it, and the read script then
        // uploads one word.
        PICkitFunctions.DownloadAddress3(address);
        PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemAddrSet, 1);
        PICkitFunctions.RunScriptUploadNoLen2(PICkitScripts.ScriptProgMemRd, 1);
        // The word is taken little-endian from bytes 1 and 2 of the reply, skipping its first
        // byte.
        return BitConverter.ToUInt16(PICkitFunctions.Usb_read_array, 1);
    }

    static object Private(object owner, string field)
    {
        // A missing field name makes GetField return null, and GetValue then throws.
        return owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    static string Label(Form form)
    {
        // Searches nested controls too; indexing [0] throws if no control has this name.
        return form.Controls.Find("labelHexFilename", true)[0].Text;
    }

    static string Status(Form form)
    {
        // The first status strip item holds the message text.
        return ((StatusStrip)form.Controls.Find("statusStrip", true)[0]).Items[0].Text;
    }

    static Button Button(Form form)
    {
        return (Button)form.Controls.Find("buttonWrite", true)[0];
    }

    static ToolStripMenuItem Menu(Form form, string menu, string item)
    {
        foreach (ToolStripMenuItem top in form.MainMenuStrip.Items)
            if (top.Text == menu)
                foreach (ToolStripItem sub in top.DropDownItems)
                    if (sub.Text == item)
                        return (ToolStripMenuItem)sub;
        // Reaching here means no menu held the item, so the error names the item that was looked
        // for.
        throw new ArgumentException(item);
    }
}
