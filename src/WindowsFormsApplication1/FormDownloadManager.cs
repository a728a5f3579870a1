/*
 * Dialog that loads a twelve-value parameter file and writes it to one controller, or to every
 * device in DeviceList, then shows progress while the writes drain. Before showing it, the caller
 * sets DownloadType ("All" or anything else), FileName, Address or DeviceList, and ModClient, then
 * calls UpdateCaption. Download parses the file and issues one Modbus write per value through
 * ModClient for each target; a file that can't be read stops it with a message and leaves the
 * dialog open. Otherwise it starts a 100 ms timer that follows ModClient.TxQueue
 * shrinking toward empty. When the queue is nearly empty, the bar is filled, the form waits two
 * seconds and then disposes itself.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Talvevan;
using Modbus;

namespace WindowsFormsApplication1
{
    public class FormDownloadManager : Form
    {
        private Label label1;
        private ProgressBar progressBar1;
        private Button buttonDownload;
        private Button buttonCancel;
        public byte Address;
        public string FileName;
        public string DownloadType;
        public List<Device> DeviceList;
        public ModbusClient ModClient;
        public Timer ProgressTimer;
        /// <summary>
        /// Set on the tick that sees the queue almost empty; the following tick closes the form.
        /// </summary>
        bool DownloadFinished;

        //-------[Protected: Dispose( bool disposing ) ]-------------------
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        //-------[Private: InitializeComponent() ]----------------------
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.buttonDownload = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(248, 42);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(254, 20);
            this.label1.TabIndex = 0;
            this.label1.Text = "Download the File  N to All Devices";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(82, 109);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(586, 21);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.progressBar1.TabIndex = 1;
            // 
            // buttonDownload
            // 
            this.buttonDownload.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonDownload.Location = new System.Drawing.Point(228, 174);
            this.buttonDownload.Name = "buttonDownload";
            this.buttonDownload.Size = new System.Drawing.Size(121, 44);
            this.buttonDownload.TabIndex = 2;
            this.buttonDownload.Text = "Download";
            this.buttonDownload.UseVisualStyleBackColor = true;
            this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCancel.Location = new System.Drawing.Point(404, 174);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(119, 43);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // FormDownloadManager
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(751, 270);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonDownload);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.label1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormDownloadManager";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Download File to Control";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        //-----------------------
        private System.ComponentModel.IContainer components = null;

        //-------[Public: FormDownloadManager() ]----------------
        public FormDownloadManager()
        {
            InitializeComponent();
            ProgressTimer = new Timer();
            ProgressTimer.Interval = 100;
            ProgressTimer.Enabled = false;
            ProgressTimer.Tick += new EventHandler(ProgressTimer_Tick);
        }
        //-------[Private: buttonDownload_Click() ]----------------
        private void buttonDownload_Click(object sender, EventArgs e)
        {
            try
            {
                // In "All" mode the same file is parsed and written once per device, in DeviceList
                // order, until one fails.
                if (DownloadType == "All")
                {
                    foreach (Device d in DeviceList)
                        if (!DownloadFile(d.Address, FileName)) return;
                }
                else
                {
                    if (!DownloadFile(Address, FileName)) return;
                }

                // The bar's range is the TxQueue length right after the writes are issued,
                // including any requests that were already waiting. Example: 12 writes onto an
                // empty queue give Maximum 12, and when 5 remain the tick sets Value to 7.
                progressBar1.Maximum = ModClient.TxQueue.Count;
                ProgressTimer.Enabled = true;
                DownloadFinished = false;
                ProgressTimer.Interval = 100;
            }
            catch (Exception E)
            {
                MessageBox.Show("Error in buttonDownload_Click() \r\n" + E.Message, "Exception", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            }
        }
        //-------[Private: ProgressTimer_Tick() ]----------------
        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Value counts the requests that have left TxQueue since the download began. The
                // empty catch drops any error from reading or setting it.
                progressBar1.Value = progressBar1.Maximum - ModClient.TxQueue.Count;

                if (DownloadFinished)
                {
                    ProgressTimer.Enabled = false;
                    this.Dispose();
                }
                else if (ModClient.TxQueue.Count < 2)
                {
                    // Finishes when fewer than two requests remain rather than at zero. The bar is
                    // forced full and the interval raised to 2000 ms, so the completed bar stays
                    // visible for two seconds before the next tick disposes the form.
                    DownloadFinished = true;
                    ProgressTimer.Interval = 2000;
                    progressBar1.Value = progressBar1.Maximum;
                }
            }
            catch
            {
            }
        }
        //----------------[Public: UpdateCaption() ]----------------
        public void UpdateCaption()
        {
            // FileName, DownloadType and Address must be set first, because these texts are built
            // from them once and never refreshed.
            if (DownloadType == "All")
            {
                this.Text = "Download a file to All Devices on the network";
                label1.Text = "Download the file \r\n" + FileName + "\r\n to All Devices";
            }
            else
            {
                this.Text = "Download a file to a Device";
                label1.Text = "Download the file \r\n" + FileName + "\r\n to Device at address " + Address;
            }
        }
        //--------------[Private: DownloadFile()] -------------------------
        bool DownloadFile(byte Address, string FileName)
        {
            System.IO.StreamReader file = null;
            try
            {
                // Reads the file as twelve lines, each a short integer, in the order below. A
                // missing or non-numeric line makes short.Parse throw.
                file = System.IO.File.OpenText(FileName);

                Device TempDevice = new Device();

                // begin reading file
                TempDevice.Sp = short.Parse(file.ReadLine());
                TempDevice.LimitHighSetPoint = short.Parse(file.ReadLine());
                TempDevice.AlarmHighSetPoint = short.Parse(file.ReadLine());
                TempDevice.AlarmLowSetPoint = short.Parse(file.ReadLine());
                TempDevice.Propband = short.Parse(file.ReadLine());
                TempDevice.Integral = short.Parse(file.ReadLine());
                TempDevice.Derivative = short.Parse(file.ReadLine());
                TempDevice.CycleTime = short.Parse(file.ReadLine());
                TempDevice.OnOffHysteresis = short.Parse(file.ReadLine());
                TempDevice.LimitCompare = short.Parse(file.ReadLine());
                TempDevice.SetPointRangeHigh = short.Parse(file.ReadLine());
                TempDevice.IndirectMethod = short.Parse(file.ReadLine());

                //// now program the devices

                ModClient.WriteSingle(Address, 34, TempDevice.Sp, "WriteParam", true);
                // All parsing finishes before any write, so a bad file sends nothing to that
                // device. Registers are written in a different order from the file lines and end
                // with register 42, the mode register AutoTuneClass also writes.
                ModClient.WriteSingle(Address, 43, TempDevice.LimitHighSetPoint, "WriteParam", true);
                ModClient.WriteSingle(Address, 35, TempDevice.AlarmHighSetPoint, "WriteParam", true);
                ModClient.WriteSingle(Address, 36, TempDevice.AlarmLowSetPoint, "WriteParam", true);
                ModClient.WriteSingle(Address, 37, TempDevice.Propband, "WriteParam", true);
                ModClient.WriteSingle(Address, 38, TempDevice.Integral, "WriteParam", true);
                ModClient.WriteSingle(Address, 39, TempDevice.Derivative, "WriteParam", true);
                ModClient.WriteSingle(Address, 40, TempDevice.CycleTime, "WriteParam", true);
                ModClient.WriteSingle(Address, 41, TempDevice.OnOffHysteresis, "WriteParam", true);
                ModClient.WriteSingle(Address, 68, TempDevice.LimitCompare, "WriteParam", true);
                ModClient.WriteSingle(Address, 33, TempDevice.SetPointRangeHigh, "WriteParam", true);
                ModClient.WriteSingle(Address, 42, TempDevice.IndirectMethod, "WriteParam", true);
                file.Close();
                return true;
            }
            catch (Exception e)
            {
                // The error is reported and the caller stops, so a bad file in "All" mode raises one
                // message box.
                MessageBox.Show("Error in DownloadFile() \r\n" + e.Message, "Exception", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                if (file != null) file.Close();
                return false;
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Disposing closes the dialog, once the progress timer is stopped. This handler does not
            // touch writes already issued to ModClient.
            ProgressTimer.Enabled = false;
            this.Dispose();
        }

    }
}
