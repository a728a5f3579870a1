/*
 * Tunes one controller's PID terms from a forced oscillation. It switches the device to on-off
 * control with 3 degrees of hysteresis, watches the process value cross the setpoint, and derives
 * proportional band, integral and derivative from the overshoot and the period. Start prepares the
 * device, chart and grid and enables a one-second timer. Each tick runs Execute, which plots PV
 * and SP, advances a string-keyed state machine through settling, capture and compute phases, and
 * refreshes the grid. A countdown shared by the tick and the register writers requests a parameter
 * readback five ticks after the last write, and WriteParameters sends the results and restores PID
 * mode.
 */
using System;
using System.Windows.Forms;
using Modbus;

namespace WindowsFormsApplication1
{
    public class AutoTuneClass
    {
        public System.Windows.Forms.DataGridView MyGrid;
        public System.Windows.Forms.DataVisualization.Charting.Chart MyChart;
        public ModbusClient Modbus;
        /// <summary>
        /// A Windows Forms timer, so ticks and the chart and grid updates they cause run on the UI
        /// thread.
        /// </summary>
        Timer TuneTimer;
        public Device TuningDevice;

        /// <summary>
        /// PV from the previous tick. Comparing it and the current PV against SP is how every
        /// setpoint crossing is detected.
        /// </summary>
        float LastPv;
        float Amplitude;
        float Max;
        float Min;
        float WaveTimeSeconds;
        /// <summary>
        /// X coordinate for the next chart point. The constructor sets it from the interval (1) and
        /// Start resets it to 0.
        /// </summary>
        float Tick;
        public TimeSpan Time;
        public TimeSpan TopTime;
        public TimeSpan BottomTime;
        public DateTime RefTime;
        public float Pb;
        public float It;
        public float De;
        /// <summary>
        /// Ticks left before ReadParameters runs; 0 means no readback is waiting.
        /// </summary>
        int ReadParametersPending = 0;
        public string Mode;

