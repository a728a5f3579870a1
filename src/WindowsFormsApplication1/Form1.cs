/*
 * The main window. It joins the port settings (PortSelector), the Modbus link (ModbusClient), the
 * zone list, the traffic monitor, CSV logging (DataLogging), parameter downloads
 * (FormDownloadManager) and the auto-tune (AutoTuneClass). At start the saved port is opened at the
 * saved baud and addresses 1 to the saved maximum are probed; each zone that answers becomes a
 * Device. A 500 ms timer drains the link's RxQueue into the Devices, refreshes the list, polls every
 * zone's PV (register 32) and SP (34) when the link is idle, and moves the traffic log into the
 * monitor.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Talvevan;
using Modbus;

namespace WindowsFormsApplication1
{
    /// <summary>
    /// Keeps the saved settings, the link and the view in step. User changes go to PortSelector
    /// first and only then to the link. In this form, replies come back only through the PollTimer
    /// tick, which is the one place that drains RxQueue and MonitorQueue and updates Devices from
    /// replies. Devices, the list view items and Probing are shared by handlers on the UI thread,
    /// and each probe round rebuilds all three. Logging starts only after a probe round ends,
    /// because its columns follow the zones found.
    /// </summary>
    public class Form1 : Form
    {
        private Label labelPort;
        private ComboBox comboBoxPort;
        private Button buttonRescan;
        private Label labelBaud;
        private ComboBox comboBoxBaud;
        private Label labelMaxAddress;
        private NumericUpDown numericUpDownMaxAddress;
        private CheckBox checkBoxLogging;
        private ListViewNoFlicker listViewZones;
        private ColumnHeader columnAddress;
        private ColumnHeader columnName;
        private ColumnHeader columnSp;
        private ColumnHeader columnPv;
        private Button buttonDownload;
        private Button buttonDownloadAll;
        private ListBox listBoxMonitor;
        private Chart chart1;
        private DataGridView dataGridViewTune;
        private Button buttonTune;
        private Button buttonStop;
        private Button buttonWrite;
        private OpenFileDialog openFileDialog1;
        private Timer PollTimer;
        public PortSelector Selector;
        public ModbusClient ModClient;
        /// <summary>
        /// Each probe round replaces this list rather than clearing it. The list items' Tags point
        /// at its entries, and DataLogging and FormDownloadManager receive this same list object.
        /// </summary>
        public List<Device> Devices;
        internal DataLogging Logging;
        public AutoTuneClass AutoTune;
        /// <summary>
        /// Addresses whose probe reply is still awaited; the zones are known when it is empty.
        /// </summary>
        List<byte> Probing = new List<byte>();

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
            this.components = new System.ComponentModel.Container();
            this.labelPort = new System.Windows.Forms.Label();
            this.comboBoxPort = new System.Windows.Forms.ComboBox();
            this.buttonRescan = new System.Windows.Forms.Button();
            this.labelBaud = new System.Windows.Forms.Label();
            this.comboBoxBaud = new System.Windows.Forms.ComboBox();
            this.labelMaxAddress = new System.Windows.Forms.Label();
            this.numericUpDownMaxAddress = new System.Windows.Forms.NumericUpDown();
            this.checkBoxLogging = new System.Windows.Forms.CheckBox();
            this.listViewZones = new Talvevan.ListViewNoFlicker();
            this.columnAddress = new System.Windows.Forms.ColumnHeader();
            this.columnName = new System.Windows.Forms.ColumnHeader();
            this.columnSp = new System.Windows.Forms.ColumnHeader();
            this.columnPv = new System.Windows.Forms.ColumnHeader();
            this.buttonDownload = new System.Windows.Forms.Button();
            this.buttonDownloadAll = new System.Windows.Forms.Button();
            this.listBoxMonitor = new System.Windows.Forms.ListBox();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.dataGridViewTune = new System.Windows.Forms.DataGridView();
            this.buttonTune = new System.Windows.Forms.Button();
            this.buttonStop = new System.Windows.Forms.Button();
            this.buttonWrite = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.PollTimer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxAddress)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewTune)).BeginInit();
            this.SuspendLayout();
            // 
            // labelPort
            // 
            this.labelPort.AutoSize = true;
            this.labelPort.Location = new System.Drawing.Point(12, 15);
            this.labelPort.Name = "labelPort";
            this.labelPort.Text = "Port";
            // 
            // comboBoxPort
            // 
            this.comboBoxPort.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPort.Location = new System.Drawing.Point(90, 12);
            this.comboBoxPort.Name = "comboBoxPort";
            this.comboBoxPort.Size = new System.Drawing.Size(250, 21);
            this.comboBoxPort.TabIndex = 0;
            this.comboBoxPort.SelectedIndexChanged += new System.EventHandler(this.comboBoxPort_SelectedIndexChanged);
            // 
            // buttonRescan
            // 
            this.buttonRescan.Location = new System.Drawing.Point(350, 10);
            this.buttonRescan.Name = "buttonRescan";
            this.buttonRescan.Size = new System.Drawing.Size(90, 25);
            this.buttonRescan.TabIndex = 1;
            this.buttonRescan.Text = "Rescan";
            this.buttonRescan.Click += new System.EventHandler(this.buttonRescan_Click);
            // 
            // labelBaud
            // 
            this.labelBaud.AutoSize = true;
            this.labelBaud.Location = new System.Drawing.Point(12, 46);
            this.labelBaud.Name = "labelBaud";
            this.labelBaud.Text = "Baud";
            // 
            // comboBoxBaud
            // 
            this.comboBoxBaud.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxBaud.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            this.comboBoxBaud.Location = new System.Drawing.Point(90, 43);
            this.comboBoxBaud.Name = "comboBoxBaud";
            this.comboBoxBaud.Size = new System.Drawing.Size(90, 21);
            this.comboBoxBaud.TabIndex = 2;
            this.comboBoxBaud.SelectedIndexChanged += new System.EventHandler(this.comboBoxBaud_SelectedIndexChanged);
            // 
            // labelMaxAddress
            // 
            this.labelMaxAddress.AutoSize = true;
            this.labelMaxAddress.Location = new System.Drawing.Point(195, 46);
            this.labelMaxAddress.Name = "labelMaxAddress";
            this.labelMaxAddress.Text = "Max address";
            // 
            // numericUpDownMaxAddress
            // 
            this.numericUpDownMaxAddress.Location = new System.Drawing.Point(280, 43);
            this.numericUpDownMaxAddress.Minimum = 1;
            this.numericUpDownMaxAddress.Maximum = 247;
            this.numericUpDownMaxAddress.Name = "numericUpDownMaxAddress";
            this.numericUpDownMaxAddress.Size = new System.Drawing.Size(60, 20);
            this.numericUpDownMaxAddress.TabIndex = 3;
            this.numericUpDownMaxAddress.ValueChanged += new System.EventHandler(this.numericUpDownMaxAddress_ValueChanged);
            // 
            // checkBoxLogging
            // 
            this.checkBoxLogging.AutoSize = true;
            this.checkBoxLogging.Location = new System.Drawing.Point(350, 45);
            this.checkBoxLogging.Name = "checkBoxLogging";
            this.checkBoxLogging.TabIndex = 4;
            this.checkBoxLogging.Text = "Log to CSV";
            this.checkBoxLogging.CheckedChanged += new System.EventHandler(this.checkBoxLogging_CheckedChanged);
            // 
            // listViewZones
            // 
            this.listViewZones.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { this.columnAddress, this.columnName, this.columnSp, this.columnPv });
            this.listViewZones.FullRowSelect = true;
            this.listViewZones.HideSelection = false;
            this.listViewZones.Location = new System.Drawing.Point(12, 75);
            this.listViewZones.MultiSelect = false;
            this.listViewZones.Name = "listViewZones";
            this.listViewZones.Size = new System.Drawing.Size(460, 220);
            this.listViewZones.TabIndex = 5;
            this.listViewZones.View = System.Windows.Forms.View.Details;
            this.columnAddress.Text = "Address";
            this.columnAddress.Width = 70;
            this.columnName.Text = "Name";
            this.columnName.Width = 150;
            this.columnSp.Text = "SP";
            this.columnSp.Width = 100;
            this.columnPv.Text = "PV";
            this.columnPv.Width = 100;
            // 
            // buttonDownload
            // 
            this.buttonDownload.Location = new System.Drawing.Point(12, 305);
            this.buttonDownload.Name = "buttonDownload";
            this.buttonDownload.Size = new System.Drawing.Size(150, 28);
            this.buttonDownload.TabIndex = 6;
            this.buttonDownload.Text = "Download to zone";
            this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
            // 
            // buttonDownloadAll
            // 
            this.buttonDownloadAll.Location = new System.Drawing.Point(172, 305);
            this.buttonDownloadAll.Name = "buttonDownloadAll";
            this.buttonDownloadAll.Size = new System.Drawing.Size(150, 28);
            this.buttonDownloadAll.TabIndex = 7;
            this.buttonDownloadAll.Text = "Download to all";
            this.buttonDownloadAll.Click += new System.EventHandler(this.buttonDownloadAll_Click);
            // 
            // listBoxMonitor
            // 
            this.listBoxMonitor.Location = new System.Drawing.Point(12, 345);
            this.listBoxMonitor.Name = "listBoxMonitor";
            this.listBoxMonitor.Size = new System.Drawing.Size(460, 340);
            this.listBoxMonitor.TabIndex = 8;
            // 
            // chart1
            // 
            this.chart1.ChartAreas.Add(new System.Windows.Forms.DataVisualization.Charting.ChartArea());
            this.chart1.Series.Add(new System.Windows.Forms.DataVisualization.Charting.Series());
            this.chart1.Series.Add(new System.Windows.Forms.DataVisualization.Charting.Series());
            this.chart1.Location = new System.Drawing.Point(490, 12);
            this.chart1.Name = "chart1";
            this.chart1.Size = new System.Drawing.Size(590, 320);
            // 
            // dataGridViewTune
            // 
            this.dataGridViewTune.Location = new System.Drawing.Point(490, 345);
            this.dataGridViewTune.Name = "dataGridViewTune";
            this.dataGridViewTune.Size = new System.Drawing.Size(290, 340);
            this.dataGridViewTune.TabIndex = 9;
            // 
            // buttonTune
            // 
            this.buttonTune.Location = new System.Drawing.Point(800, 345);
            this.buttonTune.Name = "buttonTune";
            this.buttonTune.Size = new System.Drawing.Size(100, 28);
            this.buttonTune.TabIndex = 10;
            this.buttonTune.Text = "Tune";
            this.buttonTune.Click += new System.EventHandler(this.buttonTune_Click);
            // 
            // buttonStop
            // 
            this.buttonStop.Location = new System.Drawing.Point(800, 380);
            this.buttonStop.Name = "buttonStop";
            this.buttonStop.Size = new System.Drawing.Size(100, 28);
            this.buttonStop.TabIndex = 11;
            this.buttonStop.Text = "Stop";
            this.buttonStop.Click += new System.EventHandler(this.buttonStop_Click);
            // 
            // buttonWrite
            // 
            this.buttonWrite.Location = new System.Drawing.Point(800, 415);
            this.buttonWrite.Name = "buttonWrite";
            this.buttonWrite.Size = new System.Drawing.Size(100, 28);
            this.buttonWrite.TabIndex = 12;
            this.buttonWrite.Text = "Write";
            this.buttonWrite.Click += new System.EventHandler(this.buttonWrite_Click);
            // 
            // PollTimer
            // 
            this.PollTimer.Interval = 500;
            this.PollTimer.Tick += new System.EventHandler(this.PollTimer_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1092, 697);
            this.Controls.Add(this.labelPort);
            this.Controls.Add(this.comboBoxPort);
            this.Controls.Add(this.buttonRescan);
            this.Controls.Add(this.labelBaud);
            this.Controls.Add(this.comboBoxBaud);
            this.Controls.Add(this.labelMaxAddress);
            this.Controls.Add(this.numericUpDownMaxAddress);
            this.Controls.Add(this.checkBoxLogging);
            this.Controls.Add(this.listViewZones);
            this.Controls.Add(this.buttonDownload);
            this.Controls.Add(this.buttonDownloadAll);
            this.Controls.Add(this.listBoxMonitor);
            this.Controls.Add(this.chart1);
            this.Controls.Add(this.dataGridViewTune);
            this.Controls.Add(this.buttonTune);
            this.Controls.Add(this.buttonStop);
            this.Controls.Add(this.buttonWrite);
            this.Name = "Form1";
            this.Text = "Zone Controllers";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxAddress)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewTune)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        //-----------------------
        private System.ComponentModel.IContainer components = null;

        //-------[Public: Form1() ]----------------
        public Form1()
        {
            InitializeComponent();
            // Selector and ModClient are created before any control is set. Setting a control
            // below raises its change handler, which returns early only because the value matches
            // the saved one.
            Selector = new PortSelector();
            Logging = new DataLogging();
            ModClient = new ModbusClient();
            // The monitor list must exist before Open so that traffic from the first probes is
            // captured.
            ModClient.Link.MonitorQueue = new List<string>();
            // An empty saved port leaves the port's own default name in place.
            if (Selector.CurrentPort != "") ModClient.Link.CommPort.PortName = Selector.CurrentPort;
            ModClient.Link.CommPort.BaudRate = int.Parse(Selector.CurrentBaud);
            ModClient.Link.Open();
            AutoTune = new AutoTuneClass();
            AutoTune.MyChart = chart1;
            AutoTune.MyGrid = dataGridViewTune;
            AutoTune.Modbus = ModClient;

            ListPorts();
            // A saved baud outside the fixed list is added so that it can still be shown as
            // selected.
            if (!comboBoxBaud.Items.Contains(Selector.CurrentBaud)) comboBoxBaud.Items.Add(Selector.CurrentBaud);
            comboBoxBaud.SelectedItem = Selector.CurrentBaud;
            numericUpDownMaxAddress.Value = int.Parse(Selector.CurrentMaxAddress);
            checkBoxLogging.Checked = Logging.Enabled;
            ProbeZones();
            // The timer starts last because the tick reads Devices, which ProbeZones creates.
            PollTimer.Enabled = true;
        }
        //-------[Private: ListPorts() ]----------------
        void ListPorts()
        {
            comboBoxPort.Items.Clear();
            // The port handler maps the selected index back through Selector.Ports, so items must
            // be added in the same order as Ports.
            foreach (PortInfo Info in Selector)
            {
                comboBoxPort.Items.Add(Info.ComName + (Info.Available ? "  (available)" : "  (not available)"));
                if (Info.ComName == Selector.CurrentPort) comboBoxPort.SelectedIndex = comboBoxPort.Items.Count - 1;
            }
        }
        //-------[Private: ProbeZones() ]----------------
        void ProbeZones()
        {
            // The logged columns follow the zones, so logging restarts once they are known again.
            Logging.StopLogging();
            // The old Device objects are dropped and not reused; a zone that answers again becomes
            // a new Device.
            Devices = new List<Device>();
            listViewZones.Items.Clear();
            // Probes of an earlier round that are not sent yet are dropped.
            lock (ModClient.TxQueue) ModClient.TxQueue.RemoveAll(t => t.IdString == "Probe");
            Probing.Clear();
            // The upper bound is parsed again on every pass; the control limits it to 247, so the
            // byte cast cannot wrap.
            for (int Address = 1; Address <= int.Parse(Selector.CurrentMaxAddress); Address++)
            {
                Probing.Add((byte)Address);
                // Reads registers 32, 33 and 34, so ReadValues[0] is the PV and ReadValues[2] the
                // SP. A successful probe therefore also gives the first reading.
                ModClient.ReadHolding((byte)Address, 32, 3, "Probe", true);
            }
        }
        //-------[Private: SelectedZone() ]----------------
        Device SelectedZone()
        {
            if (listViewZones.SelectedItems.Count == 0) return null;
            return (Device)listViewZones.SelectedItems[0].Tag;
        }
        //-------[Private: PollTimer_Tick() ]----------------
        private void PollTimer_Tick(object sender, EventArgs e)
        {
            List<Transaction> Responses;
            lock (ModClient.RxQueue)
            {
                Responses = new List<Transaction>(ModClient.RxQueue);
                ModClient.RxQueue.Clear();
            }
            foreach (Transaction T in Responses)
            {
                Device Zone = Devices.Find(d => d.Address == T.Address);
                if (T.IdString == "Probe")
                {
                    // Replies for addresses that are no longer awaited are skipped, such as a
                    // repeated reply or an address above a lowered maximum.
                    if (!Probing.Remove(T.Address)) continue;
                    if (T.State == "Success")
                    {
                        // Zone is replaced here, so the code after this block fills the new
                        // Device's PV and SP from the probe reply.
                        Zone = new Device();
                        Zone.Address = T.Address;
                        Zone.Name = "Zone " + T.Address;
                        Devices.Add(Zone);
                        ListViewItem Item = listViewZones.Items.Add(T.Address.ToString());
                        Item.SubItems.Add(Zone.Name);
                        Item.SubItems.Add("");
                        Item.SubItems.Add("");
                        Item.Tag = Zone;
                    }
                    // This is checked after every probe reply, failed ones included, so a round
                    // where no zone answers still ends and starts logging with an empty list.
                    if (Probing.Count == 0)
                    {
                        Logging.Devices = Devices;
                        Logging.StartLogging();
                    }
                }
                // Failed replies and replies from unknown addresses leave every Device unchanged.
                if (Zone == null || T.State != "Success") continue;
                if (T.IdString == "Probe" || T.IdString == "Poll")
                {
                    Zone.Pv = T.ReadValues[0];
                    Zone.Sp = T.ReadValues[2];
                }
                else if (T.IdString == "GetPID")
                {
                    // A GetPID reply must carry at least six values. Index 5 gives the mode, and
                    // indices 3 and 4 are not used here.
                    Zone.ReadbackPb = T.ReadValues[0];
                    Zone.ReadbackIt = T.ReadValues[1];
                    Zone.ReadbackDe = T.ReadValues[2];
                    Zone.ReadbackMode = T.ReadValues[5];
                }
            }
            foreach (ListViewItem Item in listViewZones.Items)
            {
                // SubItems 2 and 3 are the SP and PV columns, after Address and Name.
                Item.SubItems[2].Text = ((Device)Item.Tag).Sp.ToString();
                Item.SubItems[3].Text = ((Device)Item.Tag).Pv.ToString();
            }
            // Polls wait for an idle link, so they never pile up behind probes or downloads.
            if (Probing.Count == 0 && ModClient.TxQueue.Count == 0)
                foreach (Device Zone in Devices) ModClient.ReadHolding(Zone.Address, 32, 3, "Poll", true);

            // The lock is held only to copy: the link waits on it while its reply is arriving.
            List<string> Lines;
            lock (ModClient.Link.MonitorQueue)
            {
                // Copying and clearing under the lock lets the link keep appending while the list
                // box is filled.
                Lines = new List<string>(ModClient.Link.MonitorQueue);
                ModClient.Link.MonitorQueue.Clear();
            }
            foreach (string Line in Lines) listBoxMonitor.Items.Add(Line);
            while (listBoxMonitor.Items.Count > 500) listBoxMonitor.Items.RemoveAt(0);
            // The view scrolls to the bottom only when new lines came in, so idle ticks do not
            // move the user's scroll position.
            if (Lines.Count > 0) listBoxMonitor.TopIndex = listBoxMonitor.Items.Count - 1;
        }
        //-------[Private: comboBoxPort_SelectedIndexChanged() ]----------------
        private void comboBoxPort_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Items.Clear in ListPorts leaves no selection, and that case is ignored.
            if (comboBoxPort.SelectedIndex < 0) return;
            string NewPort = Selector.Ports[comboBoxPort.SelectedIndex].ComName;
            // This also covers ListPorts reselecting the current port, which would otherwise
            // reopen it and start a new probe round.
            if (NewPort == Selector.CurrentPort) return;
            if (!Selector.ChangePort(NewPort))
            {
                MessageBox.Show("The port " + NewPort + " can't be opened.", "Port", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Rebuilding the list puts the selection back on the port still in use.
                ListPorts();
                return;
            }
            ModClient.Link.CommPort.Close();
            ModClient.Link.CommPort.PortName = NewPort;
            ModClient.Link.Open();
            // The zones found on the old port no longer apply, so the bus is probed again.
            ProbeZones();
        }
        //-------[Private: buttonRescan_Click() ]----------------
        private void buttonRescan_Click(object sender, EventArgs e)
        {
            Selector.Rescan();
            ListPorts();
        }
        //-------[Private: comboBoxBaud_SelectedIndexChanged() ]----------------
        private void comboBoxBaud_SelectedIndexChanged(object sender, EventArgs e)
        {
            if ((string)comboBoxBaud.SelectedItem == Selector.CurrentBaud) return;
            // The setting is saved first; CurrentBaud is then read back as the value to send.
            Selector.ChangeBaud(int.Parse((string)comboBoxBaud.SelectedItem));
            Transaction T = new Transaction();
            T.Command = "ChangeBaud";
            T.LongValue = int.Parse(Selector.CurrentBaud);
            // The link gets the new rate as a transaction at the tail of TxQueue, behind pending
            // requests, rather than being set on CommPort directly as a port change is. No new
            // probe round follows.
            lock (ModClient.TxQueue) ModClient.TxQueue.Add(T);
        }
        //-------[Private: numericUpDownMaxAddress_ValueChanged() ]----------------
        private void numericUpDownMaxAddress_ValueChanged(object sender, EventArgs e)
        {
            if (numericUpDownMaxAddress.Value.ToString() == Selector.CurrentMaxAddress) return;
            Selector.ChangeMaxAddress((int)numericUpDownMaxAddress.Value);
            // ProbeZones reads the new CurrentMaxAddress, so it must run after the change is
            // saved.
            ProbeZones();
        }
        //-------[Private: checkBoxLogging_CheckedChanged() ]----------------
        private void checkBoxLogging_CheckedChanged(object sender, EventArgs e)
        {
            Logging.Enabled = checkBoxLogging.Checked;
            Logging.SaveEnable();
            // While probing is under way logging stays stopped; the end of the round starts it if
            // it is enabled.
            if (Logging.Enabled && Probing.Count == 0) Logging.StartLogging();
            else Logging.StopLogging();
        }
        //-------[Private: buttonDownload_Click() ]----------------
        private void buttonDownload_Click(object sender, EventArgs e)
        {
            // A single-zone download needs a selected zone. The all-zones download does not.
            if (SelectedZone() == null) return;
            if (openFileDialog1.ShowDialog() == DialogResult.OK) ShowDownload("One", openFileDialog1.FileName);
        }
        //-------[Private: buttonDownloadAll_Click() ]----------------
        private void buttonDownloadAll_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog() == DialogResult.OK) ShowDownload("All", openFileDialog1.FileName);
        }
        //-------[Internal: ShowDownload() ]----------------
        internal FormDownloadManager ShowDownload(string DownloadType, string FileName)
        {
            FormDownloadManager Manager = new FormDownloadManager();
            Manager.DownloadType = DownloadType;
            Manager.FileName = FileName;
            Device Zone = SelectedZone();
            // With no selection the manager's Address keeps its default.
            if (Zone != null) Manager.Address = Zone.Address;
            Manager.DeviceList = Devices;
            Manager.ModClient = ModClient;
            Manager.UpdateCaption();
            // The manager is modeless, so polling and the monitor keep running during the
            // download. It shares this form's Devices list and ModClient.
            Manager.Show();
            return Manager;
        }
        //-------[Private: buttonTune_Click() ]----------------
        private void buttonTune_Click(object sender, EventArgs e)
        {
            Device Zone = SelectedZone();
            if (Zone == null) return;
            AutoTune.TuningDevice = Zone;
            AutoTune.Start();
        }
        //-------[Private: buttonStop_Click() ]----------------
        private void buttonStop_Click(object sender, EventArgs e)
        {
            AutoTune.Stop();
        }
        //-------[Private: buttonWrite_Click() ]----------------
        private void buttonWrite_Click(object sender, EventArgs e)
        {
            AutoTune.WriteParameters();
        }
        //-------[Private: Form1_FormClosing() ]----------------
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer stops first so no polls are queued while the tune, the logging and finally
            // the link are stopped.
            PollTimer.Enabled = false;
            AutoTune.Stop();
            Logging.StopLogging();
            ModClient.Link.Stop();
        }
    }
}
