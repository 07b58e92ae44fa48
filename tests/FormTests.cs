using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using PICkit2V2;
using QwikProgram2v2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FormTests
{
    [Fact]
    public void StartDetectsProgrammerAndChip()
    {
        using (QwikProgram2Form form = Start())
            Assert.Equal("PICkit 2 v2.1.0, PIC18F45K20 rev. 03 detected.", Status(form));
    }

    // Sets the stand-in's scene as a fresh plug-in, then starts the program.
    static QwikProgram2Form Start(string firmware = null, string chip = null, string power = null)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Environment.SetEnvironmentVariable("PK2_STANDIN_FIRMWARE", "none");
        PICkitFunctions.DetectPICkit2Device();
        Environment.SetEnvironmentVariable("PK2_STANDIN_FIRMWARE", firmware);
        Environment.SetEnvironmentVariable("PK2_STANDIN_CHIP", chip);
        Environment.SetEnvironmentVariable("PK2_STANDIN_POWER", power);
        QwikProgram2Form form = new QwikProgram2Form();
        WaitReady(form);
        return form;
    }

    // Pumps the form until its worker is done: Write or Detect is enabled again.
    static void WaitReady(QwikProgram2Form form)
    {
        DateTime end = DateTime.Now.AddSeconds(60);
        do
        {
            Application.DoEvents();
            Thread.Sleep(5);
        }
        while (!(Button(form).Enabled || Menu(form, "Device", "Detect").Enabled) && DateTime.Now < end);
        Application.DoEvents();
    }

    static string Status(Form form)
    {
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
        throw new ArgumentException(item);
    }
}
