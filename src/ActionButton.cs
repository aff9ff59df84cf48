/*
 * A flat, owner-drawn WinForms button that paints its own rounded face and tracks hover, mouse
 * press and Space-key press itself. Input handlers only update the hovering, mousePressed and
 * keyPressed flags and invalidate. OnPaint hands off to Render, which clears to the nearest opaque
 * parent colour, gets DPI-scaled rectangles from Measure and a fill/text/border set from the
 * chained Colors overloads, then draws the path, the text and the focus cue. Among the variant
 * flags, coral wins over secondary and secondary over tertiary, while high contrast or a disabled
 * state overrides every variant. Auto-sizing comes from GetPreferredSize measuring the text plus
 * padding.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DorteLor
{
    internal class ActionButton : Button
    {
        /// <summary>
        /// True while the pointer is over the client area. It can only become true while the
        /// control is enabled.
        /// </summary>
        private bool hovering;
        /// <summary>
        /// Set by a left-button press inside the control. Cleared on left-button release, capture
        /// loss, focus loss and disabling.
        /// </summary>
        private bool mousePressed;
        /// <summary>
        /// Set only by Space with no modifier keys held. Cleared by Space release, focus loss and
        /// disabling.
        /// </summary>
        private bool keyPressed;
        /// <summary>
        /// Variant flags that choose the enabled palette. Each setter re-syncs BackColor and
        /// ForeColor and then repaints.
        /// </summary>
        private bool secondaryAction;
        private bool tertiaryAction;
        private bool coralAction;

        internal bool SecondaryAction
        {
            get { return secondaryAction; }
            set
            {
                // Returning early on an unchanged value avoids a needless colour refresh and
                // repaint.
                if (secondaryAction == value) return;
                secondaryAction = value;
                RefreshColors();
                Invalidate();
            }
        }

        internal bool TertiaryAction
        {
            get { return tertiaryAction; }
            set
            {
                if (tertiaryAction == value) return;
                tertiaryAction = value;
                RefreshColors();
                Invalidate();
            }
        }

        internal bool CoralAction
        {
            get { return coralAction; }
            set
            {
                if (coralAction == value) return;
                coralAction = value;
                RefreshColors();
                Invalidate();
            }
        }

        internal bool Hovering { get { return hovering; } }
        /// <summary>
        /// A mouse press only counts while the pointer still hovers, so dragging off the button
        /// shows the resting face. A Space press counts wherever the pointer is. Both are ignored
        /// while disabled.
        /// </summary>
        internal bool Pressed { get { return Enabled && (keyPressed || (mousePressed && hovering)); } }

        internal ActionButton()
        {
            // The control draws everything in OnPaint through Render, redraws on every resize, and
            // is double-buffered.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // 112x38 is the floor both here and in GetPreferredSize, so short captions never
            // shrink the button below it.
            MinimumSize = new Size(112, 38);
            Size = MinimumSize;
            Padding = new Padding(14, 5, 14, 5);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            UseVisualStyleBackColor = false;
            Font = Theme.Ui;
            BackColor = Theme.Purple;
            ForeColor = Color.White;
            TextAlign = ContentAlignment.MiddleCenter;
            Cursor = Cursors.Hand;
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // The text is measured on one line with unbounded space, which gives its natural
            // width. Example with padding 14/5: text of 60x17 gives max(112, 60+28+6) = 112 by
            // max(38, 17+10+4) = 38, and text 120 wide gives a width of 154.
            Size measured = TextRenderer.MeasureText(Text ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.SingleLine);
            return new Size(Math.Max(MinimumSize.Width, measured.Width + Padding.Horizontal + 6), Math.Max(MinimumSize.Height, measured.Height + Padding.Vertical + 4));
        }

        internal struct Palette
        {
            internal Color Fill;
            internal Color Text;
            internal Color Border;
        }

        /// <summary>
        /// Base palette. High contrast uses system colours, the disabled state uses fixed muted
        /// colours, and an enabled button uses purple. Pressed is tested before hover, so a
        /// pressed, hovered button takes the darkest fill. The border equals the fill, so no
        /// separate outline shows.
        /// </summary>
        internal static Palette Colors(bool enabled, bool hover, bool pressed, bool highContrast)
        {
            Palette result = new Palette();
            if (highContrast)
            {
                result.Fill = enabled ? SystemColors.Highlight : SystemColors.Control;
                result.Text = enabled ? SystemColors.HighlightText : SystemColors.GrayText;
                result.Border = enabled ? SystemColors.HighlightText : SystemColors.GrayText;
            }
            else if (!enabled)
            {
                result.Fill = Color.FromArgb(237, 233, 244);
                result.Text = Color.FromArgb(104, 98, 119);
                result.Border = Color.FromArgb(218, 211, 231);
            }
            else
            {
                result.Fill = pressed ? Color.FromArgb(87, 24, 190)
                    : hover ? Color.FromArgb(104, 31, 224) : Theme.Purple;
                result.Text = Color.White;
                result.Border = result.Fill;
            }
            return result;
        }

        internal static Palette Colors(bool enabled, bool hover, bool pressed, bool highContrast, bool secondary)
        {
            Palette result = Colors(enabled, hover, pressed, highContrast);
            // High contrast and the disabled state keep the base palette whatever the variant, so
            // accessibility colours always win.
            if (!secondary || highContrast || !enabled)
                return result;

            result.Fill = pressed ? Color.FromArgb(226, 215, 248) : hover ? Color.FromArgb(240, 233, 252) : Color.FromArgb(248, 245, 254);
            result.Text = Color.FromArgb(91, 33, 182);
            // At rest the border equals the fill, so an outline only appears on hover or press.
            result.Border = pressed ? Color.FromArgb(189, 164, 228) : hover ? Color.FromArgb(218, 200, 244) : result.Fill;
            return result;
        }

        internal static Palette Colors(bool enabled, bool hover, bool pressed, bool highContrast, bool secondary, bool tertiary)
        {
            Palette result = Colors(enabled, hover, pressed, highContrast, secondary);
            // The tertiary look applies only when secondary is false, which gives secondary
            // priority.
            if (secondary || !tertiary || highContrast || !enabled)
                return result;

            result.Fill = pressed ? Color.FromArgb(229, 226, 240)
                : hover ? Color.FromArgb(239, 237, 246) : Color.FromArgb(248, 248, 252);
            result.Text = Color.FromArgb(77, 73, 94);
            result.Border = pressed ? Color.FromArgb(210, 201, 227) : hover ? Color.FromArgb(225, 222, 235) : result.Fill;
            return result;
        }

        internal static Palette Colors(bool enabled, bool hover, bool pressed, bool highContrast, bool secondary, bool tertiary, bool coral)
        {
            // Coral overwrites whatever the lower overloads produced, so it has the highest
            // priority among the variants.
            Palette result = Colors(enabled, hover, pressed, highContrast, secondary, tertiary);
            if (!coral || highContrast || !enabled) return result;
            result.Fill = pressed ? Color.FromArgb(243, 76, 97) : hover ? Color.FromArgb(255, 95, 113) : Theme.Coral;
            result.Text = Theme.CoralText;
            result.Border = result.Fill;
            return result;
        }

        /// <summary>
        /// Called from the variant setters and from OnEnabledChanged. Hover and press changes only
        /// invalidate, because Render works out its own palette on every paint.
        /// </summary>
        private void RefreshColors()
        {
            Palette colors = Colors(Enabled, hovering, Pressed, SystemInformation.HighContrast, secondaryAction, tertiaryAction, coralAction);
            ForeColor = colors.Text;
            BackColor = colors.Fill;
        }

        internal struct Geometry
        {
            internal Rectangle Bounds;
            internal Rectangle Text;
            internal Rectangle Focus;
            internal int Radius;
        }

        internal static Geometry Measure(Size size, float dpi, Padding padding)
        {
            // The scale relative to 96 DPI is clamped to 0.5–4, and a non-positive DPI counts as
            // 96.
            float scale = Math.Max(0.5f, Math.Min(4f, dpi > 0f ? dpi / 96f : 1f));
            int border = Math.Max(1, (int)Math.Round(scale));
            Geometry result = new Geometry();
            // The stroke width sets the inset on every side, and the extra -1 keeps the right and
            // bottom edges of the stroked path inside the client area. Example at 144 DPI on
            // 120x38: scale 1.5, border 2, Bounds (2,2,115,33), Radius min(12, 16) = 12.
            result.Bounds = new Rectangle(border, border, Math.Max(0, size.Width - border * 2 - 1), Math.Max(0, size.Height - border * 2 - 1));
            result.Radius = Math.Max(1, Math.Min((int)Math.Round(8f * scale), Math.Min(result.Bounds.Width, result.Bounds.Height) / 2));

            // The larger padding of each pair is applied to both sides, so the text stays centred.
            // It is capped at half the bounds, so the text rectangle can shrink to zero but never
            // invert. Continuing the example with padding 14/5: Text (16,7,87,23), and the focus
            // inset of 6 gives Focus (8,8,103,21).
            int horizontal = Math.Max(padding.Left, padding.Right);
            int vertical = Math.Max(padding.Top, padding.Bottom);
            horizontal = Math.Min(horizontal, Math.Max(0, result.Bounds.Width / 2));
            vertical = Math.Min(vertical, Math.Max(0, result.Bounds.Height / 2));
            result.Text = Rectangle.Inflate(result.Bounds, -horizontal, -vertical);

            int inset = Math.Min((int)Math.Round(4f * scale), Math.Max(0, Math.Min(result.Bounds.Width, result.Bounds.Height) / 2));
            result.Focus = Rectangle.Inflate(result.Bounds, -inset, -inset);
            return result;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A focus cue is drawn only when the button is focused and the system asks for focus
            // cues.
            Render(e.Graphics, SystemInformation.HighContrast, Focused && ShowFocusCues);
        }

        /// <summary>
        /// High contrast and the focus cue are parameters, so the same drawing can run with states
        /// supplied by the caller.
        /// </summary>
        internal void Render(Graphics graphics, bool highContrast, bool focusCue)
        {
            // The nearest fully opaque ancestor colour fills the corners outside the rounded path,
            // so they blend in. Theme.Surface is used if no ancestor is opaque, and
            // SystemColors.Control in high contrast.
            Color surface = Theme.Surface;
            if (highContrast)
                surface = SystemColors.Control;
            else
                for (Control parent = Parent; parent != null; parent = parent.Parent)
                    if (parent.BackColor.A == 255) { surface = parent.BackColor; break; }
            graphics.Clear(surface);

            Geometry geometry = Measure(ClientSize, graphics.DpiX, Padding);
            // When the insets leave almost no room, only the cleared background is painted.
            if (geometry.Bounds.Width < 2 || geometry.Bounds.Height < 2) return;

            Palette colors = Colors(Enabled, hovering, Pressed, highContrast, secondaryAction, tertiaryAction, coralAction);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.RoundRectangle(geometry.Bounds, geometry.Radius))
            using (SolidBrush fill = new SolidBrush(colors.Fill))
            using (Pen border = new Pen(colors.Border, Math.Max(1f, graphics.DpiX / 96f)))
            {
                graphics.FillPath(fill, path);
                graphics.DrawPath(border, path);
            }

            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping;
            // With UseMnemonic off, '&' is drawn literally. Otherwise the underline is hidden
            // until keyboard cues are shown.
            if (!UseMnemonic) flags |= TextFormatFlags.NoPrefix;
            else if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
            if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;

            if (geometry.Text.Width > 0 && geometry.Text.Height > 0)
                TextRenderer.DrawText(graphics, Text ?? string.Empty, Font, geometry.Text, colors.Text, flags);
            // The focus rectangle uses the text and fill colours, so it stays visible on any
            // variant.
            if (Enabled && focusCue && geometry.Focus.Width > 0 && geometry.Focus.Height > 0)
                ControlPaint.DrawFocusRectangle(graphics, geometry.Focus, colors.Text, colors.Fill);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Entering while disabled leaves hovering false.
            hovering = Enabled;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            hovering = false;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Hover is recomputed on every move, so leaving the area during a held press updates
            // Pressed. A repaint happens only on a change.
            bool nextHover = Enabled && ClientRectangle.Contains(e.Location);
            if (hovering != nextHover) { hovering = nextHover; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only a left press inside an enabled control starts a mouse press.
            if (!Enabled || e.Button != MouseButtons.Left || !ClientRectangle.Contains(e.Location))
                return;
            mousePressed = true; hovering = true; Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            // Capture-loss cancellation below may run before the native Click message;
            // Button's EnableClicking guard must observe the release first.
            if (e.Button == MouseButtons.Left) mousePressed = false;
            base.OnMouseUp(e);
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // If capture is taken away, for example by another window, the mouse press ends so the
            // face does not stay pressed.
            if (!Capture) { mousePressed = false; Invalidate(); }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space with modifiers does not show the pressed face. The flag is set before the base
            // handler runs.
            if (Enabled && e.KeyCode == Keys.Space && e.Modifiers == Keys.None) { keyPressed = true; Invalidate(); }
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Release clears the flag whatever the modifiers are, so a press cannot stick if a
            // modifier was added while Space was held.
            if (e.KeyCode == Keys.Space) keyPressed = false;
            base.OnKeyUp(e);
            Invalidate();
        }

        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        /// <summary>
        /// Losing focus cancels both kinds of press, since key-up and mouse-up may then arrive
        /// elsewhere.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { keyPressed = false; mousePressed = false; base.OnLostFocus(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e)
        {
            // Disabling resets every interaction flag, so re-enabling starts from the resting
            // state.
            if (!Enabled) { hovering = false; mousePressed = false; keyPressed = false; }
            RefreshColors();
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            base.OnEnabledChanged(e);
            Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // An auto-sized button asks its parent to lay out again, so GetPreferredSize
            // re-measures the new text.
            if (Parent != null && AutoSize) Parent.PerformLayout(this, "Text");
            Invalidate();
        }
    }
}
