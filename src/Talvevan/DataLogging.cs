/*
 * Records every zone's setpoint and process value once a second into a CSV file under DataLogs,
 * but only while logging is enabled. The enable flag survives restarts in Logging.txt: the
 * constructor reads it and SaveEnable rewrites it. The caller assigns Devices and then calls
 * StartLogging, which opens the file, writes a header and starts the Windows Forms timer. Each
 * tick appends one row built from the same Devices list, and StopLogging halts the timer and
 * closes the file. Because that timer raises Tick on the UI thread, device values are read there.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using WindowsFormsApplication1;

namespace Talvevan
{
    class DataLogging
    {
        /// <summary>
        /// Must be set before StartLogging. A null list makes StartLogging return without opening a
        /// file and makes each tick do nothing.
        /// </summary>
        public List<Device> Devices;
        public System.Windows.Forms.Timer LoggingTimer;
        public string LoggingFileName;
        public bool IsRunning;
        StreamWriter Writer;
        public bool Enabled;

        //---[Public: DataLogging() ]--------------------------
        public DataLogging()
        {
            // check to see if logging is enabled when instantiated.
            if (File.Exists("Logging.txt"))
            {
                StreamReader r = new StreamReader("Logging.txt");
                string x = r.ReadLine();
                r.Close();
                // Boolean.Parse accepts the "True" or "False" text that SaveEnable writes and
                // throws on anything else.
                Enabled = System.Boolean.Parse(x);
            }
            else
            {
                Enabled = false;
                // On first run this writes False, creating Logging.txt so that later runs read the
                // saved choice.
                SaveEnable();
            }
            LoggingTimer = new System.Windows.Forms.Timer();
            LoggingTimer.Interval = 1000;
            LoggingTimer.Tick += new EventHandler(LoggingTimer_Tick);
        }
        //---[Public: StartLogging() ]-----------------------------
        public void StartLogging()
        {
            try
            {
                // first check for datalogs directory
                if (!Directory.Exists("DataLogs"))
                {
                    Directory.CreateDirectory("DataLogs");
                }
                // check to see if enabled.
                if (!Enabled) return;


                // The header and every row are built from this list, so it should not change
                // between StartLogging and StopLogging, or rows will stop matching the header's
                // columns.
                if (Devices == null) return;

                // build file name
                LoggingFileName = "DataLogs/" + DateTime.Now.DayOfWeek
                                            + "-" + DateTime.Now.Month
                                            + "-" + DateTime.Now.Day
                                            + "_" + DateTime.Now.Hour
                                            + "_" + DateTime.Now.Minute + ".csv";

                // build CSV header
                string dataline = "DateTime";
                foreach (Device d in Devices)
                {
                    // Each device adds three header columns, which the tick fills with that
                    // device's Name, Sp and Pv in the same order.
                    dataline = dataline + ",Zone" + d.Address.ToString() + ",SP,PV";
                }
                // StreamWriter with a path replaces an existing file. Two starts with the same
                // weekday, month, day, hour and minute reuse one name, and the later run
                // overwrites the earlier log. AutoFlush puts each row on disk as soon as it is
                // written.
                Writer = new StreamWriter(LoggingFileName);
                Writer.AutoFlush = true;
                Writer.WriteLine(dataline);

                // enable the timer
                LoggingTimer.Enabled = true;
                // Any exception before this point is swallowed by the empty catch, which leaves
                // IsRunning false and the timer off.
                IsRunning = true;
            }
            catch { }
        }
        //---[Public: StopLogging() ]-----------------------------
        public void StopLogging()
        {
            if (LoggingTimer != null) LoggingTimer.Enabled = false;
            IsRunning = false;

            if (Writer != null)
            {
                Writer.Close();
                Writer.Dispose();
            }
        }
        //-------[Private: LoggingTimer_Tick()]---------------
        void LoggingTimer_Tick(object sender, EventArgs e)
        {
            // if devices is null, return for now
            if (Devices == null)
            {
                return;
            }

            try
            {
                // get time
                string dataline = System.DateTime.Now.ToLongTimeString();
                // build CSV row
                foreach (Device d in Devices)
                {
                    dataline = dataline + "," + d.Name + "," + d.Sp.ToString() + "," + d.Pv.ToString();
                }
                // If StartLogging never opened Writer, this throws and the catch discards it, so a
                // tick without a file writes nothing.
                Writer.WriteLine(dataline);
            }
            catch { }

        }
        //-------[Public: SaveEnable() ]---------------------------------
        public void SaveEnable()
        {
            StreamWriter w = new StreamWriter("Logging.txt");
            w.WriteLine(Enabled.ToString());
            w.Close();
        }
    }
}
