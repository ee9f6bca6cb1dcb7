/*
 * When disabled, the check box draws its own disabled-state glyph and text in a fixed colour,
 * mirrored for right-to-left layout; when enabled, it paints normally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

internal sealed class InstallerConsentBox : CheckBox {
    protected override void OnPaint(PaintEventArgs e) {
        if (Enabled) { base.OnPaint(e); return; }
        e.Graphics.Clear(BackColor);
        // Each of the three check states maps to its disabled glyph variant.
        CheckBoxState state = CheckState == CheckState.Checked ? CheckBoxState.CheckedDisabled : CheckState == CheckState.Indeterminate ? CheckBoxState.MixedDisabled : CheckBoxState.UncheckedDisabled;
        Size glyph = CheckBoxRenderer.GetGlyphSize(e.Graphics, state);
        bool rtl = RightToLeft == RightToLeft.Yes;
        // Right to left puts the glyph at the right edge, and the text then starts at x 0.
        int x = rtl ? ClientSize.Width - glyph.Width : 0;
        int y = Math.Max(0, (ClientSize.Height - glyph.Height) / 2);
        CheckBoxRenderer.DrawCheckBox(e.Graphics, new Point(x, y), state);
        // Example: Font.Height 24 gives a gap of 8, while smaller fonts keep the minimum of 6.
        int gap = Math.Max(6, Font.Height / 3);
        // Clamping the width to zero stops a narrow control from producing a negative text
        // rectangle.
        Rectangle textBounds = new Rectangle(rtl ? 0 : glyph.Width + gap, 0, Math.Max(0, ClientSize.Width - glyph.Width - gap), ClientSize.Height);
        TextRenderer.DrawText(e.Graphics, Text, Font, textBounds, Color.FromArgb(159, 184, 207), TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak | (rtl ? TextFormatFlags.RightToLeft | TextFormatFlags.Right : 0));
    }
}
