/*
 * End-to-end tests that run the real exe under mono on an X display and drive it with xdotool
 * through App. They cover startup with no server, an offer with notes, postponing, installing, and
 * installs that fail on size or on checksum. Each test owns one App, and its using block kills the
 * processes and deletes the folder even when an assertion fails. Results are read from visible
 * windows, the app's log under HOME and the request lines the server prints.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace UplayOffline.Tests
{
    public class AppTests
    {
        /// <summary>
        /// The fragment ShowUpdateHint puts into the version line when version 2.3 is on offer.
        /// </summary>
        const string Hint = "доступна 2.3";

        [Fact]
        public void Start_ShowsMainWindow_ChecksForUpdates_DragsAndCloses()
        {
            using (App app = new App())
            {
                Process p = app.Start();
                // No Serve was called, so there is no proxy and the check is expected to fail; the
                // test waits for that before looking at the window.
                App.Until(() => app.Log.Contains("Проверка обновлений не удалась"), "проверка");
                Assert.True(App.Shows("Версия 2.2"));
                // The anchored pattern matches only the main window, whose text is exactly the
                // name, and its geometry is saved for comparison after the drag.
                string w = App.Window("^UplayOffline$"), at = App.Xdo("getwindowgeometry " + w);
                // The press lands on the form itself so its MouseDown starts DragHandle, and the
                // pauses give the 15 ms timer time to follow the mouse before release.
                App.Xdo("mousemove --window " + w + " 300 150 mousedown 1 sleep 0.3 mousemove_relative 40 30 sleep 0.3 mouseup 1 sleep 0.3");
                Assert.NotEqual(at, App.Xdo("getwindowgeometry " + w));
                App.Click("Закрыть");
                // Closing the only form ends Application.Run, so the process itself must exit.
                Assert.True(p.WaitForExit(10000));
            }
        }

        [Fact]
        public void Check_OffersANewerVersion_WithNotes_AndSendsOneId()
        {
            using (App app = new App())
            {
                app.Serve("2.3", "Первое", "Второе");
                app.Start();
                App.Until(() => App.Shows("Доступно обновление 2.3") && App.Shows("Первое\nВторое") && App.Shows(Hint), "предложение");
                app.Stop();
                // The second server reports the same version 2.2 that the app already has.
                app.Serve("2.2");
                app.Start();
                App.Until(() => app.Log.Contains("Обновлений нет (у вас 2.2)"), "нет обновлений");
                // The trailing space ends the query in the request line, so the id must match
                // exactly and not merely as a prefix.
                string id = "&id=" + File.ReadAllText(Path.Combine(app.Home, ".config", "UplayOffline", "id.txt")) + " ";
                // Output holds lines from both servers, so two requests with the same id show the
                // id was kept across starts.
                Assert.Equal(2, app.Output.Count(r => r.Contains("GET /uplay-offline-update?e=ads&v=2.2" + id)));
            }
        }

        [Fact]
        public void Later_KeepsTheExe_AsksOnceADay_HintOffersAgain()
        {
            using (App app = new App())
            {
                byte[] exe = File.ReadAllBytes(app.Exe);
                app.Serve("2.3");
                app.Start();
                App.Click("Позже");
                App.Until(() => app.Log.Contains("ответ: Позже"), "ответ");
                Assert.Equal(exe, File.ReadAllBytes(app.Exe));
                app.Stop();
                app.Serve("2.3");
                app.Start();
                App.Until(() => App.Shows(Hint), "подсказка");
                // Exactly one "Окно:" line over both starts is what the test takes as a single
                // prompt; the pause leaves time for a second one to appear.
                Thread.Sleep(1000);
                Assert.Single(app.Log.Split('\n'), l => l.Contains("Окно:"));
                // Clicking the hint line must bring the offer back.
                App.Click(Hint);
                App.Until(() => App.Shows("Установить"), "повтор");
            }
        }

        [Fact]
        public void Install_SwapsTheExe_RestartsAndDeletesOld()
        {
            using (App app = new App())
            {
                app.Serve("2.3");
                Process p = app.Start();
                App.Click("Установить");
                // After Install the old process must exit, and the exe must then hold the served
                // bytes.
                Assert.True(p.WaitForExit(20000));
                Assert.Equal(File.ReadAllBytes(app.Update), File.ReadAllBytes(app.Exe));
                // Only the new copy, once started, deletes the .old.
                App.Until(() => !File.Exists(app.Exe + ".old"), "новая копия");
            }
        }

        [Fact]
        public void FailedInstall_KeepsTheExe_GivesTheReason_OffersAgain()
        {
            using (App app = new App())
            {
                byte[] exe = File.ReadAllBytes(app.Exe), good = File.ReadAllBytes(app.Update);
                app.Serve("2.3");
                app.Start();
                App.Until(() => App.Shows("Установить"), "предложение");
                // The update is made one byte longer only after the offer is on screen, which the
                // test expects to surface as a size mismatch.
                File.AppendAllText(app.Update, "!");
                App.Click("Установить");
                App.Until(() => App.Shows("Причина: размер файла не совпал"), "ошибка размера");
                App.Click("Понятно");
                App.Until(() => !App.Shows("Понятно"), "закрытие");
                // Same size, other bytes: only the checksum catches it.
                good[good.Length - 1] ^= 1;
                File.WriteAllBytes(app.Update, good);
                App.Click(Hint);
                App.Click("Установить");
                App.Until(() => App.Shows("Причина: контрольная сумма не совпала"), "ошибка суммы");
                Assert.Equal(exe, File.ReadAllBytes(app.Exe));
                // After both failures the exe is unchanged and no .new file is left behind.
                Assert.False(File.Exists(app.Exe + ".new"));
            }
        }
    }
}
