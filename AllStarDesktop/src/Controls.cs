/*
 * Draws the signal displays: a spectrum shown as bars or as a scrolling waterfall, and a segmented
 * level meter, both painted in OnRender with shared frozen colours from Pal. SpectrumView keeps
 * the last smoothed array for the bar view and keeps its own bitmap for the waterfall, into which
 * each Update pushes a new top row from the raw values. Callers set the public fields, call Update
 * or Clear (for LedMeter, set Db), and each redraw reads whatever state is current at that moment.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using IaxTest;

namespace AllStarDesktop;

/// <summary>Shared colours.</summary>
internal static class Pal
{
    public static readonly SolidColorBrush Bg = B(0x0A, 0x0F, 0x15), Off = B(0x1A, 0x25, 0x31), Grid = B(0x1F, 0x2B, 0x38);
    public static readonly SolidColorBrush Accent = B(0x3D, 0xD6, 0xF5), Red = B(0xFF, 0x5C, 0x5C), Amber = B(0xFF, 0xB0, 0x20), Green = B(0x34, 0xD3, 0x99);
    public static readonly Pen Border = P(B(0x1A, 0x25, 0x31), 1), GridDash = P(Grid, 1, dashed: true), Target = P(B(0x34, 0xD3, 0x99, 0xC0), 1.5);
    /// <summary>
    /// Frozen brushes and pens cannot be changed and can be shared between elements and threads.
    /// </summary>
    public static SolidColorBrush B(byte r, byte g, byte b, byte a = 255) { var x = new SolidColorBrush(Color.FromArgb(a, r, g, b)); x.Freeze(); return x; }
    public static Pen P(SolidColorBrush b, double w, bool dashed = false) { var p = new Pen(b, w); if (dashed) p.DashStyle = DashStyles.Dash; p.Freeze(); return p; }
}

/// <summary>Bars/waterfall display of the heard signal: a fixed dB scale from DbFloor to DbCeil,
/// shown as bars or as a blue→cyan→amber→red waterfall.</summary>
public sealed class SpectrumView : FrameworkElement
{
    private double[]? data;
    public bool Waterfall;                 // false = bars
    public bool Transmitting;
    public double DbFloor = -80, DbCeil = -10;
    public Brush? BgBrush;
    public Brush? BarBrush, HotBrush, TxBrush;
    /// <summary>The box outline.</summary>
    public Pen? FramePen;
    public Pen? GridPen;

    private const int WfCols = 160, WfRows = 140;
    private WriteableBitmap? wf;
    private byte[]? wfPixels;
    /// <summary>
    /// Built once: 256 packed ARGB colours that the waterfall looks up by normalised level.
    /// </summary>
    private static readonly uint[] Palette = BuildPalette();

    private static uint[] BuildPalette()
    {
        var stops = new[] { (0.0, 10, 15, 30), (0.35, 20, 70, 140), (0.6, 61, 214, 245), (0.8, 255, 176, 32), (1.0, 255, 92, 92) };
        var p = new uint[256];
        for (int i = 0; i < 256; i++)
        {
            // Finds the gradient segment that holds t and interpolates within it; i=128 gives
            // t≈0.502, the 0.35–0.6 segment, u≈0.61, so red ≈ 20+41×0.61 = 44.
            double t = i / 255.0; int k = 1;
            while (k < stops.Length - 1 && t > stops[k].Item1) k++;
            var (t0, r0, g0, b0) = stops[k - 1]; var (t1, r1, g1, b1) = stops[k];
            double u = Math.Clamp((t - t0) / (t1 - t0), 0, 1);
            int r = (int)(r0 + (r1 - r0) * u), g = (int)(g0 + (g1 - g0) * u), b = (int)(b0 + (b1 - b0) * u);
            p[i] = (uint)(0xFF000000 | (uint)r << 16 | (uint)g << 8 | (uint)b);
        }
        return p;
    }

    /// <summary>
    /// Maps dB linearly onto 0..1 and clamps it; with the default -80..-10 range, -45 dB gives 0.5.
    /// </summary>
    private double Norm(double db) => Math.Clamp((db - DbFloor) / (DbCeil - DbFloor), 0, 1);

    /// <summary>No signal for a while: blank the bars and the waterfall at once.</summary>
    public void Clear()
    {
        data = null;
        // Zeroed pixels are fully transparent, so the waterfall shows the background until new
        // rows arrive.
        if (wfPixels != null && wf != null) { Array.Clear(wfPixels); wf.WritePixels(new Int32Rect(0, 0, WfCols, WfRows), wfPixels, WfCols * 4, 0); }
        InvalidateVisual();
    }

    public void Update(double[] smoothed, double[] raw)
    {
        // Only a reference to the caller's array is kept; the bars read it on the next render.
        data = smoothed;
        if (Waterfall)
        {
            // The bitmap is created on the first waterfall update, at a fixed 160×140 size, and
            // stretched to fit when drawn.
            if (wf == null) { wf = new WriteableBitmap(WfCols, WfRows, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null); wfPixels = new byte[WfCols * WfRows * 4]; }
            var px = wfPixels!;
            // Moves every row down by one and drops the bottom row, which leaves row 0 free for
            // the newest line.
            Buffer.BlockCopy(px, 0, px, WfCols * 4, (WfRows - 1) * WfCols * 4);
            // Bins beyond the 160 columns are ignored.
            int n = Math.Min(WfCols, raw.Length);
            for (int i = 0; i < n; i++)
            {
                // The packed colour is written byte by byte in B, G, R, A order to match the
                // Bgra32 layout.
                uint c = Palette[(int)(Norm(raw[i]) * 255)];
                int o = i * 4; px[o] = (byte)c; px[o + 1] = (byte)(c >> 8); px[o + 2] = (byte)(c >> 16); px[o + 3] = 255;
            }
            wf.WritePixels(new Int32Rect(0, 0, WfCols, WfRows), px, WfCols * 4, 0);
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Anything smaller than 10 px in either direction draws nothing, not even the frame.
        if (w < 10 || h < 10) return;
        dc.DrawRoundedRectangle(BgBrush ?? Pal.Bg, FramePen ?? Pal.Border, new Rect(0.5, 0.5, w - 1, h - 1), 8, 8);
        if (Waterfall)
        {
            if (wf != null) dc.DrawImage(wf, new Rect(2, 2, w - 4, h - 4));
            return;
        }
        // dashed grid
        dc.DrawLine(GridPen ?? Pal.GridDash, new System.Windows.Point(2, h / 3), new System.Windows.Point(w - 2, h / 3));
        dc.DrawLine(GridPen ?? Pal.GridDash, new System.Windows.Point(2, h * 2 / 3), new System.Windows.Point(w - 2, h * 2 / 3));
        var d = data;
        if (d == null || d.Length == 0) return;
        // 64 bars, each the peak of its group of bins
        const int bars = 64;
        double bw = (w - 12) / bars; double barw = Math.Max(1, bw - 2);
        Brush f = Transmitting ? (TxBrush ?? Pal.Red) : (BarBrush ?? Pal.Accent), hot = HotBrush ?? Pal.Amber;
        for (int i = 0; i < bars; i++)
        {
            // Splits the bins evenly across the 64 bars and always gives each bar at least one
            // bin; with 32 bins, bars 0 and 1 both show bin 0.
            int lo = i * d.Length / bars, hi = Math.Max(lo + 1, (i + 1) * d.Length / bars);
            // Starts below any level the scale can show, so a bar that stays at this value is
            // dropped as zero height.
            double peak = -120;
            for (int j = lo; j < hi && j < d.Length; j++) if (d[j] > peak) peak = d[j];
            double frac = Norm(peak), bh = frac * (h - 8);
            if (bh < 1) continue;
            // Above 82% of the range the bar turns hot; with the default range that is roughly
            // -22.6 dB.
            dc.DrawRectangle(frac > 0.82 ? hot : f, null, new Rect(6 + i * bw, h - 4 - bh, barw, bh));
        }
    }
}

/// <summary>Segmented LED level meter: 40 segments mapped to -60..0 dB, with an optional target
/// position marker.</summary>
public sealed class LedMeter : FrameworkElement
{
    public double Db = -90;
    public bool ShowTarget { get; set; }
    public Brush? LowBrush, MidBrush, HighBrush, OffBrush;
    public Pen? TargetPen;
    private const int Segs = 40;

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 10) return;
        double seg = w / Segs, segWidth = Math.Max(1, seg - 2);
        // Db at or below -60 lights nothing; -30 lights round(30/60×40) = 20 segments; values
        // above 0 light all of them.
        int lit = Db <= -60 ? 0 : (int)Math.Round((Db + 60) / 60 * Segs);
        for (int i = 0; i < Segs; i++)
        {
            // Each segment is coloured by the level at its centre: segments 36–39 are high, 27–35
            // are mid and 0–26 are low.
            double segDb = -60 + (i + 0.5) * (60.0 / Segs);
            Brush on = segDb > -6 ? (HighBrush ?? Pal.Red) : segDb > -20 ? (MidBrush ?? Pal.Amber) : (LowBrush ?? Pal.Green);
            dc.DrawRoundedRectangle(i >= lit ? (OffBrush ?? Pal.Off) : on, null, new Rect(i * seg, 3, segWidth, h - 6), 2, 2);
        }
        if (ShowTarget)
        {
            // The marker spans fixed fractions of the width and does not depend on Db.
            double a = 0.5 * w, b = 0.6166666666666667 * w;
            dc.DrawRoundedRectangle(null, TargetPen ?? Pal.Target, new Rect(a, 0.5, b - a, h - 1), 3, 3);
        }
    }
}
