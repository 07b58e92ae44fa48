/*
 * A WinForms window drives a PICkit 2 programmer through the PICkit2V2 library. It detects the
 * programmer and an attached PIC, loads a hex image plus an optional .vector file, and then
 * writes, erases, or updates the programmer's firmware. Every device job runs on the
 * BackgroundWorker mBW: a menu or button handler checks that state is ready, marks it busy and
 * passes a QP2Task to RunWorkerAsync, and mBW_RunWorkerCompleted sets it back to ready. The worker
 * methods report text and percentages through ReportProgress, which mBW_ProgressChanged shows in
 * the status label and progress bar on the UI thread. The detection flags, hexFilename,
 * contentionMsg and debugVector are shared by both threads, and updateGUI derives from them which
 * controls are enabled.
 */
namespace QwikProgram2v2
{
    #region Using directives

    using System;
    using System.Drawing;
    using System.IO;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.ComponentModel;

    using PICkit2V2;

    #endregion

    /// <summary>
    /// The form holds the programming logic as well as the UI. The worker-thread methods all work
    /// on the static PICkitFunctions state (DevFile, ActivePart, DeviceBuffers) through the same
    /// part and family lookups.
    /// </summary>
    public class QwikProgram2Form : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem loadHexFileToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripSeparator sepToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem usageGuideToolStripMenuItem;
        private GroupBox groupBoxConfiguration;
        private Label labelSource;
        private Button buttonWrite;
        private Label labelHexFilename;
        private ProgressBar progressBar;
        private StatusStrip statusStrip;
        private ToolStripLabel labelStatus;
        private OpenFileDialog openHexFileDialog;
        private Timer timer;
        private ToolStripMenuItem deviceToolStripMenuItem;
        private ToolStripMenuItem eraseToolStripMenuItem;
        private ToolStripMenuItem detectToolStripMenuItem;
        /// <summary>
        /// mBW is created in InitBW rather than in InitializeComponent, so its handlers and worker
        /// options are set there.
        /// </summary>
        private System.ComponentModel.BackgroundWorker mBW;

