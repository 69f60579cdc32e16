/*
 * Draws a damped VU needle over a fixed ivory scale. Setting Db moves the target reading and steps
 * the displayed value toward it by time-based exponential smoothing, then requests a redraw.
 * OnRender turns scale readings into angles around a pivot below the face. The needle only moves
 * when Db is set.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace AllStarDesktop;

/// <summary>A small vintage VU meter: an ivory scale-plate, -20 at
/// the left to +3 at the right with red over-range marks, and a single needle.
/// Damped at the classic VU ~300 ms, drawn with plain vectors.</summary>
internal sealed class VuMeter : FrameworkElement
{
    /// <summary>
    /// Freezes each shared brush or pen so it cannot change, and returns it so it can be used
    /// inline.
    /// </summary>
    private static T F<T>(T f) where T : Freezable { f.Freeze(); return f; }
    private static readonly Brush Face =
        F(new LinearGradientBrush(Color.FromRgb(0xF3, 0xE3, 0xB4), Color.FromRgb(0xE2, 0xCC, 0x8E), 90));
    private static readonly Brush InkB = F(new SolidColorBrush(Color.FromRgb(0x3B, 0x2A, 0x10)));
    private static readonly Brush RedB = F(new SolidColorBrush(Color.FromRgb(0xC0, 0x32, 0x2A)));
    private static readonly Pen Ink = F(new Pen(InkB, 2)), Red = F(new Pen(RedB, 2));
    private static readonly Pen Needle = F(new Pen(new SolidColorBrush(Color.FromRgb(0x1B, 0x12, 0x05)), 2.5));
    private static readonly Pen Rim = F(new Pen(new SolidColorBrush(Color.FromRgb(0x0A, 0x0A, 0x0B)), 3));
    private static readonly Typeface Face12 = new("Bahnschrift Condensed, Segoe UI");
    private static readonly Typeface FaceBold = new(new FontFamily("Bahnschrift Condensed, Segoe UI"), FontStyles.Normal,
        FontWeights.Bold, FontStretches.Normal);

    private double shown = -20, target = -20;
    private DateTime last = DateTime.UtcNow;

    public double Db
    {
        set
        {
            // Adding 23 makes an input of -23 read 0 VU, so -30 reads -7 and anything from -20
            // upward pins at +3.
            target = Math.Clamp(value + 23, -20, 3);
            var n = DateTime.UtcNow;
            // The gap is capped at 0.2 s, so after a long pause one update moves the needle at
            // most 1 - e^-2, about 86% of the way.
            double dt = Math.Clamp((n - last).TotalSeconds, 0.0, 0.2);
            last = n;
            shown += (target - shown) * (1 - Math.Exp(-dt / 0.10)); // ~300 ms rise
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Maps -20..+3 linearly onto -48..+48 degrees; 0 VU gives -48 + 20/23 × 96 ≈ 35.5 degrees.
    /// </summary>
    private static double Deg(double vu) => -48 + (vu + 20) / 23.0 * 96;

    protected override void OnRender(DrawingContext dc)
    {
        double W = ActualWidth, H = ActualHeight;
        // Below 20 px, fixed offsets such as R - 34 would exceed the radius R = 0.92 × H.
        if (W < 20 || H < 20) return;
        dc.DrawRoundedRectangle(Face, Rim, new Rect(1.5, 1.5, W - 3, H - 3), 6, 6);

        // the needle pivots just below the bottom edge
        var pivot = new Point(W / 2, H * 1.1);
        Point P(double deg, double r)
        {
            // Subtracting 90 makes 0 degrees point straight up; positive angles swing right.
            double rad = (deg - 90) * Math.PI / 180;
            return new Point(pivot.X + r * Math.Cos(rad), pivot.Y + r * Math.Sin(rad));
        }
        double R = H * 0.92;

        // scale tick marks across the face
        foreach (double vu in new[] { -20, -10, -7, -5, -3, -2, -1, 0, 1, 2, 3 })
            dc.DrawLine(vu > 0 ? Red : Ink, P(Deg(vu), R - 22), P(Deg(vu), R - 8));
        // the major-mark labels
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var (vu, text) in new[] { (-20.0, "20"), (-7.0, "7"), (-3.0, "3"), (0.0, "0"), (3.0, "+3") })
        {
            var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                Face12, 12, vu > 0 ? RedB : InkB, ppd);
            var p = P(Deg(vu), R - 34);
            dc.DrawText(ft, new Point(p.X - ft.Width / 2, p.Y - ft.Height / 2));
        }
        var vuText = new FormattedText("VU", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            FaceBold, 20, InkB, ppd);
        dc.DrawText(vuText, new Point(W / 2 - vuText.Width / 2, H * 0.62));

        // The pivot lies outside the element, so clipping to the rim's inside keeps the needle off
        // the rim.
        dc.PushClip(new RectangleGeometry(new Rect(3, 3, W - 6, H - 6), 5, 5));
        dc.DrawLine(Needle, pivot, P(Deg(shown), R - 4));
        dc.Pop();
    }
}
