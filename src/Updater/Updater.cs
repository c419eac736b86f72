using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace EstateCardUpd
{
    /// <summary>
    /// Обновлятор.
    /// </summary>
    class Updater
    {
        /// <summary>
        /// Путь к каталогам приложений.
        /// </summary>
        private List<string> _baseDirs = new List<string>();
        
        /// <summary>
        /// Адрес получения обновления.
        /// </summary>
        private Uri _url;

        /// <summary>
        /// Список всех ошибок.
        /// </summary>
        private List<string> _allErrors = new List<string>();

        /// <summary>
        /// Список ошибок текущей попытки.
        /// </summary>
        private List<string> _currentErrors = new List<string>();

        /// <summary>
        /// Конструктор.
        /// </summary>
        public Updater(string url)
        {
            _url = new Uri(url);
        }

        /// <summary>
        /// Путь к загруженному файлу с обновлением.
        /// </summary>
        /// <remarks>
        /// Для очистки после использования этот файл можно удалить вручную или вызвав <see cref="DeleteFile"/>.
        /// </remarks>
        public string DownloadedUpdateFile { get; private set; }

        /// <summary>
        /// Базовые каталоги приложения карты на клиенте для установки обновления.
        /// </summary>
        public ICollection<string> BaseDirs { get { return _baseDirs; } }

        /// <summary>
        /// Все ошибки.
        /// </summary>
        public List<string> AllErrors { get { return _allErrors; } }

        /// <summary>
        /// Возвращает флаг наличия ошибок.
        /// </summary>
        public bool HasErrors { get { return _allErrors.Count > 0; } }

        /// <summary>
        /// Возвращает флаг наличия ошибок текущей попытки скачивания и обновления.
        /// </summary>
        public bool HasCurrentErrors { get { return _currentErrors.Count > 0; } }

        /// <summary>
        /// Признак было ли скачивание обновления успешным, т.е. false означает, что есть файл для обновления.
        /// </summary>
        public bool PreviousFinished { get; set; }

        /// <summary>
        /// Признак того что попытки скачивания и обновления исчерпаны.
        /// </summary>
        public bool IsAttemptsSpent { get { return TryUpdateCount > TryMaxUpdateCount; } }

        /// <summary>
        /// Успешно ли обновление.
        /// </summary>
        public bool IsCurrentSucess { get { return _currentErrors.Count == 0; } }

        /// <summary>
        /// Пора ли заново запускать скачивание (и обновлять) для других карт учета.
        /// </summary>
        public bool CanRestarted
        {
            get
            {
                // Пока скачивание актуального файла не завершилось - ничего не делаем.
                if (!PreviousFinished) return false; 

                // Обновление прошло успешно - повторное скачивание не требуется.
                if (IsCurrentSucess) return false; 

                // This is true only when the download has finished, the last extraction had errors
                // and attempts remain. With a maximum of 3, a TryUpdateCount of 3 still allows a
                // restart, and a count of 4 ends the retries.
                return !IsAttemptsSpent; 
            }
        }

        /// <summary>
        /// Максимальное количество попыток загрузки новой версии.
        /// </summary>
        public int TryMaxUpdateCount { get { return 3; } }
        
        /// <summary>
        /// Количество попыток загрузки новой версии.
        /// </summary>
        public int TryUpdateCount { get; set; }

        /// <summary>
        /// Адрес получения обновления.
        /// </summary>
        public string Url { get { return _url.ToString(); } }

        /// <summary>
        /// Событие изменения объема загруженных данных обновления.
        /// </summary>
        public event DownloadProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Событие завершения скачивания обновлений.
        /// </summary>
        public event AsyncCompletedEventHandler Completed;

        /// <summary>
        /// Генерирует событие <see cref="ProgressChanged"/>.
        /// </summary>
        private void RaiseProgressChanged(object sender, DownloadProgressChangedEventArgs args)
        {
            if (ProgressChanged != null)
                ProgressChanged(sender, args);
        }

        /// <summary>
        /// Генерирует событие <see cref="Completed"/>.
        /// </summary>
        private void RaiseCompleted(object sender, AsyncCompletedEventArgs args)
        {
            if (Completed != null)
                Completed(sender, args);
        }

        /// <summary>
        /// Скачивает файл обновления.
        /// </summary>
        public void DownloadUpdateFile()
        {
            WebClient wc = new WebClient();
            wc.DownloadProgressChanged += RaiseProgressChanged;
            wc.DownloadFileCompleted += RaiseCompleted;

            // GetTempFileName creates a new empty temp file on every call, which the download then
            // overwrites. A retry replaces this path, so the earlier file must already be deleted
            // through DeleteFile.
            DownloadedUpdateFile = Path.GetTempFileName();
            wc.DownloadFileAsync(_url, DownloadedUpdateFile);
        }

        /// <summary>
        /// Распаковывает обновление в текущий каталог.
        /// </summary>
        public void ExtractUpdate()
        {
            try
            {
                // Errors are reset per attempt so that IsCurrentSucess reflects only this
                // extraction, while _allErrors keeps accumulating across attempts for the final
                // report.
                _currentErrors.Clear();
                var currentDir = AppDomain.CurrentDomain.BaseDirectory;

                // An empty list means the update goes into the application directory itself. Each
                // listed entry is resolved relative to that directory.
                if (_baseDirs != null && _baseDirs.Count > 0)
                {
                    foreach (var baseDir in _baseDirs)
                    {
                        ExtractUpdate(Path.Combine(currentDir, baseDir));
                    }
                }
                else
                {
                    ExtractUpdate(currentDir);
                }
            }
            catch (Exception ex)
            {
                // The first exception stops the remaining directories, and files written before it
                // stay on disk. Messages are stored once, so a repeated failure on a retry does
                // not duplicate them in the report.
                var msg = ex.Message;
                if (!_currentErrors.Contains(msg)) _currentErrors.Add(msg);
                if (!_allErrors.Contains(msg)) _allErrors.Add(msg);
            }
        }

        /// <summary>
        /// Извлекает обновление.
        /// </summary>
        /// <param name="baseDir">Директория, в которую нужно распаковать обновление.</param>
        private void ExtractUpdate(string baseDir)
        {
            using (var fr = File.OpenRead(DownloadedUpdateFile))
            using (var zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(fr))
            {
                foreach (ICSharpCode.SharpZipLib.Zip.ZipEntry ze in zf)
                {
                    // Directory entries are skipped because the folders are created below from
                    // each file's path.
                    if (!ze.IsFile)
                        continue; 

                    string fileName = ze.Name;

                    System.IO.Stream zis = zf.GetInputStream(ze);
                    if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            using (var reader = System.Xml.XmlReader.Create(zis))
                            {}
                        }
                        catch(Exception vex)
                        {
                            throw new InvalidOperationException(string.Format("Ошибка распаковки файла {0}: {1}.", fileName, vex.Message));
                        }
                    }
                    zis = zf.GetInputStream(ze); // Надо, т.к. после чтения выше поток уже будет на конце, а не в начале файла.
                    if (fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // Load parses the whole document. Malformed XML aborts extraction
                            // before this file is written, with the file name in the message.
                            var doc = new System.Xml.XmlDocument();
                            // With no resolver, the load does not fetch external DTDs or entities
                            // referenced by the document.
                            doc.XmlResolver = null;
                            doc.Load(zis);
                        }
                        catch (Exception vex)
                        {
                            throw new InvalidOperationException(string.Format("Ошибка распаковки файла {0}: {1}.", fileName, vex.Message));
                        }
                    }

                    byte[] buffer = new byte[4096];
                    string fullZipToPath = Path.Combine(baseDir, fileName);
                    string directoryName = Path.GetDirectoryName(fullZipToPath);
                    // CreateDirectory does nothing when the folder already exists.
                    if (!string.IsNullOrEmpty(directoryName)) Directory.CreateDirectory(directoryName);

                    // Получая входящий стрим - нельзя закрывать, т.к. в некоторых случаях
                    // закрывается и внешний стрим - поэтому явное создание и явное уничтожение таково:
                    zis = zf.GetInputStream(ze);
                    // File.Create overwrites an existing file of the same name.
                    using (var fs = File.Create(fullZipToPath))
                    {
                        ICSharpCode.SharpZipLib.Core.StreamUtils.Copy(zis, fs, buffer);
                    }
                }

                // Making the ZipFile the stream owner lets Close release the file stream as well,
                // so the downloaded file is no longer locked and DeleteFile can remove it.
                zf.IsStreamOwner = true;
                zf.Close();
            }
        }

        /// <summary>
        /// Удаляет загруженный файл обновления.
        /// </summary>
        public void DeleteFile()
        {
            // PreviousFinished becomes true only when a downloaded file actually existed and was
            // removed. Otherwise it stays false and CanRestarted stays false.
            if (!string.IsNullOrEmpty(DownloadedUpdateFile) && File.Exists(DownloadedUpdateFile))
            {
                File.Delete(DownloadedUpdateFile);
                PreviousFinished = true;
            }
        }

    }
}
