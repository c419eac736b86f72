/*
 * Tests for the updater that build zip archives in memory and serve them from a local HttpListener
 * on a free loopback port. Each test then drives an Updater through download, extraction and
 * temp-file deletion in the order the program uses them. Download blocks the test thread until the
 * updater raises Completed. The result is checked through the files written into the base folders
 * and the updater's error and retry properties.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace EstateCardUpd.Tests
{
    /// <summary>
    /// Проверки скачивания, распаковки и повтора обновления.
    /// </summary>
    public class UpdaterTests
    {
        /// <summary>
        /// Отдает архив по HTTP на 127.0.0.1 по адресу /update.zip не более times раз, на остальные запросы отвечает 404.
        /// </summary>
        /// <returns>Адрес сервера.</returns>
        internal static string Serve(byte[] zip, int times = int.MaxValue)
        {
            // The port comes from FreePort, which has already released it, so the listener binds
            // it here.
            int port = FreePort();
            var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            new Thread(() =>
            {
                while (true)
                {
                    // GetContext blocks until a request arrives. The thread is a background
                    // thread, so this endless loop does not keep the test process alive.
                    var ctx = http.GetContext();
                    // Because of the short-circuit, times is decremented only for /update.zip
                    // requests. With times = 1, the first /update.zip request gets the archive and
                    // the second gets 404, while other paths never use up the quota.
                    if (ctx.Request.Url.AbsolutePath == "/update.zip" && times-- > 0)
                        ctx.Response.OutputStream.Write(zip, 0, zip.Length);
                    else
                        ctx.Response.StatusCode = 404;
                    // Closing the response sends it, so a 404 goes out with an empty body.
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return $"http://127.0.0.1:{port}/";
        }

        /// <summary>
        /// Возвращает свободный порт на 127.0.0.1.
        /// </summary>
        internal static int FreePort()
        {
            // Port 0 makes the OS pick a free port. The real number is read from LocalEndpoint
            // before the listener is stopped to release it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        /// <summary>
        /// Собирает архив из пар "имя файла, содержимое".
        /// </summary>
        internal static byte[] Zip(params string[] namesAndTexts)
        {
            var ms = new MemoryStream();
            // The archive is only complete once the using block disposes the zip stream.
            // MemoryStream.ToArray still returns the bytes after the stream is closed.
            using (var zs = new ZipOutputStream(ms))
            {
                // Arguments are read as name/content pairs, so an odd count makes i + 1 run past
                // the end of the array.
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                {
                    zs.PutNextEntry(new ZipEntry(namesAndTexts[i]));
                    var bytes = Encoding.UTF8.GetBytes(namesAndTexts[i + 1]);
                    zs.Write(bytes, 0, bytes.Length);
                }
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Скачивает обновление и ждет события завершения.
        /// </summary>
        private static AsyncCompletedEventArgs Download(Updater updater)
        {
            AsyncCompletedEventArgs result = null;
            // The handler is attached before the download starts, so a completion that comes
            // quickly is not missed. The handler stores the args before it sets the event.
            var done = new ManualResetEventSlim();
            updater.Completed += (s, e) => { result = e; done.Set(); };
            updater.DownloadUpdateFile();
            // Wait returns false after 30 seconds with no Completed event, and that fails the
            // test.
            Assert.True(done.Wait(30000));
            return result;
        }

        [Fact]
        public void DownloadFetchesArchiveIntoTempFile()
        {
            var zip = Zip("a.txt", "a");
            var updater = new Updater(Serve(zip) + "update.zip");

            Assert.Null(Download(updater).Error);
            Assert.Equal(zip, File.ReadAllBytes(updater.DownloadedUpdateFile));
        }

        [Fact]
        public void DownloadOfMissingArchiveCompletesWithError()
        {
            // The server answers only /update.zip, so this request gets a 404.
            var updater = new Updater(Serve(Zip("a.txt", "a")) + "missing.zip");

            var error = Download(updater).Error;
            Assert.IsType<WebException>(error);
            Assert.Contains("404", error.Message);
        }

        [Fact]
        public void InstallUnpacksIntoEveryBaseFolderAndDeletesTempFile()
        {
            var updater = new Updater(Serve(Zip("a.txt", "root", "sub/b.txt", "nested", "c.xml", "<r/>")) + "update.zip");
            var dirs = new[] { "base1-" + Guid.NewGuid().ToString("N"), "base2-" + Guid.NewGuid().ToString("N") };
            foreach (var dir in dirs) updater.BaseDirs.Add(dir);
            Download(updater);

            updater.ExtractUpdate();
            updater.DeleteFile();

            Assert.False(updater.HasCurrentErrors);
            foreach (var dir in dirs)
            {
                // Relative base folders are expected to end up under the test's base directory.
                var full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir);
                Assert.Equal("root", File.ReadAllText(Path.Combine(full, "a.txt")));
                Assert.Equal("nested", File.ReadAllText(Path.Combine(full, "sub", "b.txt")));
                Assert.Equal("<r/>", File.ReadAllText(Path.Combine(full, "c.xml")));
                Directory.Delete(full, true);
            }
            Assert.False(File.Exists(updater.DownloadedUpdateFile));
            Assert.True(updater.PreviousFinished);
        }

        [Fact]
        public void MalformedXmlFailsUnpackAndAllowsRetriesUpToMaximum()
        {
            var updater = new Updater(Serve(Zip("bad.xml", "<r>")) + "update.zip");
            updater.BaseDirs.Add("retry-" + Guid.NewGuid().ToString("N"));
            Download(updater);

            // Extraction is called twice, yet exactly one error is expected in AllErrors.
            updater.ExtractUpdate();
            updater.ExtractUpdate();
            updater.DeleteFile();

            Assert.True(updater.HasCurrentErrors);
            Assert.StartsWith("Ошибка распаковки файла bad.xml: ", updater.AllErrors.Single());
            // CanRestarted must hold for each count from 1 up to TryMaxUpdateCount. For example,
            // if the maximum is 3, counts 1 to 3 pass, and after the loop the count is 4, where
            // restarting is refused and attempts count as spent.
            for (updater.TryUpdateCount = 1; updater.TryUpdateCount <= updater.TryMaxUpdateCount; updater.TryUpdateCount++)
                Assert.True(updater.CanRestarted);
            Assert.False(updater.CanRestarted);
            Assert.True(updater.IsAttemptsSpent);
        }
    }
}
