/*
 * Runs the update in stages, with the waiting, downloading and unpacking kept off the UI thread.
 * The form's Load handler queues the work on the thread pool. It waits until the card app and its
 * launcher have exited, then starts an asynchronous download through Program.Updater. The
 * completion handler unpacks the update and may start another download. Finally it relaunches the
 * card app and exits. Every label and progress-bar change is marshalled back to the UI thread
 * through the captured synchronization context.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace EstateCardUpd
{
    /// <summary>
    /// Диалог прогресса обновления.
    /// </summary>
    public partial class UpdaterForm : Form
    {
        /// <summary>
        /// Контекст синхронизации.
        /// </summary>
        private SynchronizationContext _context;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public UpdaterForm()
        {
            // Taken on the constructing thread, which is the UI thread, so that thread-pool and
            // download callbacks can Send UI updates back to it.
            _context = SynchronizationContext.Current;

            InitializeComponent();
        }

        /// <summary>
        /// Обработчик загрузки формы.
        /// </summary>
        private void UpdaterForm_Load(object sender, EventArgs e)
        {
            // Queued to the thread pool because the waiting loops sleep and would otherwise freeze
            // the form.
            ThreadPool.QueueUserWorkItem(StartUpdate);
        }

        /// <summary>
        /// Запускает обновление.
        /// </summary>
        private void StartUpdate(object state)
        {
            WaitingCloseCardApp();

            _context.Send(o => {
                lblStatus.Text = "Скачивается обновление...";
                lblProgress.Text = "0 %";
                pgbProgress.Style = ProgressBarStyle.Continuous;
            }, null);
            // Clearing this flag blocks CanRestarted until DeleteFile sets it again after the file
            // has been unpacked.
            Program.Updater.PreviousFinished = false;
            // Subscribed here only, so a repeated download started by RestartUpdate raises these
            // same handlers.
            Program.Updater.ProgressChanged += Updater_ProgressChanged;
            Program.Updater.Completed += Updater_Completed;
            Program.Updater.DownloadUpdateFile();
        }

        private void RestartUpdate()
        {
            // The attempt counter is raised before the check. After failed unpacks it reaches 1, 2
            // and 3 and a new download starts each time. At 4 it exceeds TryMaxUpdateCount, so
            // there are at most four downloads in total.
            Program.Updater.TryUpdateCount += 1;
            // Returns when unpacking succeeded, the file was not deleted, or the attempts are
            // spent.
            if (!Program.Updater.CanRestarted)
                return;

            _context.Send(o =>
            {
                lblStatus.Text = "Повторно скачивается обновление...";
                lblProgress.Text = "0 %";
                pgbProgress.Style = ProgressBarStyle.Continuous;

            }, null);
            Program.Updater.PreviousFinished = false;
            Program.Updater.DownloadUpdateFile();
        }

        /// <summary>
        /// Ожидает закрытия приложения карты учета.
        /// </summary>
        private void WaitingCloseCardApp()
        {
            _context.Send(o => {
                lblStatus.Text = "Ожидание завершения процесса карты учета...";
                lblProgress.Text = "-";
                pgbProgress.Style = ProgressBarStyle.Marquee;
            }, null);
            System.Diagnostics.Process[] pp;
            do
            {
                // Polls every 500 ms, and the download starts only after no process with this name
                // remains.
                pp = System.Diagnostics.Process.GetProcessesByName("Карта учета");
                Thread.Sleep(500);
            } while (pp.Length > 0);

            _context.Send(o => {
                lblStatus.Text = "Ожидание завершения лаунчера...";
                lblProgress.Text = "-";
                pgbProgress.Style = ProgressBarStyle.Marquee;
            }, null);
            do
            {
                // Checked after the card app has exited, so the two waits run one after the other.
                pp = System.Diagnostics.Process.GetProcessesByName("EstateCard.Launcher");
                Thread.Sleep(500);
            } while (pp.Length > 0);
        }

        /// <summary>
        /// Обработчик завершения скачивания.
        /// </summary>
        private void Updater_Completed(object sender, AsyncCompletedEventArgs e)
        {
            _context.Send(o => {
                lblStatus.Text = "Распаковка обновления...";
                lblProgress.Text = "-";
                pgbProgress.Style = ProgressBarStyle.Marquee;
            }, null);

            string skipArgs = "";

            try
            {
                // A download error is rethrown, so the catch shows it and the finally exits
                // without unpacking.
                EnsureDownloadSuccess(e);
                
                // Unpacking errors do not throw here; they are collected in the updater's error
                // lists instead.
                Program.Updater.ExtractUpdate();
                Program.Updater.DeleteFile();

                RestartUpdate();
                if (Program.Updater.IsAttemptsSpent)
                {
                    // Errors are reported only when no attempts are left; otherwise a new download
                    // is already running.
                    if (!Program.Updater.IsCurrentSucess) throw new InvalidOperationException(string.Format("Ошибки обновления: {0}.", string.Join("\r\n; ", Program.Updater.AllErrors.ToArray())));
                }
            }
            catch (Exception ex)
            {
                // Passed to the relaunched app whenever the update failed.
                skipArgs = "--skip-update-check";
                ShowError(ex.Message);
            }
            finally
            {
                // When a retry is pending, none of these hold, so the form stays open for the next
                // Completed event.
                if (Program.Updater.IsCurrentSucess || Program.Updater.IsAttemptsSpent || e.Error != null)
                {
                    System.Diagnostics.Process.Start("карта учета.exe", skipArgs);
                    Application.Exit();
                }
            }
        }

        /// <summary>
        /// Проверяет успешность скачивания.
        /// </summary>
        private void EnsureDownloadSuccess(AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
                throw e.Error;
        }

        /// <summary>
        /// Обработчик обновления прогресса.
        /// </summary>
        private void Updater_ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Send blocks until the UI thread has applied the new percentage.
            _context.Send(x => {
                pgbProgress.Value = e.ProgressPercentage;
                lblProgress.Text = $"{e.ProgressPercentage} %";
            }, null);
        }

        /// <summary>
        /// Выводит ошибку.
        /// </summary>
        private void ShowError(string message)
        {
            MessageBox.Show($"Обновление не удалось: {message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
    }
}
