/*
 * Provides the main window that scans the network for units, updates or reconfigures a selected
 * unit, moves preset files between a unit and this host, checks for new programming files and
 * opens local PDF documents. The constructor builds the controls, copies their references and four
 * lamp colours into F1 members, and records whether the local directory check failed. The checks
 * that can end the program run later, once, from the Shown event. Long operations are wrapped
 * between IndicateNotReady and IndicateReady, which lock the UI and switch the red and green
 * lamps. UpdateDeviceList refills the unit list and is rerun after each unit update or accepted IP
 * change.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace Altatix
{
    public partial class Form1 : Form
    {
        private System.Windows.Forms.Button Refreshbutton;
        private System.Windows.Forms.Button Updatebutton;
        private System.Windows.Forms.Button IPConfigbutton;
        private System.Windows.Forms.GroupBox NbGroupBox;
        private System.Windows.Forms.Button CheckForUpdatesButton;
        private System.Windows.Forms.GroupBox ProgrammingFiles;
        private System.Windows.Forms.Timer NbUpdateRxTimer;
        private System.Windows.Forms.Button DisplayFileInfo;
        public System.Windows.Forms.TextBox logBox;
        private System.Windows.Forms.GroupBox logGroupBox;
        public System.Windows.Forms.ListBox NbListBox;
        private System.Windows.Forms.Button testButton;
        public System.Windows.Forms.Label tsStatus;
        public System.Windows.Forms.ProgressBar progBar;
        public System.Windows.Forms.SaveFileDialog savePresets;
        private System.Windows.Forms.Button getPresets;
        private System.Windows.Forms.Button setPresets;
        private System.Windows.Forms.OpenFileDialog openPresets;
        private System.Windows.Forms.RadioButton rbUpdateAll;
        private System.Windows.Forms.RadioButton rbUpdateAsNeeded;
        private System.Windows.Forms.GroupBox gbFileUpdates;
        private System.Windows.Forms.Button bReadMe;
        private ToolTip F1ToolTip;
        private System.Windows.Forms.Button bManual;
        private System.Windows.Forms.GroupBox gbDocumentation;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The two small read-only boxes act as lamps. IndicateNotReady lights tbRed and dims
        /// tbGreen, and IndicateReady does the reverse.
        /// </summary>
        private TextBox tbRed;
        private TextBox tbGreen;
        private Button testButton2;
        private Button bDirectConnect;
        #region Working Code
        /// <summary>
        /// Set from Module1.CheckDirectories in the constructor and read only in Form1_Shown, where
        /// true shows an error box and exits the program.
        /// </summary>
        private bool LocalDirectoryError;
        #endregion
        public Form1()
        {
            // Stays false until every step below has finished, so the finally block can tell
            // whether construction threw part way through.
            Boolean KeepMyWindow = false;
            try
            {
                InitializeComponent();
                #region Init Global Variables
                // These references are stored before anything else runs, including the
                // CheckDirectories call, so they are in place for any code that reads them through
                // F1.
                F1.hStatus = this.tsStatus;
                F1.hProgBar = this.progBar;
                F1.hLogBox = this.logBox;
                F1.hTbGreen = this.tbGreen;
                F1.hTbRed = this.tbRed;
                F1.hNbListBox = this.NbListBox;
                F1.hSavePresetsDlg = this.savePresets;
                F1.hOpenPresetsDlg = this.openPresets;
                F1.hRefreshbutton = this.Refreshbutton;
                F1.hDisplayFileInfo = this.DisplayFileInfo;
                F1.hCursor = this.Cursor;
                F1.hF1 = this;
                #endregion
                #region Screen Colors
                /* Initialised working lights
                 */
                F1.MyDarkRed = Color.FromArgb(64, 0, 0);
                // The dark shades equal the BackColor values InitializeComponent gives tbRed
                // (64,0,0) and tbGreen (0,32,0), so an "off" lamp looks the same at startup as
                // after IndicateReady or IndicateNotReady.
                F1.MyDarkGreen = Color.FromArgb(0, 32, 0);
                F1.MyRed = Color.FromArgb(255, 0, 0);
                F1.MyGreen = Color.FromArgb(0, 255, 0);
                #endregion Screen Colours
                #region Set Revision Text
                // Replaces the "Version XX.XX" placeholder set in InitializeComponent. Form1_Shown
                // later compares other windows' titles against this exact text, so that this
                // program's own window is left out of the process log.
                Text = "Ralvoria AMP2-16V Update Manager Version: " + Module1.GetVersionString(1826);
                #endregion
                #region Check Local Directories
                // The result is only stored here and is acted on in Form1_Shown.
                LocalDirectoryError = Module1.CheckDirectories();
                #endregion
                KeepMyWindow = true;
            }
            finally
            {
                // If any step above threw, the base form is disposed before the exception leaves
                // the constructor, and the caller receives no half-built window.
                if (!KeepMyWindow)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// With disposing true, the designer components are released first, and the finally block
        /// makes sure base.Dispose(true) still runs if that throws. A finalizer call (false) goes
        /// straight to the base and touches no managed objects.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    DisposeManagedResources();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }

        /// <summary>
        /// Only the container is released here, which covers the timer and the tooltip, the two
        /// components created with it. The other controls are disposed through the form's own
        /// control tree.
        /// </summary>
        private void DisposeManagedResources()
        {
            if (components != null)
            {
                components.Dispose();
            }
        }

        #region InitializeComponent
        /// <summary>
        /// Builds and places every control and wires the event handlers. Update, Configure IP, Get
        /// Presets, Set Presets, Check for Updates and Show Local File Versions start disabled.
        /// Equal minimum and maximum sizes of 720x520, with no maximize or minimize box, fix the
        /// window size. The two test buttons start hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.Refreshbutton = new System.Windows.Forms.Button();
            this.Updatebutton = new System.Windows.Forms.Button();
            this.IPConfigbutton = new System.Windows.Forms.Button();
            this.NbGroupBox = new System.Windows.Forms.GroupBox();
            this.setPresets = new System.Windows.Forms.Button();
            this.getPresets = new System.Windows.Forms.Button();
            this.NbListBox = new System.Windows.Forms.ListBox();
            this.testButton2 = new System.Windows.Forms.Button();
            this.testButton = new System.Windows.Forms.Button();
            this.DisplayFileInfo = new System.Windows.Forms.Button();
            this.CheckForUpdatesButton = new System.Windows.Forms.Button();
            this.ProgrammingFiles = new System.Windows.Forms.GroupBox();
            this.bManual = new System.Windows.Forms.Button();
            this.bReadMe = new System.Windows.Forms.Button();
            this.NbUpdateRxTimer = new System.Windows.Forms.Timer(this.components);
            this.logBox = new System.Windows.Forms.TextBox();
            this.logGroupBox = new System.Windows.Forms.GroupBox();
            this.tsStatus = new System.Windows.Forms.Label();
            this.progBar = new System.Windows.Forms.ProgressBar();
            this.savePresets = new System.Windows.Forms.SaveFileDialog();
            this.openPresets = new System.Windows.Forms.OpenFileDialog();
            this.rbUpdateAll = new System.Windows.Forms.RadioButton();
            this.rbUpdateAsNeeded = new System.Windows.Forms.RadioButton();
            this.gbFileUpdates = new System.Windows.Forms.GroupBox();
            this.F1ToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.gbDocumentation = new System.Windows.Forms.GroupBox();
            this.bDirectConnect = new System.Windows.Forms.Button();
            this.tbRed = new System.Windows.Forms.TextBox();
            this.tbGreen = new System.Windows.Forms.TextBox();
            this.NbGroupBox.SuspendLayout();
            this.ProgrammingFiles.SuspendLayout();
            this.gbFileUpdates.SuspendLayout();
            this.gbDocumentation.SuspendLayout();
            this.SuspendLayout();
            // 
            // Refreshbutton
            // 
            this.Refreshbutton.Location = new System.Drawing.Point(26, 175);
            this.Refreshbutton.Name = "Refreshbutton";
            this.Refreshbutton.Size = new System.Drawing.Size(130, 23);
            this.Refreshbutton.TabIndex = 0;
            this.Refreshbutton.Text = "Start";
            this.Refreshbutton.UseVisualStyleBackColor = true;
            this.Refreshbutton.Click += new System.EventHandler(this.Refreshbutton_Click);
            // 
            // Updatebutton
            // 
            this.Updatebutton.Enabled = false;
            this.Updatebutton.Location = new System.Drawing.Point(366, 175);
            this.Updatebutton.Name = "Updatebutton";
            this.Updatebutton.Size = new System.Drawing.Size(130, 23);
            this.Updatebutton.TabIndex = 2;
            this.Updatebutton.Text = "Update";
            this.Updatebutton.UseVisualStyleBackColor = true;
            this.Updatebutton.Click += new System.EventHandler(this.Updatebutton_Click);
            // 
            // IPConfigbutton
            // 
            this.IPConfigbutton.Enabled = false;
            this.IPConfigbutton.Location = new System.Drawing.Point(196, 175);
            this.IPConfigbutton.Name = "IPConfigbutton";
            this.IPConfigbutton.Size = new System.Drawing.Size(130, 23);
            this.IPConfigbutton.TabIndex = 1;
            this.IPConfigbutton.Text = "Configure IP";
            this.IPConfigbutton.UseVisualStyleBackColor = true;
            this.IPConfigbutton.Click += new System.EventHandler(this.IPConfigbutton_Click);
            // 
            // NbGroupBox
            // 
            this.NbGroupBox.Controls.Add(this.setPresets);
            this.NbGroupBox.Controls.Add(this.getPresets);
            this.NbGroupBox.Controls.Add(this.NbListBox);
            this.NbGroupBox.Controls.Add(this.IPConfigbutton);
            this.NbGroupBox.Controls.Add(this.Updatebutton);
            this.NbGroupBox.Controls.Add(this.Refreshbutton);
            this.NbGroupBox.Location = new System.Drawing.Point(176, 10);
            this.NbGroupBox.Name = "NbGroupBox";
            this.NbGroupBox.Size = new System.Drawing.Size(523, 234);
            this.NbGroupBox.TabIndex = 0;
            this.NbGroupBox.TabStop = false;
            this.NbGroupBox.Text = "Units Responding";
            // 
            // setPresets
            // 
            this.setPresets.Enabled = false;
            this.setPresets.Location = new System.Drawing.Point(277, 204);
            this.setPresets.Name = "setPresets";
            this.setPresets.Size = new System.Drawing.Size(130, 23);
            this.setPresets.TabIndex = 4;
            this.setPresets.Text = "Set Presets";
            this.setPresets.UseVisualStyleBackColor = true;
            this.setPresets.Click += new System.EventHandler(this.setPresets_Click);
            // 
            // getPresets
            // 
            this.getPresets.Enabled = false;
            this.getPresets.Location = new System.Drawing.Point(116, 204);
            this.getPresets.Name = "getPresets";
            this.getPresets.Size = new System.Drawing.Size(130, 23);
            this.getPresets.TabIndex = 3;
            this.getPresets.Text = "Get Presets";
            this.getPresets.UseVisualStyleBackColor = true;
            this.getPresets.Click += new System.EventHandler(this.getPresets_Click);
            // 
            // NbListBox
            // 
            this.NbListBox.Font = new System.Drawing.Font("Courier New", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.NbListBox.FormattingEnabled = true;
            this.NbListBox.ItemHeight = 14;
            this.NbListBox.Location = new System.Drawing.Point(6, 19);
            this.NbListBox.Name = "NbListBox";
            this.NbListBox.Size = new System.Drawing.Size(511, 144);
            this.NbListBox.TabIndex = 5;
            this.NbListBox.SelectedIndexChanged += new System.EventHandler(this.NbListBox_SelectedIndexChanged);
            // 
            // testButton2
            // 
            this.testButton2.Location = new System.Drawing.Point(570, 454);
            this.testButton2.Name = "testButton2";
            this.testButton2.Size = new System.Drawing.Size(75, 23);
            this.testButton2.TabIndex = 7;
            this.testButton2.Text = "Test 2";
            this.testButton2.UseVisualStyleBackColor = true;
            this.testButton2.Visible = false;
            this.testButton2.Click += new System.EventHandler(this.testButton2_Click);
            // 
            // testButton
            // 
            this.testButton.Location = new System.Drawing.Point(493, 454);
            this.testButton.Name = "testButton";
            this.testButton.Size = new System.Drawing.Size(71, 23);
            this.testButton.TabIndex = 6;
            this.testButton.TabStop = false;
            this.testButton.Text = "Test Button";
            this.testButton.UseVisualStyleBackColor = true;
            this.testButton.Visible = false;
            this.testButton.Click += new System.EventHandler(this.testButton_Click);
            // 
            // DisplayFileInfo
            // 
            this.DisplayFileInfo.Enabled = false;
            this.DisplayFileInfo.Location = new System.Drawing.Point(8, 47);
            this.DisplayFileInfo.Name = "DisplayFileInfo";
            this.DisplayFileInfo.Size = new System.Drawing.Size(139, 27);
            this.DisplayFileInfo.TabIndex = 1;
            this.DisplayFileInfo.Text = "Show Local File Versions";
            this.DisplayFileInfo.UseVisualStyleBackColor = true;
            this.DisplayFileInfo.Click += new System.EventHandler(this.DisplayFileInfo_Click);
            // 
            // CheckForUpdatesButton
            // 
            this.CheckForUpdatesButton.Enabled = false;
            this.CheckForUpdatesButton.Location = new System.Drawing.Point(8, 18);
            this.CheckForUpdatesButton.Name = "CheckForUpdatesButton";
            this.CheckForUpdatesButton.Size = new System.Drawing.Size(139, 23);
            this.CheckForUpdatesButton.TabIndex = 0;
            this.CheckForUpdatesButton.Text = "Check for Updates";
            this.CheckForUpdatesButton.UseVisualStyleBackColor = true;
            this.CheckForUpdatesButton.Click += new System.EventHandler(this.CheckForUpdatesButton_Click);
            // 
            // ProgrammingFiles
            // 
            this.ProgrammingFiles.Controls.Add(this.DisplayFileInfo);
            this.ProgrammingFiles.Controls.Add(this.CheckForUpdatesButton);
            this.ProgrammingFiles.Location = new System.Drawing.Point(14, 10);
            this.ProgrammingFiles.Name = "ProgrammingFiles";
            this.ProgrammingFiles.Size = new System.Drawing.Size(155, 81);
            this.ProgrammingFiles.TabIndex = 1;
            this.ProgrammingFiles.TabStop = false;
            this.ProgrammingFiles.Text = "Programming Files";
            // 
            // bManual
            // 
            this.bManual.Location = new System.Drawing.Point(80, 22);
            this.bManual.Name = "bManual";
            this.bManual.Size = new System.Drawing.Size(67, 23);
            this.bManual.TabIndex = 1;
            this.bManual.Text = "Manual";
            this.bManual.UseVisualStyleBackColor = true;
            this.bManual.Click += new System.EventHandler(this.bManual_Click);
            // 
            // bReadMe
            // 
            this.bReadMe.Location = new System.Drawing.Point(8, 22);
            this.bReadMe.Name = "bReadMe";
            this.bReadMe.Size = new System.Drawing.Size(66, 23);
            this.bReadMe.TabIndex = 0;
            this.bReadMe.Text = "Readme";
            this.bReadMe.UseVisualStyleBackColor = true;
            this.bReadMe.Click += new System.EventHandler(this.bReadMe_Click);
            // 
            // NbUpdateRxTimer
            // 
            this.NbUpdateRxTimer.Interval = 1000;
            // 
            // logBox
            // 
            this.logBox.Location = new System.Drawing.Point(23, 269);
            this.logBox.Multiline = true;
            this.logBox.Name = "logBox";
            this.logBox.ReadOnly = true;
            this.logBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.logBox.Size = new System.Drawing.Size(670, 167);
            this.logBox.TabIndex = 6;
            this.logBox.TabStop = false;
            // 
            // logGroupBox
            // 
            this.logGroupBox.Location = new System.Drawing.Point(13, 250);
            this.logGroupBox.Name = "logGroupBox";
            this.logGroupBox.Size = new System.Drawing.Size(686, 198);
            this.logGroupBox.TabIndex = 5;
            this.logGroupBox.TabStop = false;
            this.logGroupBox.Text = "Update Log";
            // 
            // tsStatus
            // 
            this.tsStatus.AutoSize = true;
            this.tsStatus.Location = new System.Drawing.Point(230, 456);
            this.tsStatus.Name = "tsStatus";
            this.tsStatus.Size = new System.Drawing.Size(41, 13);
            this.tsStatus.TabIndex = 8;
            this.tsStatus.Text = "Ready.";
            // 
            // progBar
            // 
            this.progBar.Location = new System.Drawing.Point(14, 453);
            this.progBar.Name = "progBar";
            this.progBar.Size = new System.Drawing.Size(200, 18);
            this.progBar.Step = 20;
            this.progBar.TabIndex = 7;
            // 
            // savePresets
            // 
            this.savePresets.Filter = "S19 Files|*.S19";
            this.savePresets.Title = "Save Presets";
            // 
            // openPresets
            // 
            this.openPresets.DefaultExt = "S19";
            this.openPresets.Filter = "Presets|*Presets*.S19";
            this.openPresets.Title = "Open Presets File";
            // 
            // rbUpdateAll
            // 
            this.rbUpdateAll.AutoSize = true;
            this.rbUpdateAll.Location = new System.Drawing.Point(9, 33);
            this.rbUpdateAll.Name = "rbUpdateAll";
            this.rbUpdateAll.Size = new System.Drawing.Size(74, 17);
            this.rbUpdateAll.TabIndex = 1;
            this.rbUpdateAll.Text = "Update All";
            this.rbUpdateAll.UseVisualStyleBackColor = true;
            // 
            // rbUpdateAsNeeded
            // 
            this.rbUpdateAsNeeded.AutoSize = true;
            this.rbUpdateAsNeeded.Checked = true;
            this.rbUpdateAsNeeded.Location = new System.Drawing.Point(9, 16);
            this.rbUpdateAsNeeded.Name = "rbUpdateAsNeeded";
            this.rbUpdateAsNeeded.Size = new System.Drawing.Size(115, 17);
            this.rbUpdateAsNeeded.TabIndex = 0;
            this.rbUpdateAsNeeded.TabStop = true;
            this.rbUpdateAsNeeded.Text = "Update as Needed";
            this.rbUpdateAsNeeded.UseVisualStyleBackColor = true;
            // 
            // gbFileUpdates
            // 
            this.gbFileUpdates.Controls.Add(this.rbUpdateAsNeeded);
            this.gbFileUpdates.Controls.Add(this.rbUpdateAll);
            this.gbFileUpdates.Location = new System.Drawing.Point(14, 179);
            this.gbFileUpdates.Name = "gbFileUpdates";
            this.gbFileUpdates.Size = new System.Drawing.Size(155, 65);
            this.gbFileUpdates.TabIndex = 4;
            this.gbFileUpdates.TabStop = false;
            this.gbFileUpdates.Text = "File Update Options";
            // 
            // F1ToolTip
            // 
            this.F1ToolTip.AutoPopDelay = 30000;
            this.F1ToolTip.InitialDelay = 1000;
            this.F1ToolTip.ReshowDelay = 1000;
            this.F1ToolTip.ShowAlways = true;
            this.F1ToolTip.UseAnimation = false;
            this.F1ToolTip.UseFading = false;
            // 
            // gbDocumentation
            // 
            this.gbDocumentation.Controls.Add(this.bDirectConnect);
            this.gbDocumentation.Controls.Add(this.bManual);
            this.gbDocumentation.Controls.Add(this.bReadMe);
            this.gbDocumentation.Location = new System.Drawing.Point(14, 90);
            this.gbDocumentation.Name = "gbDocumentation";
            this.gbDocumentation.Size = new System.Drawing.Size(155, 83);
            this.gbDocumentation.TabIndex = 2;
            this.gbDocumentation.TabStop = false;
            this.gbDocumentation.Text = "Documentation";
            // 
            // bDirectConnect
            // 
            this.bDirectConnect.Location = new System.Drawing.Point(9, 51);
            this.bDirectConnect.Name = "bDirectConnect";
            this.bDirectConnect.Size = new System.Drawing.Size(138, 23);
            this.bDirectConnect.TabIndex = 2;
            this.bDirectConnect.Text = "Direct Connect Procedure";
            this.bDirectConnect.UseVisualStyleBackColor = true;
            this.bDirectConnect.Click += new System.EventHandler(this.bDirectConnect_Click);
            // 
            // tbRed
            // 
            this.tbRed.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(0)))));
            this.tbRed.Cursor = System.Windows.Forms.Cursors.Default;
            this.tbRed.Location = new System.Drawing.Point(651, 453);
            this.tbRed.Name = "tbRed";
            this.tbRed.ReadOnly = true;
            this.tbRed.Size = new System.Drawing.Size(22, 20);
            this.tbRed.TabIndex = 9;
            this.tbRed.TabStop = false;
            // 
            // tbGreen
            // 
            this.tbGreen.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(32)))), ((int)(((byte)(0)))));
            this.tbGreen.Cursor = System.Windows.Forms.Cursors.Default;
            this.tbGreen.Location = new System.Drawing.Point(677, 453);
            this.tbGreen.Name = "tbGreen";
            this.tbGreen.ReadOnly = true;
            this.tbGreen.Size = new System.Drawing.Size(22, 20);
            this.tbGreen.TabIndex = 10;
            this.tbGreen.TabStop = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(712, 488);
            this.Controls.Add(this.testButton2);
            this.Controls.Add(this.tbGreen);
            this.Controls.Add(this.testButton);
            this.Controls.Add(this.tbRed);
            this.Controls.Add(this.gbDocumentation);
            this.Controls.Add(this.progBar);
            this.Controls.Add(this.tsStatus);
            this.Controls.Add(this.ProgrammingFiles);
            this.Controls.Add(this.NbGroupBox);
            this.Controls.Add(this.gbFileUpdates);
            this.Controls.Add(this.logBox);
            this.Controls.Add(this.logGroupBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(720, 520);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(720, 520);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Ralvoria AMP2-16V Update Manager Version XX.XX";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.Shown += new System.EventHandler(this.Form1_Shown);
            this.NbGroupBox.ResumeLayout(false);
            this.ProgrammingFiles.ResumeLayout(false);
            this.gbFileUpdates.ResumeLayout(false);
            this.gbFileUpdates.PerformLayout();
            this.gbDocumentation.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion InitializeComponent

        /// <summary>
        /// Attaches help text to the controls. IndicateNotReady switches the tooltip component off
        /// and IndicateReady switches it back on, so tips appear only while no operation is
        /// running.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            /* 12-18-09
             * Tooltips and Flags */
            F1ToolTip.SetToolTip(this.gbFileUpdates, 
                "Update all the files or only update\r\n"
              + "those files which are out of date.\r\n\n"
              + "This control affects both the unit update\r\n"
              + "and the local file updates.");

            F1ToolTip.SetToolTip(bDirectConnect,
                "Press to open directions for setting up\r\n"
              + "a direct connection between this PC and\r\n"
              + "the target unit.");

            // The list box tip refers to the Refresh button, whose caption reads "Start" until
            // Form1_Shown renames it.
            F1ToolTip.SetToolTip(this.NbListBox,
                "Press the refresh button to list all\r\n"
              + "connected Ralvoria devices in this box.\r\n\n"
              + "Select one and press Update or Configure IP.");

            F1ToolTip.SetToolTip(Updatebutton,
                "Press to update the unit selected in the\r\n"
              + "box above.");

            F1ToolTip.SetToolTip(Refreshbutton,
                "Press to refresh the list of attached devices\r\n"
              + "shown above.");
            
            F1ToolTip.SetToolTip(IPConfigbutton,
                "Select a unit above and press to set the name,\r\n"
              + "IP address, and mask of the unit.");

            F1ToolTip.SetToolTip(getPresets,
                "Press to get the presets from the selected unit,\r\n"
              + "and save them to a local file on this computer.\r\n\n"
              + "Those presets can then be put into another\r\n"
              + "compatible unit.");

            F1ToolTip.SetToolTip(setPresets,
                "Press to select a preset file to\r\n"
              + "upload to the selected AMP2-16V.\r\n");

            F1ToolTip.SetToolTip(CheckForUpdatesButton,
                "Press to contact the Ralvoria FTP server to see if there\r\n"
              + "are any new programming files available from Ralvoria.\r\n\r"
              + "In this case, the computer must be connected to to the\r\n"
              + "internet.\r\n");

            F1ToolTip.SetToolTip(DisplayFileInfo,
                  "Displays the file versions\r\n"
                + "on this host machine.\r\n");

            F1ToolTip.SetToolTip(bReadMe, 
                  "Press to display information pertaining\r\n"
                + "to the update files stored on this host.");

            F1ToolTip.SetToolTip(bManual,
                  "Press to display the current manual\r\n"
                + "with Adobe Acrobat Reader.");

            F1ToolTip.SetToolTip(logBox, 
                  "Shows what this program is doing. The information\r\n" 
                + "in this window is also copied to a log, kept in the\r\n"
                + "user subdirectory.");

            // The group box and both radio buttons carry the same text, so hovering anywhere in
            // that group gives the same explanation.
            F1ToolTip.SetToolTip(rbUpdateAsNeeded,
                "Update all the files or only update\r\n"
              + "those files which are out of date.\r\n\n"
              + "This control affects both the unit update\r\n"
              + "and the local file updates.");

            F1ToolTip.SetToolTip(rbUpdateAll,
                "Update all the files or only update\r\n"
              + "those files which are out of date.\r\n\n"
              + "This control affects both the unit update\r\n"
              + "and the local file updates.");

            F1ToolTip.SetToolTip(tbGreen,
                "This box is green when it is OK\r\nto move on to the next operation.");

            F1ToolTip.SetToolTip(tbRed,
                "This box is red when an\r\noperation is in progress.");

            F1ToolTip.UseFading = false;
        }

        #region Button Controls
        /// <summary>
        /// Locks the UI while the file info call runs and unlocks it once the call returns.
        /// </summary>
        private void DisplayFileInfo_Click(object sender, EventArgs e)
        {
            IndicateNotReady("File Info Window Open", "Opening file information window ...");

            Module1.DisplayLocalFileInfo();
            IndicateReady();
        }

        /// <summary>
        /// Returns the cancel flag from Module1.FindSystemsAndLogInfo. The per-unit buttons are
        /// enabled only when the scan was not cancelled and left at least one entry in NbListBox.
        /// Otherwise they are disabled, so a cancelled scan never leaves stale entries actionable.
        /// </summary>
        private Boolean UpdateDeviceList()
        {
            IndicateNotReady("Searching ...", "Searching for Ralvoria products ... ");
            Boolean Cancelled = Module1.FindSystemsAndLogInfo();

            // The scan itself may have left the wait cursor up. It is reset here before the
            // buttons change, although IndicateReady resets it again.
            Cursor.Current = Cursors.Default;

            if ((NbListBox.Items.Count != 0) && !Cancelled)
            {
                // Selecting the first entry raises NbListBox_SelectedIndexChanged, which also
                // enables Updatebutton. A selection always exists whenever the buttons are
                // enabled.
                NbListBox.SelectedIndex = 0;
                Updatebutton.Enabled = true;
                // The UI thread stays busy until this method returns, so Update() repaints each
                // button at once instead of waiting for the message loop.
                Updatebutton.Update();
                IPConfigbutton.Enabled = true;
                IPConfigbutton.Update();

                getPresets.Enabled = true;
                getPresets.Update();
                setPresets.Enabled = true;
                setPresets.Update(); 

                this.Update();
            }
            else
            {
                Updatebutton.Enabled = false;
                Updatebutton.Update();
                IPConfigbutton.Enabled = false;
                IPConfigbutton.Update();

                getPresets.Enabled = false;
                setPresets.Enabled = false;
                setPresets.Update(); 

                this.Update();
            }

            IndicateReady();

            // Lets pending messages, such as repaints from the state changes above, be handled
            // before the caller continues.
            Application.DoEvents();
            return Cancelled;
        }

        /// <summary>
        /// The cancel flag is ignored here. Only Form1_Shown uses it, to decide whether to scan a
        /// second time.
        /// </summary>
        private void Refreshbutton_Click(object sender, EventArgs e)
        {
            UpdateDeviceList();
        }

        /// <summary>
        /// Only the Update button follows the selection. Configure IP and the preset buttons keep
        /// whatever state UpdateDeviceList last gave them.
        /// </summary>
        private void NbListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (null != NbListBox.SelectedItem)
            {
                Updatebutton.Enabled = true;
                Updatebutton.Update();
            }
            else
            {
                Updatebutton.Enabled = false;
                Updatebutton.Update();
            }
        }

        /// <summary>
        /// Nothing happens unless NbSelectionIsValid approves the selection. The ready state is
        /// restored by the rescan at the end, because UpdateDeviceList finishes with IndicateReady.
        /// </summary>
        private void Updatebutton_Click(object sender, EventArgs e)
        {
            const Boolean cTrue = true;
            if (cTrue == Module1.NbSelectionIsValid(true))
            {
                IndicateNotReady("Unit Update", "Starting unit update.");
                Module1.AddToLog(" -- " + NbListBox.SelectedItem);

                // True rewrites every file, false updates only outdated ones.
                Module1.UpdateUnit(rbUpdateAll.Checked);
                // The rescan refreshes the list after the update, and it also releases the lock
                // set by IndicateNotReady above.
                UpdateDeviceList();
            }
        }

        /// <summary>
        /// Marked unsafe only for the fixed block, which hands the dialog a raw pointer to the
        /// selected CnbDevice. The list box index is used directly into Module1.NbList, so the list
        /// box entries must stay in the same order as that array.
        /// </summary>
        private unsafe void IPConfigbutton_Click(object sender, EventArgs e)
        {
            const Boolean cTrue = true;
            DialogResult Result;
            if (cTrue == Module1.NbSelectionIsValid(true))
            {
                IndicateNotReady("Unit IP Setup", "Starting unit IP setup.");
                Module1.AddToLog(" -- " + NbListBox.SelectedItem);
                // The dialog reads the unit's settings through a pointer into the scan's list.
                fixed (CnbDevice* pSelDev = &Module1.NbList[NbListBox.SelectedIndex])
                {
                    // The dialog is built, shown and disposed inside the fixed block, because the
                    // pointer stops being valid once the element is unpinned.
                    using (IpSetup IpDlg = new IpSetup(pSelDev))
                    {
                        // Result is assigned only here, inside the pinned block, and is read after
                        // the element has been released.
                        Result = IpDlg.ShowDialog(this);
                    }
                }
                // After a change the list is rescanned so that it shows the new settings.
                if (DialogResult.OK == Result)
                    UpdateDeviceList();
                else
                    IndicateReady();
            }
        }

        /// <summary>
        /// Locks the UI for the transfer from unit to host and unlocks it when the call returns.
        /// The transfer call is expected to handle the file choice and the target unit.
        /// </summary>
        private void getPresets_Click(object sender, EventArgs e)
        {
            IndicateNotReady("Preset Transfer", "Preset Transfer in Progress ...");
            Module1.TransferPresetsFromUnitToHost();
            IndicateReady();
        }

        /// <summary>
        /// Same locking as getPresets_Click, with the transfer running from host to unit.
        /// </summary>
        private void setPresets_Click(object sender, EventArgs e)
        {
            IndicateNotReady("Preset Transfer", "Preset Transfer in Progress ...");
            Module1.TransferPresetsFromHostToUnit();
            IndicateReady();
        }

        /// <summary>
        /// Passes the same radio button value that Updatebutton_Click gives UpdateUnit, so one
        /// setting governs both the local file update and the unit update.
        /// </summary>
        private void CheckForUpdatesButton_Click(object sender, EventArgs e)
        {
            IndicateNotReady("Checking for updates", "Checking Ralvoria FTP site for Updates");
            Module1.CheckForFileUpdates(rbUpdateAll.Checked);
            IndicateReady();
        }

        /// <summary>
        /// Searches F1.hDocumentationDirectory with a wildcard pattern and opens the first match.
        /// Example: "*Manual*.pdf" matches any PDF whose name contains "Manual". A missing match
        /// and a thrown exception both set Error, which leads to a single message box.
        /// </summary>
        private void OpenDocument(string PartialFileName)
        {
            const Boolean cTrue = true;
            string[] Files = null;
            string FilePath = null;
            Boolean Error;

            Error = false;
            IndicateNotReady("Opening PDF File...", "Attempting to open the pdf file with Adobe Acrobat Reader.");
            try
            {
                // If several files match, Directory.GetFiles does not guarantee their order, so
                // which one counts as Files[0] is not fixed.
                Files = Directory.GetFiles(F1.hDocumentationDirectory, PartialFileName);
                if (0 != Files.Length)
                {
                    FilePath = Files[0];
                    Module1.AddToLog(" - File Path: " + FilePath);
                    // Process.Start opens the file with whatever program the shell associates with
                    // it. If no program is associated, or the directory is missing, it throws and
                    // the catch below handles it.
                    // Mono opens no document through the shell; there the desktop's xdg-open does.
                    if (PlatformID.Unix == Environment.OSVersion.Platform)
                        Process.Start("xdg-open", "\"" + FilePath + "\"");
                    else
                        Process.Start(FilePath);
                }
                else
                {
                    Error = true;
                    Module1.AddToLog(" - The file could not be found.");
                    Module1.AddToLog(" -- This can also happen if it has been moved from");
                    Module1.AddToLog(" -- the Documentation Directory (see the search path above).");
                }
            }
            catch (Exception E)
            {
                Module1.AddToLog(" - The file could not be accessed.");
                Module1.AddToLog(" -- This can happen if Adobe Acrobat Reader is not installed.");
                Module1.AddToLog(" -- Go to www.adobe.com to get the latest free reader.");
                Module1.AddToLog(" -- Details:");
                Module1.AddToLog(E.Message);
                Error = true;
            }
            // The message box is shown once for either failure path, after the details have
            // already been written to the log.
            if (cTrue == Error)
            {
                MessageBox.Show("Could not access the file.\r\n"
                              + "See the log file for details."
                              , "PDF File Access Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Repaints the part of the form the message box covered before IndicateReady runs.
                F1.hF1.Update();
            }

            IndicateReady();
        }

        private void bReadMe_Click(object sender, EventArgs e)
        {
            // Matches any PDF in the documentation directory whose name contains "ReadMe".
            OpenDocument("*ReadMe*.pdf");
        }

        private void bManual_Click(object sender, EventArgs e)
        {
            OpenDocument("*Manual*.pdf");
        }

        private void bDirectConnect_Click(object sender, EventArgs e)
        {
            // The two wildcards let any text appear before, between and after "Direct" and
            // "Connect".
            OpenDocument("*Direct*Connect*.pdf");
        }
        #endregion Button Controls


        /// <summary>
        /// The flag makes the startup checks run once. Their order is directory access, programming
        /// file validation, the connection prompt, the adapter scan, a log of other windowed
        /// programs, and then the device scan. Each failure and the Cancel choice call
        /// Application.Exit without calling IndicateReady. The program still closes, because Exit
        /// shuts the forms once this handler returns.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            const Boolean cTrue = true;
            const Boolean cFalse = false;

            // Lets the newly shown window finish painting before the blocking checks below begin.
            Application.DoEvents();

            if (cFalse == Module1.Has_Form1_Shown_Run)
            {
                Module1.Has_Form1_Shown_Run = cTrue;
                // A null log entry changes only the status text and the lamps, and adds nothing to
                // the log.
                IndicateNotReady("Doing initial verification ...", null);
                if (cTrue == LocalDirectoryError)
                {
                    MessageBox.Show("Unable to access local file directories.\r\n"
                                  + "Please make sure you have administrator privileges.\r\n\n"
                                  + "This program will now exit."
                                  , "Directory Access Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                }
                else
                {
                    CheckForUpdatesButton.Enabled = true;                    
                    // Check Local Files              
                    Refreshbutton.Text = "Refresh";
                    // The button reads "Start" from the designer until this point and "Refresh"
                    // afterwards.
                    Refreshbutton.Update(); 
                    // Returns true when the programming files are in error. Only a false result
                    // goes on to the connection prompt and the network checks.
                    bool FileStructureError = Module1.ValidateProgrammingFilesUi();
                    if ( false == FileStructureError)
                    {
                        if (DialogResult.OK != MessageBox.Show("Please make sure all devices and network adapters\r\n"
                                                             + "are connected and turned on.\r\n\n"
                                                             + "We also recommend you close all other applications\r\n"
                                                             + "while performing any unit updates.  If VPN (Virtual\r\n"
                                                             + "Private Networking) is in use, please close the\r\n"
                                                             + "VPN connection and exit the VPN application.\r\n\n"
                                                             + "Press OK to continue.\r\n"
                                                             + "Press Cancel to exit the program."
                                                             , "Verify Connections", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk))
                        {
                            F1.hF1.Update();
                            Application.Exit();
                        }
                        else
                        {
                            F1.hF1.Update();
                            // Log Network Adapters
                            Module1.AddToLog("");
                            Module1.AddToLog("Looking for and logging network adapters...");
                            // A true result means the adapter scan failed. The adapter count below
                            // is checked only when the scan reported no error.
                            if (cTrue == Module1.GetNetworkAdapterInfo())
                            {
                                MessageBox.Show("There was a problem scanning the Ethernet adapters\r\n" 
                                              + "in this computer.  See the log file for details. \r\n\n"
                                              + "This program will now exit."
                                              , "Ethernet Adapter Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Application.Exit();
                            }
                            else if (0 == Cadapter.numAdapters)
                            {
                                // Reached when the scan succeeded but Cadapter.numAdapters is 0,
                                // so there is no adapter to scan for units.
                                MessageBox.Show("This computer has no Ethernet adapters enabled.\r\n" 
                                              + "Please use the Network Control Panel to enable some adapters.\r\n\n"
                                              + "This program will now exit."
                                              , "Ethernet Adapter Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                Application.Exit();
                            }
                            else
                            {
                                // Log other running apps.
                                Process[] Others = Process.GetProcesses();
                                Module1.AddToLog("");
                                Module1.AddToLog("Logging other applications running:");
                                int Index;
                                Process App;                                
                                // Every process is visited, but only those with a non-empty main
                                // window title are logged. This drops background processes and
                                // services.
                                for (Index = 0; Index < Others.Length; Index++)
                                {
                                    App = Others[Index];
                                    if (!string.IsNullOrEmpty(App.MainWindowTitle))  
                                    {
                                        // CompareTo returns 0 only for an equal string, so just
                                        // the window whose title exactly matches this form's Text
                                        // is skipped.
                                        if (0 != this.Text.CompareTo(App.MainWindowTitle))   //This doesn't account for . vs _ in the file name
                                        {
                                            Module1.AddToLog(" - " + App.MainWindowTitle);
                                        }
                                    }
                                }
                                // A second scan runs only when the first was not cancelled and
                                // found nothing. Example: a cancelled scan returns true, the
                                // negation is false, and no rescan happens. A completed scan with
                                // 0 entries rescans once.
                                if (!UpdateDeviceList() && (0 == NbListBox.Items.Count)) // Scan Network
                                {
                                    Module1.AddToLog(" - No devices found.  Scanning again.");
                                    UpdateDeviceList();
                                }
                            }
                        }
                    }
                    else
                    {
                        // The user has been told what is wrong; Check for Updates stays usable.
                        IndicateReady();
                    }
                }
            }
        }

        /// <summary>
        /// Reverses IndicateNotReady by lighting the green lamp, dimming the red one, re-enabling
        /// the four group boxes and the close box, and switching tooltips back on. It also writes
        /// "Ready." to both the log and the status label.
        /// </summary>
        private void IndicateReady()
        {
            Module1.AddToLog("");
            Module1.AddToLog("Ready.");
            tsStatus.Text = "Ready.";
            tsStatus.Update();
            Cursor.Current = Cursors.Default;

            tbGreen.BackColor = F1.MyGreen;
            tbGreen.Update();
            tbRed.BackColor = F1.MyDarkRed;
            tbRed.Update();
            NbGroupBox.Enabled = true;
            ProgrammingFiles.Enabled = true;
            gbDocumentation.Enabled = true;
            gbFileUpdates.Enabled = true;
            ControlBox = true;
            F1ToolTip.Active = true;
            Application.DoEvents();
        }

        /// <summary>
        /// The DoEvents calls let clicks through while long operations run, so the group boxes and
        /// the ControlBox are disabled to stop a second operation starting, or the window closing,
        /// part way through. A null argument leaves the status text or the log unchanged.
        /// </summary>
        private void IndicateNotReady(String hStatusBarText, String hLogFileEntry)
        {
            if (null != hLogFileEntry)
            {
                Module1.AddToLog("");
                Module1.AddToLog(hLogFileEntry);
            }
            if (null != hStatusBarText)
                tsStatus.Text = hStatusBarText;
            tbGreen.BackColor = F1.MyDarkGreen;
            tbRed.BackColor = F1.MyRed;
            // The wait cursor set here stays until IndicateReady, or UpdateDeviceList after a
            // scan, sets Cursors.Default.
            Cursor.Current = Cursors.WaitCursor;            
            NbGroupBox.Enabled = false;
            ProgrammingFiles.Enabled = false;
            gbDocumentation.Enabled = false;
            gbFileUpdates.Enabled = false;
            ControlBox = false;
            F1ToolTip.Active = false;
            // Pumps messages so the disabled controls, the lamps and the status text are drawn
            // before the long call that follows starts.
            Application.DoEvents();
        }

        #region TestButton
        private void testButton_Click(object sender, EventArgs e)
        {            
        }

        private void testButton2_Click(object sender, EventArgs e)
        {
        }
        #endregion TestButton
    }
}