        //---[Public: AutoTuneClass() ]-----------------------
        public AutoTuneClass()
        {
            TuneTimer = new Timer();
            TuneTimer.Interval = 1000;
            TuneTimer.Tick += new EventHandler(TuneTimer_Tick);
            Tick = (float)TuneTimer.Interval / 1000;
            Mode = "Idle";
        }
        //---[Public: ~AutoTuneClass() ]-----------------------
        ~AutoTuneClass()
        {
            TuneTimer.Enabled = false;
        }
        //-------[Private: TuneTimer_Tick()]----------------------
        void TuneTimer_Tick(object sender, EventArgs e)
        {           
            Execute();

            // Example: a mode write sets 5, ticks one to four only count down, and the fifth tick
            // calls ReadParameters. The count only moves while TuneTimer is enabled.
            if (ReadParametersPending > 0)
            {
                ReadParametersPending--;
                if (ReadParametersPending == 0) ReadParameters();
            }
        }
        //-------[Public: Execute()]--------------------------------
        public void Execute()
        {
            // MyChart must already hold at least two series and one chart area; it is not
            // null-checked.
            if (TuningDevice == null) return;

            // update the chart
            MyChart.Series[0].Points.AddXY(Tick++, TuningDevice.Pv);
            // Both AddXY calls advance Tick, so PV lands on even X values and SP on odd ones, two
            // units per tick.
            MyChart.Series[1].Points.AddXY(Tick++, TuningDevice.Sp);
            // Widens the Y axis whenever PV comes within 5 of an edge, keeping 5 degrees of margin
            // around the trace. Execute never shrinks the axis.
            if (TuningDevice.Pv > MyChart.ChartAreas[0].AxisY.Maximum - 5) MyChart.ChartAreas[0].AxisY.Maximum = TuningDevice.Pv + 5;
            if (TuningDevice.Pv < MyChart.ChartAreas[0].AxisY.Minimum + 5) MyChart.ChartAreas[0].AxisY.Minimum = TuningDevice.Pv - 5;
            //-------------wait for setpoint break--------
            if (Mode == "Settling Neg to Pos")
            {
                // A rising crossing means the previous PV was at or below SP and the current PV is
                // above it. Timing starts only after this, so the first partial half-cycle is
                // ignored.
                if (LastPv <= TuningDevice.Sp && TuningDevice.Pv > TuningDevice.Sp)
                {
                    RefTime = System.DateTime.Now;
                    Mode = "Settling Pos to Neg";
                }

                // Results are zeroed on every tick of this phase, so a restarted tune shows no
                // values from the previous run.
                Max = 0;
                Min = 0;
                BottomTime = new TimeSpan(0);
                TopTime = new TimeSpan(0);
                Pb = 0;
                It = 0;
                De = 0;
            }
            //-----------wait for second break---------
            else if (Mode == "Settling Pos to Neg")
            {
                // The falling crossing after the rising one starts the timed cycle and seeds Min
                // with the first sample below SP.
                if (LastPv >= TuningDevice.Sp && TuningDevice.Pv < TuningDevice.Sp)
                {
                    RefTime = System.DateTime.Now;
                    Min = TuningDevice.Pv;
                    Mode = "Capture Neg to Pos";
                }
            }
            //-----------min-max capture-------
            else if (Mode == "Capture Neg to Pos")
            {
                // Min is only displayed in the grid; the computation below uses Max alone.
                if (TuningDevice.Pv < Min)
                {
                    Min = TuningDevice.Pv;
                }
                if (LastPv <= TuningDevice.Sp && TuningDevice.Pv > TuningDevice.Sp)
                {
                    // BottomTime is how long PV stayed below SP, from the falling crossing to this
                    // rising one.
                    BottomTime = DateTime.Now - RefTime;
                    RefTime = System.DateTime.Now;
                    Max = TuningDevice.Pv;
                    Mode = "Capture Pos to Neg";
                }
            }
            //----------------------
            else if (Mode == "Capture Pos to Neg")
            {
                if (TuningDevice.Pv > Max)
                {
                    Max = TuningDevice.Pv;
                }
                if (LastPv >= TuningDevice.Sp && TuningDevice.Pv < TuningDevice.Sp)
                {
                    // TopTime is how long PV stayed above SP. Together with BottomTime it spans
                    // one full oscillation.
                    TopTime = DateTime.Now - RefTime;
                    RefTime = System.DateTime.Now;
                    Mode = "Compute PID";
                }
            }
            //------------------------
            else if (Mode == "Compute PID")
            {
                // Runs on the tick after the second falling crossing. If either half-period is
                // zero, the tune moves to the failure state instead.
                if (TopTime.TotalSeconds != 0 && BottomTime.TotalSeconds != 0)
                {
                    // Amplitude is the overshoot above SP, not peak to peak. Example: SP 100 and
                    // Max 105 give Amplitude 5, A1a = 5·π/200 ≈ 0.0785 and Pb ≈ 13.09. TopTime 30
                    // s and BottomTime 40 s give It = 35 and De = 2.1, which are shown and written
                    // as 13, 35 and 2.
                    Amplitude = Max - TuningDevice.Sp;
                    float A1a;
                    A1a = (float)(Amplitude * Math.PI / 200.0);
                    Pb = (float)(100.0 * A1a / 0.6);
                    It = (float)((TopTime.TotalSeconds + BottomTime.TotalSeconds) / 2.0);
                    De = (float)(0.06 * It);
                    // "PID Calculated" and the failure mode match no branch, so later ticks only
                    // plot and refresh the grid until Start runs again.
                    Mode = "PID Calculated";
                }
                else
                {
                    Mode = "Tune Failed - Time Missing";
                }
            }
            //----------------------------

            WaveTimeSeconds = (float)(BottomTime.TotalSeconds + TopTime.TotalSeconds);
            // Must follow the phase checks, so that each crossing test compares against the
            // previous tick's value.
            LastPv = TuningDevice.Pv;

            RefreshGrid();
        }
        //-------------[Public: Start()]-------------
        public void Start()
        {
            if (TuningDevice == null) return;

            // Reads six holding registers from 37, covering 37 through 42, where this class writes
            // Pb, It, De, hysteresis and mode. The grid's device rows can then show pre-tune
            // values.
            ReadParameters();
            
            // Always leaves the mode at "Settling Neg to Pos", so every tune starts from the first
            // phase.
            if (Mode != "Settling Neg to Pos")
            {
                Mode = "Settling Neg to Pos";
            }
            Tick = 0;
            TuneTimer.Enabled = true;
            MyChart.Series[0].Name = "Process Temp";
            MyChart.Series[1].Name = "Set Point";
            MyChart.Series[0].Points.Clear();
            MyChart.Series[1].Points.Clear();
            Max = 0;
            Min = 1000;
            MyChart.ChartAreas[0].AxisY.Maximum = TuningDevice.Pv + 5;
            MyChart.ChartAreas[0].AxisY.Minimum = TuningDevice.Pv - 5;
            // Seeds LastPv from the current reading so the first tick cannot detect a crossing
            // against a stale value.
            LastPv = TuningDevice.Pv;
            BuildGrid();
            RefTime = System.DateTime.Now;
            
            // we set hysteresis equal to 3 deg.
            SetHysteresis(3);
            // all must set the mode to onoff during the tune.
            SetToOnOffMode();
        }
        //---------[Public: Stop()]----------------
        public void Stop()
        {
            // Only stops the timer. The device keeps the last mode written, and a pending readback
            // waits until the timer runs again.
            TuneTimer.Enabled = false;
        }
        //---------[Private: BuildGrid()]------------
        void BuildGrid()
        {
            // RefreshGrid addresses these rows by fixed index, so the two methods must change
            // together. Execute must not reach RefreshGrid with MyGrid set before Start has built
            // the rows.
            if (MyGrid == null) return;

            // clear the MyGrid
            MyGrid.Columns.Clear();
            MyGrid.AllowUserToDeleteRows = false;
            MyGrid.AllowUserToAddRows = false;
            MyGrid.RowHeadersVisible = false;

            // build note the column header styles are set in code
            DataGridViewTextBoxColumn t = new DataGridViewTextBoxColumn();
            t.HeaderText = "Item";
            t.Name = "Item";
            t.Width = 90;
            MyGrid.Columns.Add(t);

            t = new DataGridViewTextBoxColumn();
            t.HeaderText = "Value";
            t.Name = "Item";
            t.Width = 180;
            MyGrid.Columns.Add(t);

            // clear the rows
            MyGrid.Rows.Clear();

            // add the rows
            MyGrid.Rows.Add();
            // Fifteen rows in total, indices 0 to 14, matching the labels assigned below.
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();
            MyGrid.Rows.Add();

            MyGrid.Rows[0].Cells[0].Value = "Phase";
            MyGrid.Rows[1].Cells[0].Value = "SP";
            MyGrid.Rows[2].Cells[0].Value = "PV";
            MyGrid.Rows[3].Cells[0].Value = "Pb";
            MyGrid.Rows[4].Cells[0].Value = "It";
            MyGrid.Rows[5].Cells[0].Value = "De";
            MyGrid.Rows[6].Cells[0].Value = "Max";
            MyGrid.Rows[7].Cells[0].Value = "Min";
            MyGrid.Rows[8].Cells[0].Value = "Top Time";
            MyGrid.Rows[9].Cells[0].Value = "Bottom Time";
            MyGrid.Rows[10].Cells[0].Value = "--- In Device ---";
            MyGrid.Rows[11].Cells[0].Value = "Pb";
            MyGrid.Rows[12].Cells[0].Value = "It";
            MyGrid.Rows[13].Cells[0].Value = "De";
            MyGrid.Rows[14].Cells[0].Value = "Mode";
        }
        //------------[Private: RefreshGrid]-----------------
        void RefreshGrid()
        {
            // Row 10 is a divider. Rows 11 to 14 show values read back from the device, not the
            // computed ones above.
            if (MyGrid == null) return;

            MyGrid.Rows[0].Cells[1].Value = Mode;
            MyGrid.Rows[1].Cells[1].Value = TuningDevice.Sp.ToString();
            MyGrid.Rows[2].Cells[1].Value = TuningDevice.Pv.ToString();
            MyGrid.Rows[3].Cells[1].Value = ((int)Pb).ToString();
            MyGrid.Rows[4].Cells[1].Value = ((int)It).ToString();
            MyGrid.Rows[5].Cells[1].Value = ((int)De).ToString();
            MyGrid.Rows[6].Cells[1].Value = Max.ToString();
            MyGrid.Rows[7].Cells[1].Value = Min.ToString();
            MyGrid.Rows[8].Cells[1].Value = TopTime.TotalSeconds.ToString("F1");
            MyGrid.Rows[9].Cells[1].Value = BottomTime.TotalSeconds.ToString("F1");
            MyGrid.Rows[10].Cells[1].Value = "";
            MyGrid.Rows[11].Cells[1].Value = TuningDevice.ReadbackPb.ToString();
            MyGrid.Rows[12].Cells[1].Value = TuningDevice.ReadbackIt.ToString();
            MyGrid.Rows[13].Cells[1].Value = TuningDevice.ReadbackDe.ToString();
            // 2 and 3 are the mode values this class writes for on-off and PID; any other value is
            // shown as its number.
            if (TuningDevice.ReadbackMode == 2) MyGrid.Rows[14].Cells[1].Value = "2 = On-Off";
            else if (TuningDevice.ReadbackMode == 3) MyGrid.Rows[14].Cells[1].Value = "3 = PID";
            else MyGrid.Rows[14].Cells[1].Value = TuningDevice.ReadbackMode.ToString();
        }
        //-------------[Public: WriteParameters()]---------------------
        public void WriteParameters()
        {
            // Pb stays 0 until a tune has computed results, so this keeps an unfinished tune from
            // writing zeros to the device.
            if (Pb == 0) return;
            // The short casts truncate each result to a whole number before it is written to
            // registers 37, 38 and 39.
            Modbus.WriteSingle(TuningDevice.Address, 37, (short)Pb, "WritePb", true);
            Modbus.WriteSingle(TuningDevice.Address, 38, (short)It, "WriteIt", true);
            Modbus.WriteSingle(TuningDevice.Address, 39, (short)De, "WriteDe", true);
            SetToPidMode();
        }
        //----------[Public: ReadParameters()]-----------
        public void ReadParameters()
        {
            Modbus.ReadHolding(TuningDevice.Address, 37, 6, "GetPID", true);
        }
        //----------[Public: SetToPidMode()]-----------
        // writes mode 3 (PID) to control.
        public void SetToPidMode()
        {
            Modbus.WriteSingle(TuningDevice.Address, 42, 3, "WriteMode", true);
            ReadParametersPending = 5;  // after I write mode, I need to wait for mode to take effect and then read parameters.
        }
        //-------------[Public: SetToOnOffMode()]--------------
        public void SetToOnOffMode()
        {
            Modbus.WriteSingle(TuningDevice.Address, 42, 2, "WriteMode", true);
            ReadParametersPending = 5;  // after I write mode, I need to wait for mode to take effect and then read parameters.
        }
        //----------[Public: SetHysteresis()]----------------
        public void SetHysteresis(short HysValue)
        {
            // Register 41 is where DownloadFile also writes OnOffHysteresis.
            Modbus.WriteSingle(TuningDevice.Address, 41, HysValue, "WriteMode", true);
            ReadParametersPending = 5;  // after I write mode, I need to wait for mode to take effect and then read parameters.
        }
    }
}
