// Stand-in for the ZedGraph plotting library, which no package registry here serves.
// It holds only the members that the High Speed Data Analyzer calls and draws them with GDI+.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZedGraph
{
    /// <summary>
    /// Holds only None, while ZedGraph's SymbolType also lists marker shapes such as Circle and
    /// Square; draw here never reads a curve's Symbol.
    /// </summary>
    public enum SymbolType
    {
        None
    }

    public class AxisLabel
    {
        public string Text = "";
    }

    public class MajorGrid
    {
        public bool IsVisible;
        public Color Color = Color.Gray;
    }

    public class Axis
    {
        public AxisLabel Title = new AxisLabel();
        public MajorGrid MajorGrid = new MajorGrid();

        internal double Min = 0.0;
        internal double Max = 1.0;
        internal double Step = 0.2;

        // Sets a rounded range with five to ten steps that holds all the values from low to high.
        internal void scaleTo(double low, double high)
        {
            if (low > high)
            {
                low = 0.0;
                high = 1.0;
            }
            if (high - low < 1e-12)
            {
                low -= 0.5;
                high += 0.5;
            }
            double step = Math.Pow(10.0, Math.Floor(Math.Log10((high - low) / 5.0)));
            if ((high - low) / step > 20.0)
            {
                step *= 5.0;
            }
            else if ((high - low) / step > 10.0)
            {
                step *= 2.0;
            }
            Step = step;
            Min = Math.Floor(low / step) * step;
            Max = Math.Ceiling(high / step) * step;
        }
    }

    public class PointPair
    {
        public double X;
        public double Y;

        public PointPair(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public class PointPairList : List<PointPair>
    {
        public void Add(double x, double y)
        {
            Add(new PointPair(x, y));
        }

        public void Add(double[] x, double[] y)
        {
            for (int i = 0; i < x.Length && i < y.Length; i++)
            {
                Add(x[i], y[i]);
            }
        }

        // A copy to draw from while another thread may fill the list.
        internal PointPair[] snapshot()
        {
            try
            {
                return ToArray();
            }
            catch (Exception)
            {
                return new PointPair[0];
            }
        }
    }

    public class LineItem
    {
        public string Label;
        public PointPairList Points;
        public Color Color;
        public SymbolType Symbol;
        public float Width;

        public LineItem(string label, PointPairList points, Color color, SymbolType symbol, float width)
        {
            Label = label;
            Points = points;
            Color = color;
            Symbol = symbol;
            Width = width;
        }
    }

    public class GraphPane
    {
        public float BaseDimension = 8.0f;
        public AxisLabel Title = new AxisLabel();
        public Axis XAxis = new Axis();
        public Axis YAxis = new Axis();
        public List<LineItem> CurveList = new List<LineItem>();

        internal RectangleF Rect;

        /// <summary>
        /// Only stores the rectangle and ignores the graphics argument, unlike ZedGraph, whose
        /// ReSize uses it to recalculate the pane's layout; here draw works out the layout again on
        /// every paint.
        /// </summary>
        public void ReSize(Graphics graphics, RectangleF rect)
        {
            Rect = rect;
        }

        /// <summary>
        /// Copies the axes but puts the same LineItem objects, and so the same point lists, into
        /// the new pane's CurveList, whereas ZedGraph's Clone gives the copy its own cloned curves;
        /// a point added to a curve here shows in both panes.
        /// </summary>
        public GraphPane Clone()
        {
            GraphPane pane = new GraphPane();
            pane.BaseDimension = BaseDimension;
            pane.Title.Text = Title.Text;
            pane.Rect = Rect;
            copyAxis(XAxis, pane.XAxis);
            copyAxis(YAxis, pane.YAxis);
            pane.CurveList.AddRange(CurveList);
            return pane;
        }

        private static void copyAxis(Axis from, Axis to)
        {
            to.Title.Text = from.Title.Text;
            to.MajorGrid.IsVisible = from.MajorGrid.IsVisible;
            to.MajorGrid.Color = from.MajorGrid.Color;
            to.Min = from.Min;
            to.Max = from.Max;
            to.Step = from.Step;
        }

        // Scales both axes to the data of all the curves.
        internal void AxisChange()
        {
            double xMin = double.MaxValue, xMax = double.MinValue, yMin = double.MaxValue, yMax = double.MinValue;
            foreach (LineItem curve in CurveList)
            {
                foreach (PointPair point in curve.Points.snapshot())
                {
                    xMin = Math.Min(xMin, point.X);
                    xMax = Math.Max(xMax, point.X);
                    yMin = Math.Min(yMin, point.Y);
                    yMax = Math.Max(yMax, point.Y);
                }
            }
            XAxis.scaleTo(xMin, xMax);
            YAxis.scaleTo(yMin, yMax);
        }

        internal void draw(Graphics g)
        {
            float fontSize = Math.Max(7.0f, 14.0f * Math.Min(Rect.Width, Rect.Height) / (BaseDimension * 72.0f));
            using (Font font = new Font(FontFamily.GenericSansSerif, fontSize))
            using (Brush textBrush = new SolidBrush(Color.Black))
            {
                float lineHeight = font.GetHeight(g);
                float top = Rect.Top + lineHeight * (string.IsNullOrEmpty(Title.Text) ? 1.5f : 2.5f);
                float left = Rect.Left + lineHeight * 1.5f + g.MeasureString("-0000.00", font).Width;
                RectangleF chart = RectangleF.FromLTRB(left, top, Rect.Right - lineHeight, Rect.Bottom - lineHeight * 3.0f);
                if (chart.Width <= 1 || chart.Height <= 1)
                {
                    return;
                }
                StringFormat centered = new StringFormat();
                centered.Alignment = StringAlignment.Center;

                g.DrawString(Title.Text, font, textBrush, Rect.Left + Rect.Width / 2, Rect.Top, centered);
                drawLegend(g, font, textBrush, chart.Left, top - lineHeight * 1.2f);

                // Grid lines and tick labels
                for (int i = 0; i <= Math.Round((XAxis.Max - XAxis.Min) / XAxis.Step); i++)
                {
                    double value = XAxis.Min + i * XAxis.Step;
                    float x = chart.Left + (float)((value - XAxis.Min) / (XAxis.Max - XAxis.Min)) * chart.Width;
                    drawGridLine(g, XAxis.MajorGrid, x, chart.Top, x, chart.Bottom);
                    g.DrawString(tickText(value, XAxis.Step), font, textBrush, x, chart.Bottom + 2, centered);
                }
                StringFormat rightAligned = new StringFormat();
                rightAligned.Alignment = StringAlignment.Far;
                for (int i = 0; i <= Math.Round((YAxis.Max - YAxis.Min) / YAxis.Step); i++)
                {
                    double value = YAxis.Min + i * YAxis.Step;
                    float y = chart.Bottom - (float)((value - YAxis.Min) / (YAxis.Max - YAxis.Min)) * chart.Height;
                    drawGridLine(g, YAxis.MajorGrid, chart.Left, y, chart.Right, y);
                    g.DrawString(tickText(value, YAxis.Step), font, textBrush, chart.Left - 2, y - lineHeight / 2, rightAligned);
                }
                g.DrawRectangle(Pens.Black, chart.Left, chart.Top, chart.Width, chart.Height);

                // Axis titles
                g.DrawString(XAxis.Title.Text, font, textBrush, chart.Left + chart.Width / 2, chart.Bottom + lineHeight * 1.5f, centered);
                GraphicsState state = g.Save();
                g.TranslateTransform(Rect.Left, chart.Top + chart.Height / 2);
                g.RotateTransform(-90.0f);
                g.DrawString(YAxis.Title.Text, font, textBrush, 0, 0, centered);
                g.Restore(state);

                // Curves
                g.SetClip(chart);
                foreach (LineItem curve in CurveList)
                {
                    PointPair[] points = curve.Points.snapshot();
                    if (points.Length < 2)
                    {
                        continue;
                    }
                    PointF[] screenPoints = new PointF[points.Length];
                    for (int i = 0; i < points.Length; i++)
                    {
                        screenPoints[i] = new PointF(
                            chart.Left + (float)((points[i].X - XAxis.Min) / (XAxis.Max - XAxis.Min)) * chart.Width,
                            chart.Bottom - (float)((points[i].Y - YAxis.Min) / (YAxis.Max - YAxis.Min)) * chart.Height);
                    }
                    using (Pen pen = new Pen(curve.Color, curve.Width))
                    {
                        g.DrawLines(pen, screenPoints);
                    }
                }
                g.ResetClip();
            }
        }

        private void drawLegend(Graphics g, Font font, Brush textBrush, float x, float y)
        {
            float lineHeight = font.GetHeight(g);
            foreach (LineItem curve in CurveList)
            {
                using (Pen pen = new Pen(curve.Color, curve.Width))
                {
                    g.DrawLine(pen, x, y + lineHeight / 2, x + lineHeight * 1.5f, y + lineHeight / 2);
                }
                x += lineHeight * 1.7f;
                g.DrawString(curve.Label, font, textBrush, x, y);
                x += g.MeasureString(curve.Label, font).Width + lineHeight;
            }
        }

        private static void drawGridLine(Graphics g, MajorGrid grid, float x1, float y1, float x2, float y2)
        {
            if (grid.IsVisible)
            {
                using (Pen pen = new Pen(grid.Color))
                {
                    pen.DashStyle = DashStyle.Dot;
                    g.DrawLine(pen, x1, y1, x2, y2);
                }
            }
        }

        private static string tickText(double value, double step)
        {
            return (Math.Abs(value) < step * 1e-6 ? 0.0 : value).ToString("G6");
        }
    }

    public class MasterPane
    {
        internal List<GraphPane> PaneList = new List<GraphPane>();

        public void Add(GraphPane pane)
        {
            PaneList.Add(pane);
        }
    }
}
