/*
 * Runs XDialog.Ask inside the test process and answers it by button, by Return or Escape, or by
 * closing it, then checks the returned bool and the last line written to the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UplayOffline.Tests
{
    public class DialogTests
    {
        // Shows the dialog on this thread and, once it has faded in, acts on it.
        static T Run<T>(Func<T> show, Action<XDialog> act)
        {
            // The WinForms timer ticks only while a message loop runs, so it is started before
            // show() enters the dialog's modal loop and polls every 50 ms until the dialog is
            // fully faded in.
            Timer t = new Timer { Interval = 50 };
            t.Tick += delegate
            {
                XDialog d = Application.OpenForms.OfType<XDialog>().FirstOrDefault();
                if (d == null || d.Opacity < 1) return;
                t.Dispose();
                act(d);
            };
            t.Start();
            T r = show();
            // Lets Mono destroy the closed dialog's X window before the next test searches by name.
            Application.DoEvents();
            return r;
        }

        static void Press(XDialog d, string text) { d.Controls.OfType<XButton>().First(b => b.Text == text).PerformClick(); }
        /// <summary>
        /// OnKeyDown is protected, so reflection calls it directly, as if the key had been pressed
        /// on the dialog.
        /// </summary>
        static void Key(XDialog d, Keys k) { typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[] { new KeyEventArgs(k) }); }
        static bool Ask(Action<XDialog> act) { return Run(() => XDialog.Ask(null, "Вопрос", "Текст", "Да", "Нет"), act); }

        [Fact]
        public void Ask_IsTrueOnlyForYes_AndLogsTheAnswer()
        {
            Assert.True(Ask(d => Press(d, "Да")));
            Assert.EndsWith("ответ: Да", File.ReadAllLines(Path.Combine(Updater.Dir, "log.txt")).Last());
            Assert.True(Ask(d => Key(d, Keys.Return)));
            Assert.False(Ask(d => Press(d, "Нет")));
            Assert.EndsWith("ответ: Нет", File.ReadAllLines(Path.Combine(Updater.Dir, "log.txt")).Last());
            Assert.False(Ask(d => Key(d, Keys.Escape)));
            // Closing without a choice counts as false, the same as Escape.
            Assert.False(Ask(d => d.Close()));
        }
    }
}
