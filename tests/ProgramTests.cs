using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Modbus;
using WindowsFormsApplication1;
using Xunit;

namespace Tests
{
    // Form1 as the program starts it, in a folder of its own, against the controller stand-in on
    // /dev/ttyUSB0 (stubs/run.sh): zones 1 to 3.
    public class ProgramTests : IDisposable
    {
        Form1 Window;

        public ProgramTests()
        {
            // A new folder per test, made the current directory, keeps apart the files each test
            // writes by relative name.
            string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Folder);
            Directory.SetCurrentDirectory(Folder);
        }

        /// <summary>
        /// Port.txt holds the port name, the baud rate and the highest address to probe, one per
        /// line; Logging.txt says whether logging starts. Start returns once Logging.Devices is
        /// set, which the tests take as the zones having been found.
        /// </summary>
        void Start(string PortFile, string LoggingFile = "False")
        {
            File.WriteAllText("Port.txt", PortFile);
            File.WriteAllText("Logging.txt", LoggingFile);
            Window = new Form1();
            Window.Show();
            Pump(() => Window.Logging.Devices != null);
        }

        /// <summary>
        /// Calls Application.DoEvents every 20 ms until Done returns true, and throws
        /// TimeoutException once Seconds have passed.
        /// </summary>
        static void Pump(Func<bool> Done, int Seconds = 20)
        {
            DateTime End = DateTime.Now.AddSeconds(Seconds);
            while (!Done())
            {
                if (DateTime.Now > End) throw new TimeoutException();
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        T Find<T>(Control Parent, string Name) where T : Control
        {
            // Searches all descendants by name and takes the first match; a name with no match
            // throws instead of returning null.
            return (T)Parent.Controls.Find(Name, true)[0];
        }

        void Close()
        {
            // Returns at once when already closed, since both Registers and Dispose may call this
            // method.
            if (Window == null) return;
            Window.Close();
            Thread.Sleep(50);
            // The port is also closed directly, so the line is free for Registers or for the next
            // window.
            Window.ModClient.Link.CommPort.Close();
            Window = null;
        }

        public void Dispose()
        {
            Close();
        }

        // Registers 33 to 43 and 68 of a zone, read on a link of the test's own once the window is
        // closed.
        List<short> Registers(byte Address)
        {
            Close();
            ModbusClient Client = new ModbusClient();
            Client.Link.CommPort.PortName = "/dev/ttyUSB0";
            Client.Link.Open();
            // Two reads are queued together, and Response takes them in order: registers 33 to 43
            // first, then register 68.
            Client.ReadHolding(Address, 33, 11, "Check", true);
            Client.ReadHolding(Address, 68, 1, "Check", true);
            List<short> Values = ModbusLinkTests.Response(Client).ReadValues;
            Values.AddRange(ModbusLinkTests.Response(Client).ReadValues);
            ModbusLinkTests.Stop(Client);
            return Values;
        }

        [Fact]
        public void ZonesAreFoundWithTheirSpAndPv()
        {
            Start("/dev/ttyUSB0\n9600\n4\n");
            ListView Zones = Find<ListView>(Window, "listViewZones");
            Assert.Equal(new[] { "1", "2", "3" }, Zones.Items.Cast<ListViewItem>().Select(i => i.Text));
            Assert.Equal("Zone 2", Zones.Items[1].SubItems[1].Text);
            // Zone 2 starts with SP 150 (50 + 50 × 2). Writing 170 shows whether the SP column,
            // subitem 2, follows a changed register.
            Window.ModClient.WriteSingle(2, 34, 170, "Test", true);
            Pump(() => Zones.Items[1].SubItems[2].Text == "170");
            // Subitem 3 must show the PV held in Devices. PV starts at 20 and moves toward SP, so
            // it stays within 20 to 200.
            Assert.Equal(Window.Devices[1].Pv.ToString(), Zones.Items[1].SubItems[3].Text);
            Assert.InRange(Window.Devices[1].Pv, 20, 200);
            // the traffic monitor shows the probe of address 4, which no zone answers
            Assert.Contains("TX: 04-03-00-20-00-03-04-54", Find<ListBox>(Window, "listBoxMonitor").Items.Cast<string>());
        }

        [Fact]
        public void PortSettingsAreSavedAndABlankLineRepaired()
        {
            // The blank baud line is expected back as 9600 in Port.txt, and a highest address of 2
            // lists only two zones.
            Start("/dev/ttyUSB0\n\n2\n");
            Assert.Equal(new[] { "/dev/ttyUSB0", "9600", "2" }, File.ReadAllLines("Port.txt"));
            ComboBox Port = Find<ComboBox>(Window, "comboBoxPort");
            Find<Button>(Window, "buttonRescan").PerformClick();
            Assert.Equal("/dev/ttyUSB0  (available)", Port.SelectedItem);
            // A port that is not present is refused, and the saved name stays as it was.
            Assert.False(Window.Selector.ChangePort("/dev/ttyNONE"));
            Assert.Equal("/dev/ttyUSB0", File.ReadAllLines("Port.txt")[0]);

            // Each setting reaches Port.txt at once, while the link's baud rate follows later,
            // hence the Pump.
            Find<ComboBox>(Window, "comboBoxBaud").SelectedItem = "19200";
            Assert.Equal("19200", File.ReadAllLines("Port.txt")[1]);
            Pump(() => Window.ModClient.Link.CommPort.BaudRate == 19200);

            ListView Zones = Find<ListView>(Window, "listViewZones");
            Assert.Equal(2, Zones.Items.Count);
            Find<NumericUpDown>(Window, "numericUpDownMaxAddress").Value = 3;
            Assert.Equal("3", File.ReadAllLines("Port.txt")[2]);
            Pump(() => Zones.Items.Count == 3);
        }

        [Fact]
        public void LogsTheZonesToCsv()
        {
            Start("/dev/ttyUSB0\n9600\n3\n", "True");
            Assert.True(Window.Logging.IsRunning);
            Func<string[]> Lines = () =>
            {
                // FileShare.ReadWrite lets the test read the log while the window still holds the
                // file open for writing.
                using (StreamReader R = new StreamReader(new FileStream(Window.Logging.LoggingFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return R.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            };
            // Waits for the header and two rows, then checks the second row. The columns run
            // DateTime, then name, SP and PV for each zone, so Row[7] is zone 3's name.
            Pump(() => Lines().Length >= 3);
            Assert.Equal("DateTime,Zone1,SP,PV,Zone2,SP,PV,Zone3,SP,PV", Lines()[0]);
            string[] Row = Lines()[2].Split(',');
            Assert.Equal(new[] { "Zone 1", Window.Devices[0].Sp.ToString() }, Row.Skip(1).Take(2));
            Assert.Equal("Zone 3", Row[7]);

            // Unchecking stops logging at once and saves False, so the next start begins with
            // logging off.
            Find<CheckBox>(Window, "checkBoxLogging").Checked = false;
            Assert.False(Window.Logging.IsRunning);
            Assert.Equal("False", File.ReadAllText("Logging.txt").Trim());
        }

        string[] ParameterFile(string Sp)
        {
            // SP, limit high SP, alarm high, alarm low, Pb, It, De, cycle time, hysteresis,
            // limit compare, SP range high, mode
            return new[] { Sp, "450", "140", "100", "12", "50", "9", "2", "2", "1", "400", "3" };
        }

        FormDownloadManager Download(string DownloadType, string[] File)
        {
            // Writes the file, opens the download manager on it and clicks Download. Callers wait
            // for the manager to be disposed as the sign that it has finished.
            System.IO.File.WriteAllLines("parameters.txt", File);
            FormDownloadManager Manager = Window.ShowDownload(DownloadType, "parameters.txt");
            Find<Button>(Manager, "buttonDownload").PerformClick();
            return Manager;
        }

        [Fact]
        public void DownloadsAFileToTheSelectedZone()
        {
            Start("/dev/ttyUSB0\n9600\n3\n");
            // Row 1 is zone 2, so only address 2 should change, while zone 3 keeps its SP of 200.
            Find<ListView>(Window, "listViewZones").Items[1].Selected = true;
            FormDownloadManager Manager = Download("One", ParameterFile("121"));
            Assert.Equal("Download a file to a Device", Manager.Text);
            Pump(() => Manager.IsDisposed);
            // The register order differs from the file's: 33 SP range high 400, 34 SP 121, 35 and
            // 36 alarms 140 and 100, 37 to 41 Pb 12, It 50, De 9, cycle 2, hysteresis 2, 42 mode
            // 3, 43 limit high SP 450, and 68 limit compare 1.
            Assert.Equal(new short[] { 400, 121, 140, 100, 12, 50, 9, 2, 2, 3, 450, 1 }, Registers(2));
            Assert.NotEqual(121, Registers(3)[1]);
        }

        [Fact]
        public void DownloadsAFileToAllZones()
        {
            Start("/dev/ttyUSB0\n9600\n3\n");
            FormDownloadManager Manager = Download("All", ParameterFile("122"));
            Pump(() => Manager.IsDisposed);
            for (byte Address = 1; Address <= 3; Address++)
                Assert.Equal(new short[] { 400, 122, 140, 100, 12, 50, 9, 2, 2, 3, 450, 1 }, Registers(Address));
        }

        [Fact]
        public void AFileWithABadLineSendsNothing()
        {
            Start("/dev/ttyUSB0\n9600\n3\n");
            Find<ListView>(Window, "listViewZones").Items[0].Selected = true;
            int MessagesShown = 0;
            // The modal message box blocks PerformClick, but its loop still serves this timer,
            // which counts the box and closes it.
            System.Windows.Forms.Timer Closer = new System.Windows.Forms.Timer();
            Closer.Interval = 200;
            Closer.Tick += delegate
            {
                foreach (Form F in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    MessagesShown++;
                    F.Close();
                }
            };
            Closer.Enabled = true;
            string[] File = ParameterFile("123");
            // Field 4 is Pb. A value that is not a number must stop the whole file before any
            // write is queued.
            File[4] = "1x2";
            Download("One", File);
            Closer.Enabled = false;
            Assert.Equal(1, MessagesShown);
            Assert.DoesNotContain(Window.ModClient.TxQueue, t => t.Command == "WriteSingle");
        }
        [Fact]
        public void AutoTuneComputesAndWritesThePidTerms()
        {
            Start("/dev/ttyUSB0\n9600\n3\n");
            Find<ListView>(Window, "listViewZones").Items[0].Selected = true;
            Device Zone = Window.Devices[0];
            Find<Button>(Window, "buttonWrite").PerformClick(); // nothing computed yet
            Assert.DoesNotContain(Window.ModClient.TxQueue, t => t.Command == "WriteSingle");

            Pump(() => Math.Abs(Zone.Pv - Zone.Sp) <= 1, 60);
            Find<Button>(Window, "buttonTune").PerformClick();
            var Axis = Window.AutoTune.MyChart.ChartAreas[0].AxisY;
            // The chart's Y axis must be scaled to take in the current PV.
            Assert.True(Axis.Minimum < Zone.Pv && Zone.Pv < Axis.Maximum);
            DataGridView Grid = Find<DataGridView>(Window, "dataGridViewTune");
            Func<int, string> Cell = Row => (string)Grid.Rows[Row].Cells[1].Value;
            // Tuning switches the zone to on-off, shown in row 14, and the monitor must show the
            // zone echoing a single-register write to register 0x29 = 41.
            Pump(() => Cell(14) == "2 = On-Off");
            Assert.Contains(Find<ListBox>(Window, "listBoxMonitor").Items.Cast<string>(), l => l.StartsWith("RX: 01-06-00-29-00-03-")); // hysteresis 3

            // Allows up to 150 s for the on-off swings to finish and the PID terms to be computed.
            Pump(() => Cell(0) == "PID Calculated", 150);
            // Row 3 must equal 100·A/0.6 truncated, where A = (row 6 − SP)·π/200. With row 6 at
            // 110 and SP at 100, A ≈ 0.1571 and Pb is 26. The float casts keep the same rounding
            // before truncation.
            float A1a = (float)((float.Parse(Cell(6)) - Zone.Sp) * Math.PI / 200.0);
            Assert.Equal(((int)(float)(100.0 * A1a / 0.6)).ToString(), Cell(3));
            // It is the mean of rows 8 and 9. Row 4 must equal it truncated and row 5 must be
            // about 0.06 times it; for example, an It of 60 allows row 4 to be 59 or 60 and row 5
            // to be 3.
            double It = (double.Parse(Cell(8)) + double.Parse(Cell(9))) / 2;
            Assert.InRange(int.Parse(Cell(4)), (int)(It - 0.1), (int)(It + 0.1));
            Assert.InRange(int.Parse(Cell(5)), (int)(0.06 * (It - 0.1)), (int)(0.06 * (It + 0.1)));

            // Writing puts the zone back in PID mode, shown in row 14, and rows 11 to 13 must then
            // match the computed terms in rows 3 to 5.
            Find<Button>(Window, "buttonWrite").PerformClick();
            Pump(() => Cell(14) == "3 = PID");
            Assert.Equal(new[] { Cell(3), Cell(4), Cell(5) }, new[] { Cell(11), Cell(12), Cell(13) });
        }
    }
}
