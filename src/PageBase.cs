using System;
using System.Drawing;
using System.Windows.Forms;

namespace SpeedDoctor
{
    /// <summary>The base of every page: fills the main window's content area.</summary>
    internal class PageBase : UserControl
    {
        /// <summary>The main window, set when the page is built; pages open other pages through it.</summary>
        public MainForm Main;

        public PageBase()
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Bg;
        }

        /// <summary>Called each time the page is shown.</summary>
        public virtual void Activated() { }

        /// <summary>Called once a second while the page is shown; n counts the seconds.</summary>
        public virtual void Tick(int n) { }
    }

    /// <summary>A sidebar button: an icon glyph and a label, highlighted while hovered or active.</summary>
    internal class NavButton : Control
    {
        private readonly string glyph;
        private bool hover;
        public bool Active;

        public NavButton(string glyph, string text)
        {
            this.glyph = glyph;
            Text = text;
            Height = Ui.S(46);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(hover || Active ? Theme.SideHover : Theme.Side);
            if (Active) using (var b = new SolidBrush(Theme.Accent)) g.FillRectangle(b, 0, 0, Ui.S(4), Height);
            TextRenderer.DrawText(g, glyph, Theme.Icon, new Rectangle(Ui.S(18), 0, Ui.S(28), Height), Color.White, TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(g, Text, Theme.Nav, new Rectangle(Ui.S(52), 0, Width - Ui.S(52), Height), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