        /// <summary>
        /// ready lets a handler start a job. busy is set by the handler before RunWorkerAsync and
        /// is cleared only in mBW_RunWorkerCompleted. This keeps a second RunWorkerAsync from being
        /// called while the worker is still running, which would throw.
        /// </summary>
        QP2State state;
        /// <summary>
        /// Empty means no image is loaded. Otherwise it holds the path given to the hex importer,
        /// or the firmware image name that detectPICkit2 sets when an update is needed. updateGUI
        /// enables Write only when it is non-empty.
        /// </summary>
        string hexFilename;
        /// <summary>
        /// This is non-empty after checkForPowerErrors saw a power error. It then blocks writing in
        /// buttonWrite_Click and becomes the final status text of a detect.
        /// </summary>
        string contentionMsg;
        /// <summary>
        /// These flags are written by the detect methods on the worker thread and read by updateGUI
        /// and the click handlers on the UI thread.
        /// </summary>
        bool picDetected, pickitDetected, needFirmwareUpdate;
        /// <summary>
        /// This holds the first line of the .vector file, read as hex. deviceWrite programs it and
        /// deviceVerify checks it. When a loaded image has no vector file, it keeps its previous
        /// value, which is 0 at start-up.
        /// </summary>
        uint debugVector;
        /// <summary>
        /// When true, detectPICkit2 treats the programmer as needing a firmware update even on a
        /// good connection. downloadNewFirmware clears it before re-detecting.
        /// </summary>
        bool debugFW;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components owns the designer-created timer, so disposing it also releases the timer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(QwikProgram2Form));
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadHexFileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sepToolStripMenuItem = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deviceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.eraseToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.detectToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.usageGuideToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBoxConfiguration = new System.Windows.Forms.GroupBox();
            this.labelHexFilename = new System.Windows.Forms.Label();
            this.labelSource = new System.Windows.Forms.Label();
            this.buttonWrite = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.openHexFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.menuStrip1.SuspendLayout();
            this.groupBoxConfiguration.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.BackColor = System.Drawing.SystemColors.Control;
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.deviceToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(312, 24);
            this.menuStrip1.TabIndex = 0;
            this.menuStrip1.Text = "menuStrip";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.loadHexFileToolStripMenuItem,
            this.sepToolStripMenuItem,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(35, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // loadHexFileToolStripMenuItem
            // 
            this.loadHexFileToolStripMenuItem.Name = "loadHexFileToolStripMenuItem";
            this.loadHexFileToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.loadHexFileToolStripMenuItem.Text = "Open hex file...";
            this.loadHexFileToolStripMenuItem.Click += new System.EventHandler(this.loadHexFileToolStripMenuItem_Click);
            // 
            // sepToolStripMenuItem
            // 
            this.sepToolStripMenuItem.Name = "sepToolStripMenuItem";
            this.sepToolStripMenuItem.Size = new System.Drawing.Size(158, 6);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // deviceToolStripMenuItem
            // 
            this.deviceToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.detectToolStripMenuItem,
            this.eraseToolStripMenuItem});
            this.deviceToolStripMenuItem.Name = "deviceToolStripMenuItem";
            this.deviceToolStripMenuItem.Size = new System.Drawing.Size(51, 20);
            this.deviceToolStripMenuItem.Text = "Device";
            // 
            // eraseToolStripMenuItem
            // 
            this.eraseToolStripMenuItem.Name = "eraseToolStripMenuItem";
            this.eraseToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.eraseToolStripMenuItem.Text = "Erase";
            this.eraseToolStripMenuItem.Click += new System.EventHandler(this.eraseToolStripMenuItem_Click);
            // 
            // detectToolStripMenuItem
            // 
            this.detectToolStripMenuItem.Name = "detectToolStripMenuItem";
            this.detectToolStripMenuItem.Size = new System.Drawing.Size(152, 22);
            this.detectToolStripMenuItem.Text = "Detect";
            this.detectToolStripMenuItem.Click += new System.EventHandler(this.detectToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.usageGuideToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(40, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // usageGuideToolStripMenuItem
            // 
            this.usageGuideToolStripMenuItem.Name = "usageGuideToolStripMenuItem";
            this.usageGuideToolStripMenuItem.Size = new System.Drawing.Size(156, 22);
            this.usageGuideToolStripMenuItem.Text = "Usage guide...";
            this.usageGuideToolStripMenuItem.Click += new System.EventHandler(this.usageGuideToolStripMenuItem_Click);
            // 
            // groupBoxConfiguration
            // 
            this.groupBoxConfiguration.Controls.Add(this.labelHexFilename);
            this.groupBoxConfiguration.Controls.Add(this.labelSource);
            this.groupBoxConfiguration.Controls.Add(this.buttonWrite);
            this.groupBoxConfiguration.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxConfiguration.ForeColor = System.Drawing.Color.Black;
            this.groupBoxConfiguration.Location = new System.Drawing.Point(12, 27);
            this.groupBoxConfiguration.Name = "groupBoxConfiguration";
            this.groupBoxConfiguration.Size = new System.Drawing.Size(288, 42);
            this.groupBoxConfiguration.TabIndex = 1;
            this.groupBoxConfiguration.TabStop = false;
            this.groupBoxConfiguration.Text = "Configuration";
            // 
            // labelHexFilename
            // 
            this.labelHexFilename.AutoSize = true;
            this.labelHexFilename.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelHexFilename.Location = new System.Drawing.Point(64, 19);
            this.labelHexFilename.Name = "labelHexFilename";
            this.labelHexFilename.Size = new System.Drawing.Size(0, 13);
            this.labelHexFilename.TabIndex = 2;
            // 
            // labelSource
            // 
            this.labelSource.AutoSize = true;
            this.labelSource.Location = new System.Drawing.Point(6, 19);
            this.labelSource.Name = "labelSource";
            this.labelSource.Size = new System.Drawing.Size(51, 13);
            this.labelSource.TabIndex = 1;
            this.labelSource.Text = "Source:";
            // 
            // buttonWrite
            // 
            this.buttonWrite.Location = new System.Drawing.Point(208, 14);
            this.buttonWrite.Name = "buttonWrite";
            this.buttonWrite.Size = new System.Drawing.Size(74, 22);
            this.buttonWrite.TabIndex = 0;
            this.buttonWrite.Text = "Write";
            this.buttonWrite.UseVisualStyleBackColor = true;
            this.buttonWrite.Click += new System.EventHandler(this.buttonWrite_Click);
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 76);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(287, 12);
            this.progressBar.TabIndex = 2;
            // 
            // statusStrip
            // 
            this.statusStrip.Location = new System.Drawing.Point(0, 96);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(312, 22);
            this.statusStrip.SizingGrip = false;
            this.statusStrip.TabIndex = 3;
            this.statusStrip.Text = "statusStrip";
            // 
            // openHexFileDialog
            // 
            this.openHexFileDialog.FileName = "openFileDialog1";
            this.openHexFileDialog.Filter = "HEX files|*.hex|All files|*.*";
            this.openHexFileDialog.FileOk += new System.ComponentModel.CancelEventHandler(this.openHexFileDialog_FileOk);
            // 
            // timer
            // 
            this.timer.Interval = 5000;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // QwikProgram2Form
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(312, 118);
            this.Controls.Add(this.statusStrip);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.groupBoxConfiguration);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "QwikProgram2Form";
            this.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.Text = "QwikProgram 2";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBoxConfiguration.ResumeLayout(false);
            this.groupBoxConfiguration.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        public QwikProgram2Form()
        {
            // The worker must exist before the detect job at the end of the constructor is queued.
            InitializeComponent();
            InitBW();

            // The status label is added here in code, because the designer's status strip is
            // created with no items.
            labelStatus = new ToolStripLabel();
            statusStrip.Items.Add(labelStatus);

            progressBar.Value = 0;
            progressBar.Maximum = 100;   
            state = QP2State.ready;

            picDetected = pickitDetected = needFirmwareUpdate = false;
            hexFilename = contentionMsg = "";
            debugVector = 0;

            // This sets the supply voltage before any detection runs. detectPIC sets the same
            // value again after each device detection.
            PICkit2V2.PICkitFunctions.SetVDDVoltage(5.0f);                      // Set VDD to 5.0 volts

            // A bad device file only shows the message. Construction continues and the first
            // detect still runs.
            if (loadDeviceFile() == false)
            {
                // if this returns false, it's not possible to continue
                MessageBox.Show("Invalid device file.\nPlease reinstall QwikProgram 2.",
                    "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // The form is marked busy before the first detect, so the menus and Write stay
            // disabled until mBW_RunWorkerCompleted runs.
            state = QP2State.busy;
            updateGUI();
            // detectAutoLoad also tries to import the qb<part>.hex image for whatever PIC is
            // found.
            mBW.RunWorkerAsync(QP2Task.detectAutoLoad);
            timer.Start();
        }

        #region Background Worker
        private void InitBW()
        {
            mBW = new System.ComponentModel.BackgroundWorker();
            mBW.RunWorkerCompleted +=
                new System.ComponentModel.RunWorkerCompletedEventHandler(mBW_RunWorkerCompleted);
            mBW.ProgressChanged +=
                new System.ComponentModel.ProgressChangedEventHandler(mBW_ProgressChanged);
            mBW.DoWork += new System.ComponentModel.DoWorkEventHandler(mBW_DoWork);
            // This must be true, or the ReportProgress calls made by every worker method would
            // throw.
            mBW.WorkerReportsProgress = true;
            mBW.WorkerSupportsCancellation = true;
        }

        /// <summary>
        /// This runs after every job, whether it succeeded or not.
        /// </summary>
        private void mBW_RunWorkerCompleted(object sender,
            System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // This event handler is called when the background thread finishes.
            // This method runs on the main thread.
            state = QP2State.ready;
            // An exception thrown inside mBW_DoWork arrives here as e.Error and replaces the
            // status text. One example is a malformed .vector line during auto-load.
            if (e.Error != null)
                labelStatus.Text = "Error: " + e.Error.Message;
            updateGUI();
        }

        private void mBW_ProgressChanged(object sender,
            System.ComponentModel.ProgressChangedEventArgs e)
        {
            // This event handler deals with the results of the background operation.
            progressBar.Value = e.ProgressPercentage;
            // UserState is a string in every ReportProgress call of this class, so the cast holds.
            labelStatus.Text = (string)(e.UserState);
            updateGUI();
        }

        private void mBW_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // This method runs on a thread other than the main thread.
            BackgroundWorker bw = (BackgroundWorker)sender;
            // The task chosen by the handler selects the method. Each of these methods talks to
            // the PICkit 2 from this thread and passes results back only through ReportProgress
            // and the shared fields.
            QP2Task task = (QP2Task)e.Argument;
            switch (task)
            {
                case QP2Task.detectAutoLoad:
                    detectEverything(bw, true);
                break;

                case QP2Task.detect:
                    detectEverything(bw, false);
                break;

                case QP2Task.downloadHex:
                    deviceWrite(bw);
                break;

                case QP2Task.downloadFW:
                    downloadNewFirmware(bw);
                break;
            }
        }
        #endregion

        #region Event Handling
        private void loadHexFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The dialog opens only when idle and when both the programmer and a PIC are present.
            // The import itself happens in openHexFileDialog_FileOk.
            if (state == QP2State.ready)
                if (picDetected && pickitDetected)
                {
                    openHexFileDialog.ShowDialog();
                }
            updateGUI();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void usageGuideToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The shell opens help.html, resolved against the current working directory, with its
            // default handler.
            Process.Start("help.html");
        }

        /// <summary>
        /// The Write button serves two jobs. When everything is ready it writes the hex image;
        /// otherwise, while needFirmwareUpdate is set, it is labelled Update and reflashes the
        /// programmer. state is set to busy before the choice so that updateGUI greys out the
        /// controls, and it goes straight back to ready when neither job applies.
        /// </summary>
        private void buttonWrite_Click(object sender, EventArgs e)
        {
            if (state != QP2State.ready)
                return;

            state = QP2State.busy;
            updateGUI();
            // A pending contention warning blocks the write even when an image is loaded.
            if (pickitDetected && picDetected &&
                hexFilename.Length > 0 && contentionMsg.Length == 0)
            {
                mBW.RunWorkerAsync(QP2Task.downloadHex);
            }
            else if (needFirmwareUpdate)
            {
                mBW.RunWorkerAsync(QP2Task.downloadFW);
            }
            else
            {
                state = QP2State.ready;
                updateGUI();
            }
        }

        /// <summary>
        /// This handler runs on the UI thread, so the hex import and the .vector parse for a chosen
        /// file happen there rather than in the worker.
        /// </summary>
        private void openHexFileDialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (state == QP2State.ready)
                if (picDetected && pickitDetected)
                {
                    importHexAndVectorFiles(openHexFileDialog.FileName);
                }
            updateGUI();
        }
        #endregion

        #region Threaded Functions
        /// <summary>
        /// Progress goes to 0, then 50, then 100 with the final message. contentionMsg takes
        /// priority over the firmware message, and both return before the normal summary is built.
        /// </summary>
        private void detectEverything(BackgroundWorker bw, bool autoLoad)
        {
            bw.ReportProgress(0, "Searching for PICkit 2...");
            detectPICkit2(bw);      // sets pickitDetected and needFirmwareUpdate, if able
            if (pickitDetected)
            {
                bw.ReportProgress(50, "Searching for PIC...");
                checkForPowerErrors();
                detectPIC();    // sets picDetected

                if (picDetected)
                {
                    // Release PICkit2 buffer space ------------
                    PICkit2V2.PICkitFunctions.ResetBuffers();

                    // The file name is built from the detected part. For a part named 16F77 it
                    // imports qb16F77.hex from the current directory and, through
                    // importHexAndVectorFiles, looks for qb16F77.hex.vector. If the import does
                    // not report success, hexFilename ends up empty.
                    if (autoLoad)
                        importHexAndVectorFiles("qb" + PICkit2V2.PICkitFunctions.DevFile.PartsList[PICkit2V2.PICkitFunctions.ActivePart].PartName + ".hex");
                }
                else
                {
                    // Without a PIC, any previously loaded image name is dropped, so Write stays
                    // disabled until a new image is loaded.
                    hexFilename = "";
                    // Release PICkit2 buffer space ------------
                    PICkit2V2.PICkitFunctions.ResetBuffers();
                }
            }

            if (contentionMsg.Length > 0)
            {
                bw.ReportProgress(100, contentionMsg);
                return;
            }

            if (needFirmwareUpdate)
            {
                bw.ReportProgress(100, "Firmware update required.  Click Update.");
                return;
            }

            // generate the status message
            string retMsg;
            // With both devices found, the text is the three pieces shown in the comments below,
            // followed by " detected.". Without the programmer it reads "PICkit 2 not detected.".
            if (pickitDetected)
            {
                retMsg = "PICkit 2 v" + PICkit2V2.PICkitFunctions.FirmwareVersion;
                if (picDetected)
                { 
                    retMsg += ", " +                                                // PICkit 2 v1.5.4
                        PICkit2V2.PICkitFunctions.DevFile.PartsList[PICkit2V2.PICkitFunctions.ActivePart].PartName +        // 16F77
                        " rev. " + PICkit2V2.PICkitFunctions.ActiveRev;                                                      // rev. A2
                } 
            }
            else retMsg = "PICkit 2 not";

            retMsg += " detected.";

            // put the final result in the status bar
            bw.ReportProgress(100, retMsg);
        }

        /// <summary>
        /// This is called only after the programmer is found. It overwrites contentionMsg each
        /// time, so removing the power problem and detecting again clears the warning.
        /// </summary>
        private void checkForPowerErrors()
        {
            PICkit2V2.Constants.PICkit2PWR pwr = PICkit2V2.PICkitFunctions.PowerStatus();
            if (pwr == PICkit2V2.Constants.PICkit2PWR.vdderror)
                contentionMsg = "Warning: Vdd contention detected.";
            else if (pwr == PICkit2V2.Constants.PICkit2PWR.vpperror)
                contentionMsg = "Warning: Vss contention detected.";
            else if (pwr == PICkit2V2.Constants.PICkit2PWR.vddvpperrors)
                contentionMsg = "Warning: Vdd and Vss contention detected. ";
            else contentionMsg = "";
        }
        #endregion

        /// <summary>
        /// While busy, every control that could start a job is disabled. When a firmware update is
        /// pending, only the button (relabelled Update) is live. Otherwise Detect is always
        /// available; loading and erasing need both the programmer and a PIC, and Write also needs
        /// a loaded image.
        /// </summary>
        private void updateGUI()
        {
            // process state variables and update GUI 
            if (state != QP2State.ready)
            {
                buttonWrite.Enabled = false;
                loadHexFileToolStripMenuItem.Enabled = false;
                eraseToolStripMenuItem.Enabled = false;
                detectToolStripMenuItem.Enabled = false;
            }
            else
            {
                if (needFirmwareUpdate)
                {
                    buttonWrite.Enabled = true;
                    loadHexFileToolStripMenuItem.Enabled = false;
                    detectToolStripMenuItem.Enabled = false;
                    eraseToolStripMenuItem.Enabled = false;
                    buttonWrite.Text = "Update";
                }
                else
                {
                    buttonWrite.Text = "Write";
                    detectToolStripMenuItem.Enabled = true;
                    if (picDetected && pickitDetected)
                    {
                        loadHexFileToolStripMenuItem.Enabled = true;
                        buttonWrite.Enabled = (hexFilename.Length > 0);
                        eraseToolStripMenuItem.Enabled = true;
                    }
                    else
                    {
                        buttonWrite.Enabled = false;
                        loadHexFileToolStripMenuItem.Enabled = false;
                        eraseToolStripMenuItem.Enabled = false;
                    }
                }
            }

            // update hex label
            if (hexFilename.Length > 0)
                labelHexFilename.Text = shortenHex(hexFilename);
            else labelHexFilename.Text = "(no hex file loaded)";

            // update all the above changes
            this.Update();

        }

        /// <summary>
        /// This succeeds only when the device file reads and its compatibility value is exactly
        /// zero. Negative and positive values both fail.
        /// </summary>
        private bool loadDeviceFile()
        {
            if (PICkitFunctions.ReadDeviceFile())
            {
                // Don't know how the program would get this far and not
                // pass this test.
                if (PICkitFunctions.DevFile.Info.Compatibility < 0)
                    return false;
                else if (PICkitFunctions.DevFile.Info.Compatibility > 0)
                    return false;

                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// rootName is the full hex path. The vector file name is that path with .vector appended,
        /// not a replacement for the extension.
        /// </summary>
        private void importHexAndVectorFiles(string rootName)
        {
            // Set up vector -----------------
            FileInfo vecfile;
            vecfile = new FileInfo(rootName + ".vector");
            if (vecfile.Exists)
            {
                TextReader vecFileStream = vecfile.OpenText();

                string vecFileLine = vecFileStream.ReadLine();
                vecFileStream.Close();
                debugVector = (uint)Int32.Parse(vecFileLine,
                    System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            // -------------------------------

            // Release PICkit2 buffer space ------------
            PICkit2V2.PICkitFunctions.ResetBuffers();

            // Import hex file -------------------------
            Constants.FileRead stat = ImportExportHex.ImportHexFile(rootName);
            // hexFilename is set only on success. On failure the buffers are reset again, so no
            // partial image stays behind for a later write.
            if (stat == Constants.FileRead.success)
            {
                this.hexFilename = rootName;
            }
            else
            {
                hexFilename = "";
                // Release PICkit2 buffer space ------------
                PICkit2V2.PICkitFunctions.ResetBuffers();
            }

        }

        /// <summary>
        /// hexFilename is used as the firmware image here; detectPICkit2 set it when it flagged the
        /// update. Each stage must succeed before the next one runs. Any failure reports a message
        /// at 0% and leaves needFirmwareUpdate set, so the button still offers Update.
        /// </summary>
        private void downloadNewFirmware(BackgroundWorker bw)
        {
            if (!Pk2BootLoader.ReadHexAndDownload(bw, hexFilename))
            {
                bw.ReportProgress(0, "Firmware download failed.");
                return;
            }

            if (!Pk2BootLoader.ReadHexAndVerify(bw, hexFilename))
            {
                bw.ReportProgress(0, "Firmware verification failed.");
                return;
            }

            if (!PICkitFunctions.BL_WriteFWLoadedKey())
            {
                bw.ReportProgress(0, "Firmware update failed.");
                return;
            }

            bw.ReportProgress(0, "Waiting for PICkit 2 to reset...");
            // After the reset request, the loop waits 50 × 100 ms = 5 s and moves the bar from 0
            // to 98 in steps of 2. This gives the programmer time to come back before detection.
            PICkitFunctions.BL_Reset();     // high chance to get a false I/O error due to PICkit2 reset
            // wait for reset
            for (int period=0; period<50; period++)     // 5 seconds total
            {
                bw.ReportProgress(2 * period, "Waiting for PICkit 2 to reset...");
                System.Threading.Thread.Sleep(100);
            }

            // debugFW is cleared before re-detecting so that a successful response now counts as
            // detected, and the firmware image name so that Write waits for an image of the chip.
            debugFW = false;
            hexFilename = "";
            // Detection runs again without auto-load. A successful result here clears
            // needFirmwareUpdate.
            detectEverything(bw, false);
        }

        private void detectPICkit2(BackgroundWorker bw)
        {
            Constants.PICkit2USB dev = PICkit2V2.PICkitFunctions.DetectPICkit2Device();
            // pickitDetected is cleared first, so every outcome other than success reports no
            // programmer.
            pickitDetected = false;
            if (debugFW == false && dev == Constants.PICkit2USB.success)
            {
                pickitDetected = true;
                needFirmwareUpdate = false;
                return;
            }
            else if (debugFW == true || 
                dev == Constants.PICkit2USB.firmwareInvalid ||
                dev == Constants.PICkit2USB.bootloader)
            {
                // Invalid firmware, bootloader mode or debugFW all route to the update path, and
                // the firmware image name goes into hexFilename. Any other result leaves
                // needFirmwareUpdate and hexFilename as they were.
                needFirmwareUpdate = true;
                hexFilename = "PK2V020100.hex";
            }
        }

        private void detectPIC()
        {
            // picDetected mirrors the result of DetectDevice. VDD is set back to 5.0 V afterwards
            // in every case.
            picDetected = false;
            if (PICkitFunctions.DetectDevice(0xFFFFFF, true, false))
            {
                picDetected = true;
            }
            PICkitFunctions.SetVDDVoltage(5.0f);       // set VDD to 5.0 volts
        }

        private string shortenHex(string fullPath)
        {
            const int len = 22;     // max label width divided by font width
            // The label is kept to 22 characters. A longer path keeps its first 3 characters, then
            // "...", then its last 16 characters; a 40-character path becomes 3 + 3 + 16 = 22.
            // Paths of 22 characters or fewer are shown whole.
            if (fullPath.Length > len)
                return fullPath.Substring(0, 3) + "..." + 
                    fullPath.Substring(fullPath.Length - (len - 6));
            else return fullPath;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
                       
        }
        
        /// <summary>
        /// The full sequence is: power on, save OSCCAL and the band gap where the part needs them,
        /// bulk erase, reload the image, hold back config words stored in program memory, stream
        /// program memory in 256-byte blocks, program the debug vector, verify, then write config.
        /// With hexFilename empty it stops after the erase and runs blankCheck instead, which is
        /// how the Erase menu works.
        /// </summary>
        private void deviceWrite(BackgroundWorker bw)
        {
            PICkit2V2.PICkitFunctions.VddOn();
            // For parts with OSSCALSave, the calibration value read from the chip goes into the
            // last program memory word.
            if (PICkit2V2.PICkitFunctions.DevFile.PartsList[PICkit2V2.PICkitFunctions.ActivePart].OSSCALSave)
            {
                PICkitFunctions.ReadOSSCAL();
                PICkitFunctions.DeviceBuffers.ProgramMemory[PICkitFunctions.DeviceBuffers.ProgramMemory.Length - 1] = PICkitFunctions.DeviceBuffers.OSCCAL;
            }

            if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].BandGapMask > 0)
            {
                PICkitFunctions.ReadBandGap();
            }

            // Erase device --------------------
            bool configExcluded = false;

            // The erase runs as three scripts in order. Vpp is on for the bulk erase and is turned
            // off straight after.
            bw.ReportProgress(0, "Erasing device...");
            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
            PICkitFunctions.RunScript(PICkitScripts.ScriptBulkErase, 1);
            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);

            // Some parts need their config written right after the erase, before any program data
            // goes in.
            if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].WriteCfgOnErase)
            {
                PICkitFunctions.WriteConfigOutsideProgMem(false, false);
            }

            // if no hex file is loaded, just return after erasing
            if (hexFilename.Length == 0)
            {
                blankCheck(bw);
                return;
            }

            // Write file to PICkit2 program memory buffers ------------
            bw.ReportProgress(0, "Writing device...");

            // The image is re-read from disk here, because the OSCCAL and config handling above
            // have changed the buffers; the saved OSCCAL is then put back in the last word.
            uint savedOSCCAL = PICkitFunctions.DeviceBuffers.OSCCAL;
            PICkitFunctions.ResetBuffers();
            Constants.FileRead ret = ImportExportHex.ImportHexFile(hexFilename);
            if (ret != Constants.FileRead.success)
            {
                bw.ReportProgress(0, "Couldn't read hex file.");
                return;
            }
            if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].OSSCALSave)
                PICkitFunctions.DeviceBuffers.ProgramMemory[PICkitFunctions.DeviceBuffers.ProgramMemory.Length - 1] = savedOSCCAL;

            // Handle config
            bool configRemoved = false;

            // Config starts in the middle of the last line of the hex file
            // (assuming standard tools/design)
            // 2F-3F line, 3F is EEPROM start address, 2F is CONFIG start address
            // clear config in buffer if config within erase area
            long lastWordProgMem = PICkitFunctions.DevFile.PartsList
                    
                    [PICkitFunctions.ActivePart].ConfigAddr
                    / PICkitFunctions.DevFile.Families
                    [PICkitFunctions.GetActiveFamily()].ProgMemHexBytes;
                    // converted from hex bytes to PIC words 
            int configWords =
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigWords;
            int progMemLen = PICkitFunctions.DeviceBuffers.ProgramMemory.Length;
            uint[] tempConfig = new uint[configWords];
            // The config address, converted to a word index, can fall inside program memory. In
            // that case the last configWords buffer words are copied to tempConfig and replaced
            // with the blank value, so the main pass doesn't program them. For example, with 2
            // config words and a 4096-word buffer, words 4094 and 4095 are saved and blanked.
            if (lastWordProgMem <
                    PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem)
            {
                configRemoved = true;
                
                // clear config from the buffer
                for (int i = configWords; i > 0; i--)
                {
                    tempConfig[i-1] = PICkitFunctions.DeviceBuffers.ProgramMemory[progMemLen - i];
                    PICkitFunctions.DeviceBuffers.ProgramMemory[progMemLen - i] =
                        PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()]
                        .BlankValue;
                }
            }

            // This leaves the last word, which holds OSCCAL, out of the search for the last used
            // location.
            progMemLen--; // -1 for OSCCAL subtraction

            // Program device--------------------
            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);

            if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemWrPrepScript != 0)
            {
                PICkitFunctions.DownloadAddress3(0);
                PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemWrPrep, 1);
            }

            int wrWords = PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemWrWords;
            int bytesPerWord = PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BytesPerLocation;
            // Each download carries 256 bytes. For example, 32 words per write and 2 bytes per
            // location give locationsToDo = 256 / 64 = 4 script runs per block, and bufLoc = 4 ×
            // 32 = 128 words per block.
            int locationsToDo = 256 / (wrWords * bytesPerWord);
            int bufLoc = locationsToDo * wrWords;
            int iterator = 0;
            // The length is trimmed to the last non-blank word and rounded up to whole blocks. If
            // index 300 is the last one used, locations = 301, and 301 / 128 = 2 with 45 left
            // over, so cmdLocs = 3 and progMemLen = 384. Blank words after the image are still
            // sent to fill the last block.
            progMemLen = PICkitFunctions.FindLastUsedInBuffer(PICkitFunctions.DeviceBuffers.ProgramMemory,
                PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BlankValue, progMemLen);
            int locations = progMemLen + 1;
            int cmdLocs = locations / bufLoc;
            if (locations % bufLoc > 0)
                cmdLocs++;
            progMemLen = cmdLocs * bufLoc;

            int locsToProg = progMemLen / bufLoc;
            byte[] downloadStr = new byte[256];

            do
            {
                int bufIndex = 0;
                for (int j = 0; j < bufLoc; j++)
                {
                    if (iterator == progMemLen)
                        break;
                    // Each word is shifted left one bit for families with ProgMemShift, then split
                    // low byte first into bytesPerWord bytes. For example, 0x3FFF shifted becomes
                    // 0x7FFE and goes out as FE 7F.
                    uint memory = PICkitFunctions.DeviceBuffers.ProgramMemory[iterator++];
                    if (PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemShift > 0)
                        memory = memory << 1;
                    
                    downloadStr[bufIndex++] = (byte)(memory & 0xFF);
                    for (int i = 1; i < bytesPerWord; i++)
                    {
                        memory = memory >> 8;
                        downloadStr[bufIndex++] = (byte)(memory & 0xFF);
                    }

                }
                // DataClrAndDownload may not take the whole block in one call. The loop keeps
                // sending from the returned offset until all bufIndex bytes are out.
                int sent = PICkitFunctions.DataClrAndDownload(downloadStr, 0);
                while (sent < bufIndex)
                {
                    sent = PICkitFunctions.DataDownload(downloadStr, sent);
                }
                // The program script runs locationsToDo times over the block just downloaded.
                PICkitFunctions.RunScript(PICkitScripts.ScriptProgMem, locationsToDo);

                // For parts with a write-prep script, the address is reloaded at 0x10000 once
                // exactly 0x8000 words have been sent. This check only matches when a block ends
                // exactly on that word count.
                if (iterator == 0x08000 &&
                    PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemWrPrepScript != 0)
                {
                    PICkitFunctions.DownloadAddress3(0x10000);
                    PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemWrPrep, 1);
                }

                bw.ReportProgress(100 * iterator / progMemLen, "Writing device...");
            }
            while (iterator < progMemLen);
            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);

            // writeLen keeps the rounded block length. Config words are subtracted from it further
            // down when they were held back.
            int writeLen = progMemLen;

            // put back config in buffer progmem
            if (configRemoved) 
                for (int i = configWords; i > 0; i--)
                {
                    // The held-back config words go back into the buffer, so that verify and the
                    // final config write see the file's values.
                    PICkitFunctions.DeviceBuffers.ProgramMemory[PICkitFunctions.DeviceBuffers.ProgramMemory.Length - i] = tempConfig[i - 1];
                }

            // Write debug vector: -----------------------

            // this array holds locations 00800000 - 00800002
            // the following array pulls bytes out of the debug vector
            byte[] debugVectorAry = { 85, 170, 85, 170 };
            // The four bytes come from bits of debugVector. For example, debugVector 0x1234 gives
            // (0x1234 >> 1) & 0xFF = 0x1A, then the fixed 0xEF, then (0x1234 >> 9) & 0xFF = 0x09,
            // then 0xF0 | ((0x1234 >> 17) & 0xF) = 0xF0, so the bytes are 1A EF 09 F0.
            debugVectorAry[0] = (byte)((debugVector >> 1) & 0xff);
            debugVectorAry[1] = 0xef;
            debugVectorAry[2] = (byte)((debugVector >> 9) & 0xff);
            debugVectorAry[3] = (byte)(0xf0 | ((debugVector >> 17) & 0xf));

            // this array programs the debug vector
            byte[] debugVectorDL = 
            { 
               0xda, 0xa6, 0x8e, 0xda, 0xa6, 0x9c, 0xda, 0x20, 
               0x0e, 0xda, 0xf8, 0x6e, 0xda, 0x00, 0x0e, 0xda, 
               0xf7, 0x6e, 0xda, 0x28, 0x0e, 0xda, 0xf6, 0x6e, 
               0xee, 0x04, 0x0d, 0xf1, 0xf1, 0xee, 0x04, 0x0f, 
               0xf1, 0xf1, 0xee, 0x03, 0x00, 0xf3, 0x04, 0xe7, 
               0x2f, 0xf3, 0x00, 0xf2, 0x00, 0xf2, 0x00 
            };

            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
            // The four bytes are downloaded before ExecuteScript runs, and Vpp stays on for both
            // calls.
            PICkitFunctions.DataClrAndDownload(debugVectorAry, 0);
            PICkitFunctions.ExecuteScript(debugVectorDL);

            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);

            // -----------------------

            if (configRemoved)
                writeLen -= configWords;

            // verify file with what's written to the device
            bool verified = deviceVerify(bw, true, writeLen - 1, configExcluded);

            // program config word if appropriate ----------
            if (verified)
            {
                // Config outside program memory is written with WriteConfigOutsideProgMem and read
                // back by verifyConfig. That check alone decides whether success is reported.
                if (configWords > 0 && configRemoved == false)
                {
                    PICkitFunctions.WriteConfigOutsideProgMem(false, false);
                    if (verifyConfig(bw, configWords, (int)lastWordProgMem))
                        bw.ReportProgress(100, "Programming successful.");

                }
                else if (configWords > 0)
                {
                    // Config that was held back is written as one final block. The last
                    // ProgMemWrWords words of the buffer, which now hold the restored config, are
                    // packed the same way as in the main loop and programmed with a single script
                    // run.
                    PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
                    // For example, a 4096-word buffer with 32 words per write starts this block at
                    // word 4064. With a prep script, the address sent is 4064 × AddressIncrement.
                    int lastLocPIC = PICkitFunctions.DeviceBuffers.ProgramMemory.Length - PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemWrWords;

                    if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemWrPrepScript != 0)
                    {
                        PICkitFunctions.DownloadAddress3(lastLocPIC * PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].AddressIncrement);
                        PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemWrPrep, 1);
                    }

                    int i = 0;
                    for (int j = 0; j < PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemWrWords; j++)
                    {
                        uint memory = PICkitFunctions.DeviceBuffers.ProgramMemory[lastLocPIC++];
                        if (PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemShift > 0)
                            memory = memory << 1;
                        downloadStr[i++] = (byte)(memory & 0xFF);
                        for (int k = 1; k < PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BytesPerLocation; k++)
                        {
                            memory = memory >> 8;
                            downloadStr[i++] = (byte)(memory & 0xFF);
                        }
                    }
                    int sent = PICkitFunctions.DataClrAndDownload(downloadStr, 0);
                    while (sent < i)
                    {
                        sent = PICkitFunctions.DataDownload(downloadStr, sent);
                    }
                    PICkitFunctions.RunScript(PICkitScripts.ScriptProgMem, 1);
                    PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);
                    bw.ReportProgress(100, "Programming successful.");
                }
                // VDD is switched off here only after a verified write. When deviceVerify fails,
                // it has already switched VDD off itself.
                conditionalVDDOff();
            }
        }

        /// <summary>
        /// Program memory is read back in 128-byte batches and compared word by word with
        /// DeviceBuffers.ProgramMemory, then the debug vector is checked. writeVerify selects the
        /// failure wording and limits the compare to lastLocation; without it the whole buffer is
        /// checked and success is reported here. The memory compare runs only when an image is
        /// loaded, but the debug vector is checked either way.
        /// </summary>
        private bool deviceVerify(BackgroundWorker bw, bool writeVerify, int lastLocation, bool forceEEVerify)
        {
            bw.ReportProgress(0, "Verifying device...");
            int bytesPerWord = PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BytesPerLocation;
            PICkitFunctions.VddOn();
            byte[] verifyArray = new byte[128];
            int configStart = (int)PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigAddr
                / PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemHexBytes;   // converted from hex bytes to PIC words
            int configWords = PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigWords;
            int progMemLen = PICkitFunctions.DeviceBuffers.ProgramMemory.Length - 1;
            if (writeVerify)
                progMemLen = lastLocation;

            if (hexFilename.Length > 0)
            {
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
                if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrSetScript != 0 &&
                    PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrBytes != 0)
                {
                    PICkitFunctions.DownloadAddress3(0);
                    PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemAddrSet, 1);
                }

                // For example, 32 words per read and 2 bytes per location give locationsToDo = 128
                // / 64 = 2 and progMemToDo = 64 words per batch.
                int locationsToDo = 128 / (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemRdWords * bytesPerWord);
                int progMemToDo = locationsToDo * PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemRdWords;
                int iterator = 0;
                do
                {
                    PICkitFunctions.RunScriptUploadNoLen2(PICkitScripts.ScriptProgMemRd, locationsToDo);
                    // Each batch arrives as two 64-byte USB reads, and each read's data is taken
                    // starting from index 1.
                    Array.Copy(PICkitFunctions.Usb_read_array, 1, verifyArray, 0, 64);
                    PICkitFunctions.GetUpload();    // again to make ISSP work with 8 bit PICs
                    Array.Copy(PICkitFunctions.Usb_read_array, 1, verifyArray, 64, 64);
                    int vptr = 0;
                    for (int i = 0; i < progMemToDo; i++)
                    {
                        int k = 0;
                        // Bytes are reassembled low byte first, up to bytesPerWord. For
                        // ProgMemShift families the value is then shifted right one bit and masked
                        // with BlankValue, which undoes the left shift used when writing.
                        uint memory = verifyArray[vptr + k++];
                        if (k < bytesPerWord)
                        {
                            memory = memory | ((uint)verifyArray[vptr + k++] << 8);
                        }
                        if (k < bytesPerWord)
                        {
                            memory = memory | ((uint)verifyArray[vptr + k++] << 16);
                        }
                        if (k < bytesPerWord)
                        {
                            memory = memory | ((uint)verifyArray[vptr + k++] << 24);
                        }
                        vptr += k;
                        if (PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemShift > 0)
                            memory = (memory >> 1) & PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BlankValue;
                        // The first mismatch powers down and returns false, so later words are not
                        // checked.
                        if (memory != PICkitFunctions.DeviceBuffers.ProgramMemory[iterator++])
                        {
                            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);
                            conditionalVDDOff();
                            if (!writeVerify)
                            {
                                bw.ReportProgress(0, "Program memory verification failed.");
                            }
                            else
                            {
                                bw.ReportProgress(0, "Program memory programming failed.");
                            }
                            return false;
                        }

                        // At 0x8000 words the address is reloaded at 0x10000 and the rest of the
                        // batch is dropped, so the next read starts from the new address.
                        if (iterator == 0x08000 &&
                            PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrSetScript != 0 &&
                            PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrBytes != 0)
                        {
                            PICkitFunctions.DownloadAddress3(0x10000);
                            PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemAddrSet, 1);
                            break;
                        }

                        // The inner loop stops after passing lastLocation, and the outer loop ends
                        // once iterator reaches progMemLen.
                        if (iterator > progMemLen)
                            break;
                    }
                    bw.ReportProgress(100 * iterator / progMemLen, "Verifying device...");

                }
                while (iterator < progMemLen);
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);
            }

            // verify debug vector  -----------------
            byte[] getDebugVecDL =
            { 
               0xda, 0x20, 0x0e, 
               0xda, 0xf8, 0x6e, 
               0xda, 0x00, 0x0e, 
               0xda, 0xf7, 0x6e, 
               0xda, 0x28, 0x0e, 
               0xda, 0xf6, 0x6e, 
               0xee, 0x04, 0x09,  
               0xf2, 0x00, 
               0xf0, 
               0xe9, 0x06, 0x03 
            };
            byte[] debugVectorAry = new byte[4];
            for (int i = 0; i < 4; i++)
                debugVectorAry[i] = 0x55;

            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
            PICkitFunctions.ExecuteScriptUploadNoLen(getDebugVecDL);
            // The reply bytes from index 1 are copied in and compared with the same four values
            // that deviceWrite built from debugVector.
            Array.Copy(PICkitFunctions.Usb_read_array, 1, debugVectorAry, 0, debugVectorAry.Length);

            bool debugVectorMatches = true;
            if (debugVectorAry[0] != (byte)((debugVector >> 1) & 0xff) ||
                debugVectorAry[1] != 0xef ||
                debugVectorAry[2] != (byte)((debugVector >> 9) & 0xff) ||
                debugVectorAry[3] != (byte)(0xf0 | ((debugVector >> 17) & 0xf)))
            {
                debugVectorMatches = false;
            }

            if (debugVectorMatches == false)
            {
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);
                conditionalVDDOff();
                bw.ReportProgress(0, "Debug vector verification failed.");
                return false;
            }
            else PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);
            // --------------------------------
            if (!writeVerify)
            {
                bw.ReportProgress(100, "Verification successful.");
                conditionalVDDOff();
            }

            return true;
        }

        /// <summary>
        /// Config is checked only when its word index lies above program memory; otherwise this
        /// returns true without reading anything. Config words start at index 2 of the USB reply,
        /// two bytes each, low byte first, so bytes 0x84 0x3F give 0x3F84 before shifting and
        /// masking. Both the read word and DeviceBuffers.ConfigWords[i] are masked with
        /// ConfigMasks[i], so bits outside the mask never cause a failure.
        /// </summary>
        private bool verifyConfig(BackgroundWorker bw, int configWords, int configLocation)
        {           

            if (configWords > 0 && configLocation >
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem)
            {
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
                PICkitFunctions.RunScript(PICkitScripts.ScriptConfigRd, 1);
                PICkitFunctions.UploadData();
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);

                int j = 2;
                for (int i = 0; i < configWords; i++)
                {
                    uint cword = PICkitFunctions.Usb_read_array[j++];
                    cword |= (uint)PICkitFunctions.Usb_read_array[j++] << 8;
                    if (PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemShift > 0)
                        cword = (cword >> 1) & PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BlankValue;
                    cword &= PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigMasks[i];
                    uint expectedWord = PICkitFunctions.DeviceBuffers.ConfigWords[i]
                        & PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigMasks[i];
                    if (expectedWord != cword)
                    {
                        conditionalVDDOff();

                        bw.ReportProgress(0, "Configuration verification failed.");
                        return false;
                    }
                }
            }

            return true;
        }

        private void conditionalVDDOff()
        {
            // Every power-off in this class goes through this method, and it switches VDD off each
            // time it is called.
            PICkitFunctions.VddOff();
        }
        #region Erase
        /// <summary>
        /// Erase reuses the write job. Clearing hexFilename makes deviceWrite stop after erasing
        /// and run blankCheck. It also drops the loaded image, so an image must be loaded again
        /// before Write.
        /// </summary>
        private void eraseToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (state != QP2State.ready)
                return;

            state = QP2State.busy;
            hexFilename = "";
            updateGUI();

            mBW.RunWorkerAsync(QP2Task.downloadHex);
        }
        #endregion
        
        private void detectToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (state != QP2State.ready)
                return;

            state = QP2State.busy;
            updateGUI();
            // This runs the auto-load detect, so the current image is replaced by the import
            // attempt for the detected part. If that import fails, hexFilename ends up empty.
            mBW.RunWorkerAsync(QP2Task.detectAutoLoad);
        }

        // This will normally be done in ScriptBulkErase already, but this is checking
        // the config as well.
        private bool blankCheck(BackgroundWorker bw)
        {
            // devData is a new buffer set sized from the active part and family. Its ProgramMemory
            // serves as the expected image after erasure.
            DeviceData devData =  new DeviceData(
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem,
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].EEMem,
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigWords,
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].UserIDWords,
                PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BlankValue,
                PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].EEMemAddressIncrement,
                PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].UserIDBytes,
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigBlank
            );

            // Config starts in the middle of the last line of the hex file
            // (assuming standard tools/design)
            // 2F-3F line, 3F is EEPROM start address, 2F is CONFIG start address
            int lastWordProgMem =
                (int)PICkitFunctions.DevFile.PartsList
                [PICkitFunctions.ActivePart].ConfigAddr
                / PICkitFunctions.DevFile.Families
                [PICkitFunctions.GetActiveFamily()].ProgMemHexBytes;
            // converted from hex bytes to PIC words 

            int configWords = PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigWords;

            // clear config in buffer if config within erase area
            if (lastWordProgMem <
                    PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem)
            {
                // For config inside program memory, each expected word keeps its upper 16 bits and
                // takes ConfigBlank in the lower 16. For example, 0x12345678 with ConfigBlank
                // 0x0FFF becomes 0x12340FFF.
                for (int i = 0; i < configWords; i++)
                {
                    uint temp = devData.ProgramMemory[lastWordProgMem + i] & 0xFFFF0000;
                    devData.ProgramMemory[lastWordProgMem + i] = temp |
                        PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigBlank[i];
                }
            }

            // Verify erasure -----------------------------------------
            bw.ReportProgress(0, "Verifying erasure...");

            PICkitFunctions.VddOn();
            byte[] verifyArray = new byte[128];
            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
            if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrSetScript != 0 &&
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrBytes != 0)
            {
                PICkitFunctions.DownloadAddress3(0);
                PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemAddrSet, 1);
            }

            int bytesPerWord = PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BytesPerLocation;
            // The batch size is worked out the same way as in deviceVerify: 128 bytes per batch,
            // read as two 64-byte USB reads.
            int locationsToDo = 128 / (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemRdWords * bytesPerWord);
            int progMemToDo = locationsToDo * PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemRdWords;
            int iterator = 0;
            do
            {
                PICkitFunctions.RunScriptUploadNoLen2(PICkitScripts.ScriptProgMemRd, locationsToDo);
                Array.Copy(PICkitFunctions.Usb_read_array, 1, verifyArray, 0, 64);
                PICkitFunctions.GetUpload();    // again to make ISSP work with 8 bit PICs
                Array.Copy(PICkitFunctions.Usb_read_array, 1, verifyArray, 64, 64);
                int vptr = 0;
                for (int i = 0; i < progMemToDo; i++)
                {
                    int k = 0;
                    uint memory = verifyArray[vptr + k++];
                    if (k < bytesPerWord)
                    {
                        memory = memory | ((uint)verifyArray[vptr + k++] << 8);
                    }
                    if (k < bytesPerWord)
                    {
                        memory = memory | ((uint)verifyArray[vptr + k++] << 16);
                    }
                    if (k < bytesPerWord)
                    {
                        memory = memory | ((uint)verifyArray[vptr + k++] << 24);
                    }
                    vptr += k;
                    
                    // config will be blank if not verified
                    if (PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemShift > 0)
                        memory = (memory >> 1) & PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BlankValue;

                    // The OSCCAL word at ProgramMem - 1 is never compared as read. Its value is
                    // replaced by BlankValue, so it passes whenever the expected image holds
                    // BlankValue there.
                    if (PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].OSSCALSave &&
                        iterator == PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem - 1)
                    {
                        memory = PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BlankValue;
                    }
                    if (memory != devData.ProgramMemory[iterator++])
                    {
                        PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);
                        conditionalVDDOff();

                        bw.ReportProgress(0, "Program memory erasure failed.");
                        return false;
                    }

                    // Unlike deviceVerify, this compare always covers the full ProgramMem range,
                    // whether or not an image was loaded.
                    if (iterator == PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem)
                    {
                        break;
                    }
                    else if (iterator == 0x08000 &&
                                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrSetScript != 0 &&
                                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgMemAddrBytes != 0)
                    {
                        PICkitFunctions.DownloadAddress3(0x10000);
                        PICkitFunctions.RunScript(PICkitScripts.ScriptProgMemAddrSet, 1);
                        break;
                    }
                }

                bw.ReportProgress((int)(100 * iterator / PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem),
                    "Verifying erasure...");

            }
            while (iterator < PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem);
            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);

            // verify debug vector  -----------------
            byte[] getDebugVecDL =
            { 
               0xda, 0x20, 0x0e, 
               0xda, 0xf8, 0x6e, 
               0xda, 0x00, 0x0e, 
               0xda, 0xf7, 0x6e, 
               0xda, 0x28, 0x0e, 
               0xda, 0xf6, 0x6e, 
               0xee, 0x04, 0x09,  
               0xf2, 0x00, 
               0xf0, 
               0xe9, 0x06, 0x03 
            };
            byte[] debugVectorAry = new byte[4];
            for (int i = 0; i < 4; i++)
                debugVectorAry[i] = 0x55;

            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);

            PICkitFunctions.ExecuteScriptUploadNoLen(getDebugVecDL);
            Array.Copy(PICkitFunctions.Usb_read_array, 1, debugVectorAry, 0, debugVectorAry.Length);

            // After erasure, all four debug vector bytes must read back as 0xFF.
            if (debugVectorAry[0] != 0xff ||
                debugVectorAry[1] != 0xff ||
                debugVectorAry[2] != 0xff ||
                debugVectorAry[3] != 0xff)
            {
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);
                conditionalVDDOff();
                bw.ReportProgress(0, "Debug vector erasure failed.");
                return false;
            }

            // --------------------------------
            if (configWords > 0 && lastWordProgMem >
                PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ProgramMem)
            {
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOn, 1);
                PICkitFunctions.RunScript(PICkitScripts.ScriptConfigRd, 1);
                PICkitFunctions.UploadData();
                PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);

                int j = 2;
                for (int i = 0; i < configWords; i++)
                {
                    uint cword = PICkitFunctions.Usb_read_array[j++];
                    cword |= (uint)PICkitFunctions.Usb_read_array[j++] << 8;
                    if (PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].ProgMemShift > 0)
                        cword = (cword >> 1) & PICkitFunctions.DevFile.Families[PICkitFunctions.GetActiveFamily()].BlankValue;
                    cword &= PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigMasks[i];
                    int expectedWord = PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigMasks[i]
                        & PICkitFunctions.DevFile.PartsList[PICkitFunctions.ActivePart].ConfigBlank[i];
                    if (expectedWord != cword)
                    {
                        bw.ReportProgress(0, "Configuration erasure failed.");
                        return false;
                    }
                }
            }

            PICkitFunctions.RunScript(PICkitScripts.ScriptVppOff, 1);

            conditionalVDDOff();

            // Success is reported only after program memory, the debug vector and any config read
            // back as blank.
            bw.ReportProgress(100, "Erasure successful.");
            return true;
        }
    }
}
