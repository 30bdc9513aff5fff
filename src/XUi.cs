/*
 * Provides a borderless themed dialog for yes/no questions and one-button notices, plus a
 * background self-updater that uses it. The dialog fades in when shown and fades out before
 * closing, and every close goes through Finish, so the result is Yes only after the confirm button
 * or Enter. Updater.Check asks the server on a background thread and parses a key=value reply into
 * static fields shared with Offer. It then switches to the UI thread to show a hint and prompt the
 * user. Offer downloads to a ".new" file, checks its size and SHA-256, swaps it with the running
 * executable through a ".old" backup and restarts; Cleanup deletes that backup on the next start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace UplayOffline
{
    // Своё окно подтверждения: та же обложка, что и у программы. Ни одного системного
    // MessageBox. Возвращает true только при входе (Yes); любой другой способ закрытия = «нет».
    internal class XDialog : Form
    {
        /// <summary>
        /// Chooses the red glow in OnPaint and the Danger style for the confirm button.
        /// </summary>
        readonly bool danger;
        /// <summary>
        /// closing makes Finish run once; allow stays false until the fade-out ends, so
        /// OnFormClosing cancels any earlier close and sends it through Finish.
        /// </summary>
        bool closing, allow;
        /// <summary>
        /// Top position recorded in OnShown; the slide-in animates toward it.
        /// </summary>
        int baseTop;

        // Вопрос «да/нет»
        public static bool Ask(IWin32Window owner, string title, string text, string yes, string no, bool danger = false)
        {
            Dbg.Write("Окно: «" + title + "»");
            using (XDialog f = new XDialog(title, text, yes, no, danger))
            {
                // Only DialogResult.Yes counts, so Escape, the No button and any other close all
                // return false.
                bool ok = f.ShowDialog(owner) == DialogResult.Yes;
                Dbg.Write("  ответ: " + (ok ? yes : (no ?? "закрыто")));
                return ok;
            }
        }

        // Сообщение с одной кнопкой
        public static void Info(IWin32Window owner, string title, string text, bool error = false)
        {
            Dbg.Write("Окно: «" + title + "»");
            // Passing null as the second label selects the single-button layout; error also turns
            // on the red danger styling.
            using (XDialog f = new XDialog(title, text, "Понятно", null, error)) f.ShowDialog(owner);
        }

        XDialog(string title, string text, string yes, string no, bool danger)
        {
            this.danger = danger;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Theme.Bg; ForeColor = Theme.Text;
            KeyPreview = true;
            DoubleBuffered = true;
            Opacity = 0;

            int W = Theme.D(430);
            int pad = Theme.D(24);
            Font fTitle = Theme.F(13, true), fBody = Theme.F(10);

            // Высоту считает система, по фактическому переносу — так текст всегда влезает и
            // кнопки не наезжают на него.
            int bodyH = TextRenderer.MeasureText(text, fBody, new Size(W - pad * 2, 2000), TextFormatFlags.WordBreak).Height;
            // Height is the sum of top padding, the D(40) title row, the measured body, a D(26)
            // gap, the D(42) button row and bottom padding, so the buttons always sit below the
            // wrapped text.
            int H = pad + Theme.D(40) + bodyH + Theme.D(26) + Theme.D(42) + pad;
            ClientSize = new Size(W, H);

            Label lbTitle = new Label { Text = title, Font = fTitle, ForeColor = Theme.Text, BackColor = Color.Transparent,
                                        AutoSize = false, Bounds = new Rectangle(pad, pad, W - pad * 2, Theme.D(30)) };
            // The body label gets D(4) more than the measured height as a margin for the last
            // wrapped line.
            Label lbBody = new Label { Text = text, Font = fBody, ForeColor = Theme.Muted, BackColor = Color.Transparent,
                                       AutoSize = false, Bounds = new Rectangle(pad, pad + Theme.D(40), W - pad * 2, bodyH + Theme.D(4)) };
            Controls.Add(lbTitle);
            Controls.Add(lbBody);
            // The same drag handler is attached to the form and both labels, so the borderless
            // window can be moved from any area except the buttons.
            MouseDown += Drag;
            lbTitle.MouseDown += Drag;
            lbBody.MouseDown += Drag;

            // Top of the button row, counted up from the bottom edge so it follows the measured
            // body height.
            int by = H - pad - Theme.D(42);
            if (no != null)
            {
                // Two buttons share the inner width minus a D(10) gap; with unscaled numbers, (430
                // - 48 - 10) / 2 = 186 each.
                int half = (W - pad * 2 - Theme.D(10)) / 2;
                XButton bNo = new XButton { Text = no, Font = Theme.F(10), Style = XButton.Kind.Ghost };
                bNo.SetBounds(pad, by, half, Theme.D(42));
                bNo.Click += delegate { Finish(DialogResult.No); };
                Controls.Add(bNo);

                XButton bYes = new XButton { Text = yes, Font = Theme.F(10, true), Style = danger ? XButton.Kind.Danger : XButton.Kind.Primary };
                bYes.SetBounds(pad + half + Theme.D(10), by, half, Theme.D(42));
                bYes.Click += delegate { Finish(DialogResult.Yes); };
                Controls.Add(bYes);
            }
            else
            {
                XButton bYes = new XButton { Text = yes, Font = Theme.F(10, true), Style = danger ? XButton.Kind.Danger : XButton.Kind.Primary };
                bYes.SetBounds(pad, by, W - pad * 2, Theme.D(42));
                bYes.Click += delegate { Finish(DialogResult.Yes); };
                Controls.Add(bYes);
            }

            // KeyPreview lets the form see keys before the focused button does; Enter always means
            // Yes and Escape always means No, even in the one-button dialog.
            KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Escape) Finish(DialogResult.No);
                if (e.KeyCode == Keys.Return) Finish(DialogResult.Yes);
            };
        }

        void Drag(object s, MouseEventArgs e) { MainForm.DragHandle(Handle, e); }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The position is read after the base call, once centering has placed the window; the
            // form then starts D(14) lower.
            baseTop = Top;
            Top = baseTop + Theme.D(14);
            // At k = 1 the window is fully opaque and back at baseTop.
            Anim.Run(220, delegate(float k) { Opacity = k; Top = baseTop + (int)((1 - k) * Theme.D(14)); }, null);
        }

        void Finish(DialogResult r)
        {
            // Clicks or keys during the fade-out are ignored, so the result chosen first wins.
            if (closing) return;
            closing = true;
            int t = Top;
            // The completion callback sets allow before DialogResult, because setting DialogResult
            // closes the modal form and OnFormClosing must let that close through.
            Anim.Run(150, delegate(float k) { Opacity = 1 - k; Top = t + (int)(k * Theme.D(8)); },
                     delegate { allow = true; DialogResult = r; });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // An early close from Alt+F4 or the system is cancelled and turned into a No with the
            // fade-out; the real close comes later from Finish's callback.
            if (!allow) { e.Cancel = true; Finish(DialogResult.No); return; }
            base.OnFormClosing(e);
        }

        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; } }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); MainForm.RoundCorners(Handle); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.Glow(g, Width, 0, Theme.D(220), danger ? Theme.Red : Theme.Pink, 40);
            Theme.Glow(g, 0, Height, Theme.D(200), Theme.Primary, 40);
            // The border is drawn one pixel inside the size so the right and bottom edges stay
            // visible.
            using (Pen p = new Pen(Theme.Line)) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }
    }

    // Обновление: проверка через свой сервер при каждом запуске, предложение — не чаще раза в день.
    // Файл проверяется по контрольной сумме, старая версия сохраняется до успешной замены.
    internal static class Updater
    {
        const string Api = "https://updates.example/uplay-offline-update";
        internal static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "UplayOffline");
        /// <summary>
        /// Set only after a newer version with a valid URL and hash has been parsed; Offer does
        /// nothing until then.
        /// </summary>
        public static bool Ready;
        static string newVer = "", url = "", sha = "", notes = ""; static long size;
        public static void Cleanup()
        {
            // Removes the backup left by a previous successful update; any failure is ignored so
            // startup continues.
            try { string p = Application.ExecutablePath + ".old"; if (File.Exists(p)) File.Delete(p); } catch { }
        }
        static string InstallId()
        {
            string p = Path.Combine(Dir, "id.txt");
            try
            {
                // A stored id is reused if it has at least 16 characters; otherwise a new 32-hex
                // GUID is saved. Any I/O error yields an empty id, and the request still goes out.
                if (File.Exists(p)) { string t = File.ReadAllText(p).Trim(); if (t.Length >= 16) return t; }
                string g = Guid.NewGuid().ToString("N"); Directory.CreateDirectory(Dir); File.WriteAllText(p, g); return g;
            }
            catch { return ""; }
        }
        static WebClient Client()
        {
            // Sets the process-wide protocol to TLS 1.2 before each client is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            WebClient wc = new WebClient { Encoding = Encoding.UTF8 };
            wc.Headers[HttpRequestHeader.UserAgent] = "UplayOffline/" + Program.Ver + " (ads)";
            return wc;
        }

        public static void Check(MainForm f)
        {
            Cleanup();
            Thread th = new Thread(delegate()
            {
                try
                {
                    Thread.Sleep(2500);
                    string r;
                    using (WebClient wc = Client())
                        r = wc.DownloadString(Api + "?e=ads&v=" + Uri.EscapeDataString(Program.Ver) + "&id=" + InstallId());
                    Dictionary<string, string> kv = new Dictionary<string, string>();
                    // Each line is split at its first '=' and both sides are trimmed. Lines with
                    // no '=' or a leading '=' are skipped, and a repeated key keeps its last
                    // value; "version = 1.2.0" gives key "version", value "1.2.0".
                    foreach (string line in r.Split('\n')) { int i = line.IndexOf('='); if (i > 0) kv[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim(); }
                    string sv;
                    Version cur, remote;
                    // Version compares by number, so 1.10 counts as newer than 1.9; a missing or
                    // unparseable value on either side ends the check quietly.
                    if (!kv.TryGetValue("version", out sv) || !Version.TryParse(sv, out remote) || !Version.TryParse(Program.Ver, out cur) || remote <= cur) { Dbg.Write("Обновлений нет (у вас " + Program.Ver + ")"); return; }
                    // Without an allowed URL prefix and a 64-character hash, the method returns
                    // and Ready stays false.
                    if (!kv.TryGetValue("url", out url) || !url.StartsWith("https://updates.example/") || !kv.TryGetValue("sha256", out sha) || sha.Length != 64) return;
                    // A missing or invalid size leaves 0, which turns off the size check in Offer.
                    long.TryParse(kv.ContainsKey("size") ? kv["size"] : "0", out size);
                    notes = (kv.ContainsKey("notes") ? kv["notes"] : "").Replace(" | ", "\n"); newVer = sv;
                    Ready = true; Dbg.Write("Доступно обновление " + sv);
                    f.BeginInvoke((Action)delegate()
                    {
                        f.ShowUpdateHint(newVer);
                        string key = Path.Combine(Dir, "update-asked.txt");
                        // The version plus today's date means the automatic prompt appears at most
                        // once per version per day; the hint above is shown on every start.
                        string stamp = newVer + " " + DateTime.Now.ToString("yyyy-MM-dd");
                        string seen = ""; try { seen = File.ReadAllText(key).Trim(); } catch { }
                        if (seen == stamp) return; // сегодня уже спрашивали — без напоминаний каждый запуск
                        try { File.WriteAllText(key, stamp); } catch { }
                        Offer(f, false);
                    });
                }
                catch (Exception ex) { Dbg.Write("Проверка обновлений не удалась: " + ex.Message); }
            }) { IsBackground = true };
            th.Start();
        }

        static bool busy;
        public static void Offer(MainForm f, bool manual)
        {
            // busy blocks a second download while one is running.
            if (!Ready || busy) return;
            string t = (notes != "" ? "Что нового:\n" + notes + "\n\n" : "") + "Скачаем и установим новую версию — программа перезапустится сама. Настройки сохранятся.";
            if (!XDialog.Ask(f, "Доступно обновление " + newVer, t, "Установить", "Позже")) return;
            busy = true;
            f.ShowUpdateHint(newVer);
            Dbg.Write("Скачиваем обновление " + newVer + "…");
            // The download sits beside the executable, so both moves stay in one directory.
            string exe = Application.ExecutablePath, tmp = exe + ".new";
            Thread th = new Thread(delegate()
            {
                string err = null;
                try
                {
                    if (File.Exists(tmp)) File.Delete(tmp);
                    using (WebClient wc = Client()) wc.DownloadFile(url, tmp);
                    FileInfo fi = new FileInfo(tmp);
                    // The length is compared only when the server gave a positive size.
                    if (size > 0 && fi.Length != size) throw new Exception("размер файла не совпал");
                    string got;
                    using (FileStream s = File.OpenRead(tmp))
                    using (SHA256 h = SHA256.Create()) got = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
                    if (got != sha.ToLowerInvariant()) throw new Exception("контрольная сумма не совпала — файл повреждён");

                    // Windows не даёт заменить запущенный exe, но переименовать — даёт.
                    string backup = exe + ".old";
                    // An older backup is deleted first, because File.Move fails when the target
                    // already exists.
                    if (File.Exists(backup)) File.Delete(backup);
                    // The old file moves aside first and the new one takes its name. If that second
                    // move fails, the backup is moved back and the exception is rethrown, so the
                    // catch deletes the download and reports the error.
                    File.Move(exe, backup);
                    try { File.Move(tmp, exe); }
                    catch { File.Move(backup, exe); throw; }
                    Dbg.Write("Обновление " + newVer + " установлено, перезапуск");
                    // The new copy is started here; the current process quits only after
                    // QuitForUpdate runs on the UI thread.
                    Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) });
                }
                catch (Exception ex)
                {
                    err = ex.Message;
                    // On any failure the partial or rejected download is removed.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                }
                f.BeginInvoke((Action)delegate()
                {
                    // busy is cleared on the UI thread either way. Ready stays true, so the user
                    // can retry from the hint after a failure.
                    busy = false;
                    if (err == null) { f.QuitForUpdate(); return; }
                    Dbg.Write("Обновление не установилось: " + err);
                    XDialog.Info(f, "Обновление не установилось", "Причина: " + err + ".\nПопробуйте позже — нажмите на строку внизу окна.", true);
                });
            }) { IsBackground = true };
            th.Start();
        }
    }
}
