/*
 * One zone on the bus: its address and name, the SP and PV last read from it, the twelve values
 * of a parameter file (FormDownloadManager), and the PID terms and mode read back from it
 * (AutoTuneClass shows them).
 */
using System;

namespace WindowsFormsApplication1
{
    public class Device
    {
        public byte Address;
        public string Name;
        public Int16 Sp;
        public Int16 Pv;
        public Int16 LimitHighSetPoint;
        public Int16 AlarmHighSetPoint;
        public Int16 AlarmLowSetPoint;
        public Int16 Propband;
        public Int16 Integral;
        public Int16 Derivative;
        public Int16 CycleTime;
        public Int16 OnOffHysteresis;
        public Int16 LimitCompare;
        public Int16 SetPointRangeHigh;
        public Int16 IndirectMethod;
        public Int16 ReadbackPb;
        public Int16 ReadbackIt;
        public Int16 ReadbackDe;
        public Int16 ReadbackMode;
    }
}
