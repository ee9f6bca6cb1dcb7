/*
 * Paints a custom rounded button while Working or Updated is set, and otherwise uses the standard
 * button painting. When Working is set, a 270-degree arc starting at Angle is drawn beside the
 * text, so changing Angle between repaints rotates it. The arc and text are centred together as
 * one group, and their order is swapped for right-to-left layout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal sealed class InstallerActionButton : Button {
    /// <summary>
    /// Either flag turns on the custom painting; only Working adds the arc indicator and reserves
    /// space for it.
    /// </summary>
    internal bool Working, Updated;
    /// <summary>
    /// Start angle of the arc in degrees; it is read only when Working is set.
    /// </summary>
    internal int Angle;
    protected override void OnPaint(PaintEventArgs e) {
        if (!Working && !Updated) { base.OnPaint(e); return; }
        var ink = Color.FromArgb(27, 45, 59);
        var edge = Color.FromArgb(82, 115, 135);
        var textColor = Color.FromArgb(183, 202, 225);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Clearing to the parent's background makes the corners outside the rounded path blend in;
        // with no parent, the fill colour is used.
        e.Graphics.Clear(Parent == null ? ink : Parent.BackColor);
        // Subtracting 1 keeps the one-pixel outline inside the client area, and Math.Max keeps
        // both sizes at least 1.
        var bounds = new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        // Example: Font.Height 18 gives radius 6 and diameter 12, while Font.Height 30 gives
        // radius 10 and diameter 20.
        int radius = Math.Max(6, Font.Height / 3), diameter = radius * 2;
        using (var path = new GraphicsPath()) {
            // Four quarter arcs run clockwise from the top-left corner, and CloseFigure joins them
            // with straight edges.
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            using (var fill = new SolidBrush(ink)) e.Graphics.FillPath(fill, path);
            using (var pen = new Pen(edge, 1)) e.Graphics.DrawPath(pen, path);
        }
        int indicator = Math.Max(12, Font.Height - 5), gap = 8;
        Size textSize = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        // Example: text 80 wide, indicator 13 and gap 8 give total 101, so the group starts at
        // (Width - 101) / 2.
        int total = textSize.Width + (Working ? indicator + gap : 0);
        int left = (Width - total) / 2;
        bool rtl = RightToLeft == RightToLeft.Yes;
        // Left to right, the arc comes first and the text follows; right to left, the text starts
        // at left and the arc sits after it.
        int textLeft = (Working && !rtl) ? left + indicator + gap : left;
        // Pen width grows with the indicator but stays at least 1.5, and the 270-degree sweep
        // leaves a quarter of the circle open.
        if (Working) using (var pen = new Pen(textColor, Math.Max(1.5f, indicator / 7f)))
            e.Graphics.DrawArc(pen, new Rectangle(rtl ? left + textSize.Width + gap : left, (Height - indicator) / 2, indicator, indicator), Angle, 270);
        TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(textLeft, 0, textSize.Width, Height), textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | (rtl ? TextFormatFlags.RightToLeft : 0));
    }
}
