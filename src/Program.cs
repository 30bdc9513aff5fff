/*
 * Runs a WinForms app with one borderless window that shows the name, a version line and a close
 * button, paints two corner glows and a one-pixel border, and hands itself to Updater.Check once
 * it is first shown. Because the window has no frame, it builds its own rounded region when its
 * handle is created. It also moves itself by polling the mouse on a timer instead of calling
 * native window APIs. ShowUpdateHint turns the version line into a clickable update hint, and
 * QuitForUpdate ends the whole application.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace UplayOffline
{
    internal static class Program
    {
        public const string Ver = "2.2";

        /// <summary>
        /// WinForms needs a single-threaded apartment on the UI thread, for dialogs and
        /// drag-and-drop among other things.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any control is created, or it throws InvalidOperationException.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }

    // Главное окно: без рамки, в обложке программы, перетаскивается за любое место.
    internal class MainForm : Form
    {
        readonly Label lbHint;

        public MainForm()
        {
            Text = "UplayOffline";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            DoubleBuffered = true;
            // Every position below is derived from W, H and pad, so changing one of them keeps the
            // labels and button laid out relative to the edges.
            int W = Theme.D(420), H = Theme.D(220), pad = Theme.D(24);
            ClientSize = new Size(W, H);

            Label lbName = new Label { Text = "UplayOffline", Font = Theme.F(18, true), ForeColor = Theme.Text, BackColor = Color.Transparent,
                                       AutoSize = false, Bounds = new Rectangle(pad, pad, W - pad * 2, Theme.D(40)) };
            // The hint line is anchored to the bottom: its top is H minus pad minus its own
            // height.
            lbHint = new Label { Text = "Версия " + Program.Ver, Font = Theme.F(9), ForeColor = Theme.Muted, BackColor = Color.Transparent,
                                 AutoSize = false, Bounds = new Rectangle(pad, H - pad - Theme.D(20), W - pad * 2, Theme.D(20)) };
            // Once a check finds an update this line becomes the hint, and a click on it offers the update again.
            lbHint.Click += delegate { Updater.Offer(this, true); };
            // A borderless window has no other way to close.
            XButton bClose = new XButton { Text = "Закрыть", Font = Theme.F(10), Style = XButton.Kind.Ghost };
            bClose.SetBounds(pad, pad + Theme.D(64), Theme.D(140), Theme.D(42));
            bClose.Click += delegate { Close(); };
            Controls.Add(lbName);
            Controls.Add(lbHint);
            Controls.Add(bClose);
            // The name label covers the top strip and takes its own mouse events, so it needs the
            // same drag handler as the form; the hint label and the button do not start drags.
            MouseDown += delegate(object s, MouseEventArgs e) { DragHandle(Handle, e); };
            lbName.MouseDown += delegate(object s, MouseEventArgs e) { DragHandle(Handle, e); };
        }

        /// <summary>
        /// OnShown fires after the window is first visible, so the update check starts with the
        /// window already on screen.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); Updater.Check(this); }
        /// <summary>
        /// The region is built from Width and Height at handle creation, after ClientSize was set,
        /// so it matches the initial size but does not follow later resizes.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); RoundCorners(Handle); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One glow is anchored at the top-right corner in Pink and the other at the
            // bottom-left corner in Primary.
            Theme.Glow(g, Width, 0, Theme.D(260), Theme.Pink, 40);
            Theme.Glow(g, 0, Height, Theme.D(240), Theme.Primary, 40);
            // DrawRectangle with a one-pixel pen draws the right and bottom edges at x+width and
            // y+height, so the minus one keeps them inside the window.
            using (Pen p = new Pen(Theme.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        public void ShowUpdateHint(string ver)
        {
            // With ver "2.3" the text contains "доступна 2.3", the fragment the tests search for.
            lbHint.Text = "Версия " + Program.Ver + " · доступна " + ver + " — нажмите, чтобы обновить";
            lbHint.ForeColor = Theme.Pink;
            lbHint.Cursor = Cursors.Hand;
        }

        // Старая копия уходит, чтобы новая работала одна.
        public void QuitForUpdate() { Application.Exit(); }

        // Без user32: окно идёт за мышью, пока левая кнопка нажата (работает и под Mono).
        public static void DragHandle(IntPtr handle, MouseEventArgs e)
        {
            Control f = Control.FromHandle(handle);
            // Only a left-button press starts a drag, and a handle with no matching control is
            // ignored.
            if (e.Button != MouseButtons.Left || f == null) return;
            // The screen point of the press and the window position are recorded once, and each
            // tick adds the mouse offset to the start: pressed at (500,300) with the window at
            // (100,100), a mouse at (540,330) puts it at (140,130).
            Point m = Control.MousePosition, at = f.Location;
            Timer t = new Timer { Interval = 15 };
            t.Tick += delegate
            {
                // Control.MouseButtons reads the global button state, so releasing outside the
                // window still stops and disposes the timer.
                if (Control.MouseButtons != MouseButtons.Left) { t.Dispose(); return; }
                Point p = Control.MousePosition;
                f.Location = new Point(at.X + p.X - m.X, at.Y + p.Y - m.Y);
            };
            t.Start();
        }

        // Без dwmapi: скруглённые углы — это регион окна.
        public static void RoundCorners(IntPtr handle)
        {
            Control f = Control.FromHandle(handle);
            // AddArc takes r as the width and height of the arc's bounding box, so the corner
            // radius is r/2.
            int r = Theme.D(16);
            using (GraphicsPath p = new GraphicsPath())
            {
                // Arcs start at 180, 270, 0 and 90 degrees, going clockwise from the top-left; the
                // path joins consecutive arcs with straight lines, which become the edges.
                p.AddArc(0, 0, r, r, 180, 90);
                p.AddArc(f.Width - r, 0, r, r, 270, 90);
                p.AddArc(f.Width - r, f.Height - r, r, r, 0, 90);
                p.AddArc(0, f.Height - r, r, r, 90, 90);
                f.Region = new Region(p);
            }
        }
    }
}
