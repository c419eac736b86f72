using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace EstateCardUpd.Tests
{
    /// <summary>
    /// Проверки собранного обновлятора, запущенного как в README: под Xvfb, из своего каталога, с заглушкой карты учета рядом.
    /// </summary>
    public class EndToEndTests
    {
        /// <summary>
        /// Каталог обновлятора и заглушки.
        /// </summary>
        private static readonly string _outDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Журнал запусков заглушки карты учета.
        /// </summary>
        private static readonly string _log = Path.Combine(_outDir, "card-app.log");

        /// <summary>
        /// Запускает EstateCardUpd.exe под mono из его каталога.
        /// </summary>
        private static Process StartUpdater(string args)
        {
            // Removing the old journal keeps a line from an earlier run from satisfying the wait.
            // A missing file does not throw.
            File.Delete(_log);
            // Relative base directories resolve against this working directory, which the checks
            // in the tests rely on.
            return Process.Start(new ProcessStartInfo("mono", "EstateCardUpd.exe " + args) { WorkingDirectory = _outDir, UseShellExecute = false });
        }

        /// <summary>
        /// Ждет записи заглушки карты учета и возвращает строки журнала.
        /// </summary>
        private static string[] WaitForCardAppLog()
        {
            // Polls for at most 60 × 500 ms, which is 30 s.
            for (int i = 0; i < 60 && !File.Exists(_log); i++) Thread.Sleep(500);
            // Gives the stub time to finish writing after the file appears.
            Thread.Sleep(500);
            return File.ReadAllLines(_log);
        }

        [Fact]
        public void UpdaterWaitsForCardAppThenInstallsAndHandsBack()
        {
            // A copy of sleep under the name «Карта учета» runs for 6 s, standing in for the
            // running card program.
            var fakeCardApp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Карта учета");
            Directory.CreateDirectory(Path.GetDirectoryName(fakeCardApp));
            File.Copy("/bin/sleep", fakeCardApp);
            Process.Start(fakeCardApp, "6");
            var baseDir = "e2e-" + Guid.NewGuid().ToString("N");

            var updater = StartUpdater(UpdaterTests.Serve(UpdaterTests.Zip("sub/a.txt", "new")) + "update.zip " + baseDir);
            // At 3 s the fake program is still running, so the updater must still be waiting and
            // must not have installed anything yet.
            Thread.Sleep(3000);
            Assert.False(updater.HasExited);
            Assert.False(Directory.Exists(Path.Combine(_outDir, baseDir)));

            Assert.True(updater.WaitForExit(60000));
            Assert.Equal("new", File.ReadAllText(Path.Combine(_outDir, baseDir, "sub", "a.txt")));
            // The stub was started with no arguments, so its journal holds one empty line.
            Assert.Equal(new[] { "" }, WaitForCardAppLog());
            Directory.Delete(Path.Combine(_outDir, baseDir), true);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FailedDownloadHandsBackWithSkipUpdateCheckOnceMessageIsClosed(bool afterFailedUnpack)
        {
            // Во втором случае первая распаковка не удается, а повторное скачивание получает 404.
            var server = afterFailedUnpack ? UpdaterTests.Serve(UpdaterTests.Zip("bad.xml", "<r>"), 1) : $"http://127.0.0.1:{UpdaterTests.FreePort()}/";
            var updater = StartUpdater(server + "update.zip");
            // Presses Return once a second, for up to 60 s, to close the error message so the
            // updater can exit.
            for (int i = 0; i < 60 && !updater.HasExited; i++)
            {
                Thread.Sleep(1000);
                Process.Start("xdotool", "key Return").WaitForExit();
            }
            Assert.True(updater.HasExited);
            Assert.Equal(new[] { "--skip-update-check" }, WaitForCardAppLog());
        }
    }
}
