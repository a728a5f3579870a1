/*
 * Stand-in for the charting control, not part of the program: a renderer is not rebuilt. Mono's
 * System.Windows.Forms.DataVisualization throws NotImplementedException when a series or a point
 * is added, so the program references this assembly, under a name of its own, instead. It keeps
 * only what the program calls, and draws each series as a plain line: X scaled to the points, Y to
 * the first chart area's axis. It repaints twice a second.
 */
using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Chart : Control
    {
        public List<Series> Series = new List<Series>();
        public List<ChartArea> ChartAreas = new List<ChartArea>();
        Timer RepaintTimer = new Timer();

        public Chart()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            RepaintTimer.Interval = 500;
            RepaintTimer.Tick += delegate { Invalidate(); };
            RepaintTimer.Enabled = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Axis AxisY = ChartAreas[0].AxisY;
            double MinX = double.MaxValue, MaxX = double.MinValue;
            foreach (Series S in Series)
                foreach (PointF P in S.Points.Points)
                {
                    MinX = Math.Min(MinX, P.X);
                    MaxX = Math.Max(MaxX, P.X);
                }
            if (MaxX <= MinX || AxisY.Maximum <= AxisY.Minimum) return;
            Color[] Colors = { Color.Red, Color.Blue, Color.Green };
            for (int i = 0; i < Series.Count; i++)
            {
                List<PointF> Line = new List<PointF>();
                foreach (PointF P in Series[i].Points.Points)
                    Line.Add(new PointF((float)((P.X - MinX) / (MaxX - MinX) * (Width - 1)),
                                        (float)((AxisY.Maximum - P.Y) / (AxisY.Maximum - AxisY.Minimum) * (Height - 1))));
                using (Pen LinePen = new Pen(Colors[i % Colors.Length], 2))
                using (Brush TextBrush = new SolidBrush(LinePen.Color))
                {
                    if (Line.Count > 1) e.Graphics.DrawLines(LinePen, Line.ToArray());
                    e.Graphics.DrawString(Series[i].Name, Font, TextBrush, 4, 4 + 14 * i);
                }
            }
        }
    }

    public class Series
    {
        public string Name;
        public DataPointCollection Points = new DataPointCollection();
    }

    public class DataPointCollection
    {
        public List<PointF> Points = new List<PointF>();

        public void AddXY(double X, double Y)
        {
            Points.Add(new PointF((float)X, (float)Y));
        }

        public void Clear()
        {
            Points.Clear();
        }
    }

    public class ChartArea
    {
        public Axis AxisY = new Axis();
    }

    public class Axis
    {
        public double Maximum;
        public double Minimum;
    }
}
