/*
 * Draws two sample series as lines on one shared vertical scale, with the newest sample at the
 * right edge, plus gridlines, a scale caption and a legend. Each paint reads the public lists A
 * and B directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SpeedDoctor
{
internal class LineGraph : Control
{
    public List<double> A = new List<double>(), B = new List<double>();
    public Color ColorA = Theme.Accent, ColorB = Theme.Good;
    public string NameA = "Download", NameB = "Upload";
    public int Points = 60;

    public LineGraph()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Color.White;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int top = Ui.S(22), bottom = Height - Ui.S(4), w = Width - 1;

        // The scale never drops below 125000, so small values don't fill the height; the largest
        // sample then gets 15% headroom.
        double max = 125000;
        foreach (double v in A) max = Math.Max(max, v);
        foreach (double v in B) max = Math.Max(max, v);
        max *= 1.15;

        using (var pen = new Pen(Theme.Track))
            for (int i = 0; i <= 4; i++)
            {
                // Five lines at quarter steps from top to bottom.
                int y = top + (bottom - top) * i / 4;
                g.DrawLine(pen, 0, y, w, y);
            }

        Draw(g, A, ColorA, max, top, bottom, w);
        Draw(g, B, ColorB, max, top, bottom, w);

        using (var t = new SolidBrush(Theme.Muted))
        {
            g.DrawString("Top of chart: " + Ui.Speed(max) + "   ·   last " + Points + " seconds", Theme.Small, t, 0, 0);
            float x = w - Ui.S(190);
            using (var bb = new SolidBrush(ColorA)) g.FillRectangle(bb, x, Ui.S(5), Ui.S(10), Ui.S(10));
            g.DrawString(NameA, Theme.Small, t, x + Ui.S(14), 0);
            using (var bb = new SolidBrush(ColorB)) g.FillRectangle(bb, x + Ui.S(95), Ui.S(5), Ui.S(10), Ui.S(10));
            g.DrawString(NameB, Theme.Small, t, x + Ui.S(109), 0);
        }
    }

    void Draw(Graphics g, List<double> data, Color c, double max, int top, int bottom, int w)
    {
        // DrawLines needs at least two points.
        if (data.Count < 2) return;
        var pts = new PointF[data.Count];
        for (int i = 0; i < data.Count; i++)
        {
            // Samples are right-aligned with a spacing of w/(Points-1). With w=590 and Points=60,
            // the last sample sits at x=590 and the one before at 580. When there are more than
            // Points samples, the oldest ones land at negative x and are clipped.
            float x = w - (float)(data.Count - 1 - i) * w / (Points - 1);
            float y = (float)(bottom - (bottom - top) * data[i] / max);
            pts[i] = new PointF(x, y);
        }
        using (var pen = new Pen(c, Ui.S(2))) g.DrawLines(pen, pts);
    }
}
}
