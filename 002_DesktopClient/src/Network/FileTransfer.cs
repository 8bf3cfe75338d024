/*
 * Represents a file shared in a chat and manages saving it to disk, showing download progress and
 * opening it afterwards. A static cache maps each notification Id to the local path and the time
 * it was saved. The cache is stored as serialized text in App.Settings.FileDownloads, and entries
 * older than 30 days are dropped when the type initializes. Load chooses a free local path through
 * AssignPath and starts an asynchronous WebClient download; the progress and completion handlers
 * update the bound properties and, on success, write the cache back to settings. Launch opens a
 * loaded or cached file, and otherwise asks for a save location, downloads synchronously and
 * records the result through MarkAsLocalFile.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DesktopClient.Model;
using DesktopClient.Network.Notifications;
using DesktopClient.Views.Dialogs;
using Microsoft.Win32;
using DesktopClient.Views.Controls;

namespace DesktopClient.Network
{
    public class FileTransfer : BaseNotification, IUserMessage
    {
        /// <summary>
        /// Shared by all instances, so a transfer with the same Id finds a file saved earlier in
        /// this session or, through settings, in a previous one.
        /// </summary>
        private static Dictionary<Guid, Tuple<string, DateTime>> _downloadCache;

        /// <summary>
        /// Icons shared by all instances. They are assigned only inside the callback passed to
        /// DoOnUIThreadAsync in the static constructor.
        /// </summary>
        private static ImageSource Image, Pdf, Word, Text, Archive, Other;

        /// <summary>
        /// Lowercase extensions with the leading dot, matching Path.GetExtension output. The
        /// lookups lowercase the extension first, so ".JPG" matches ".jpg".
        /// </summary>
        private static readonly string[] _images   = new[] { ".jpg", ".gif", ".jpeg", ".png", ".ico", ".bmp" },
                                         _word     = new[] { ".doc", ".docx" },
                                         _text     = new[] { ".txt", ".log" },
                                         _archive  = new[] { ".zip", ".tag", ".gz", ".7z", ".rar", ".bz"},
                                         _pdf      = new[] { ".pdf" };
        static FileTransfer()
        {
            App.Miscalenious.DoOnUIThreadAsync(() =>
                {
                    Image   = new BitmapImage(new Uri("/Media/Images/Filetransfer/icon_type_image.png", UriKind.RelativeOrAbsolute));
                    Pdf     = new BitmapImage(new Uri("/Media/Images/Filetransfer/icon_type_pdf.png", UriKind.RelativeOrAbsolute));
                    Text    = new BitmapImage(new Uri("/Media/Images/Filetransfer/icon_type_txt.png", UriKind.RelativeOrAbsolute));
                    Word    = new BitmapImage(new Uri("/Media/Images/Filetransfer/icon_type_word.png", UriKind.RelativeOrAbsolute));
                    Archive = new BitmapImage(new Uri("/Media/Images/Filetransfer/icon_type_archive.png", UriKind.RelativeOrAbsolute));
                    Other   = new BitmapImage(new Uri("/Media/Images/Filetransfer/icon_type_unknown.png", UriKind.RelativeOrAbsolute));
                });

            InitializeDownloadCache();
        }

        private static void InitializeDownloadCache()
        {
            // An empty dictionary is passed as the default value for the deserialized cache.
            _downloadCache  = App.Serialization.Deserialize(App.Settings.FileDownloads, new Dictionary<Guid, Tuple<string, DateTime>>());
            // Example: an entry saved 31 days ago is removed, and one saved 29 days ago is kept.
            // The pruning happens only in memory until the next successful download or
            // MarkAsLocalFile saves settings again.
            var trimDate    = DateTime.Now.AddDays(-30);
            // ToList copies the matching keys first, because removing from a Dictionary while
            // enumerating its Keys throws.
            foreach (var fk in _downloadCache.Keys.Where(key => _downloadCache[key].Item2 < trimDate).ToList())
                _downloadCache.Remove(fk);
        }

        [DataMember]
        public Uri Link { get; set; }

        [DataMember]
        public string Filename { get; set; }

        private bool _isLoaded;
        /// <summary>
        /// Like the other bound properties here, the setter raises PropertyChanged only when the
        /// value actually changes.
        /// </summary>
        public bool IsLoaded
        {
            get { return _isLoaded; }
            set
            {
                if (value == _isLoaded) return;
                _isLoaded = value;
                OnPropertyChanged("IsLoaded");
            }
        }

        private bool _isLoading;
        /// <summary>
        /// Only Load and DownloadCompleted change this, which is why the setter is private.
        /// </summary>
        public bool IsLoading
        {
            get { return _isLoading; }
            private set
            {
                if (value == _isLoading) return;
                _isLoading = value;
                OnPropertyChanged("IsLoading");
            }
        }

        private double _downloadProgress;
        /// <summary>
        /// Holds WebClient's ProgressPercentage, in the range 0 to 100.
        /// </summary>
        public double DownloadProgress
        {
            get { return _downloadProgress; }
            set
            {
                if (value == _downloadProgress) return;
                _downloadProgress = value;
                OnPropertyChanged("DownloadProgress");
            }
        }

        private string _downloadProgressText;
        public string DownloadProgressText
        {
            get { return _downloadProgressText; }
            set
            {
                if (value == _downloadProgressText) return;
                _downloadProgressText = value;
                OnPropertyChanged("DownloadProgressText");
            }
        }

        private bool _hasDownloadError;
        public bool HasDownloadError
        {
            get { return _hasDownloadError; }
            set
            {
                if (value == _hasDownloadError) return;
                _hasDownloadError = value;
                OnPropertyChanged("HasDownloadError");
            }
        }

        private string _downloadError;
        public string DownloadError
        {
            get { return _downloadError; }
            set
            {
                if (value == _downloadError) return;
                _downloadError = value;
                OnPropertyChanged("DownloadError");
            }
        }
        
        private string _localPath;
        /// <summary>
        /// Chooses the target directory in this order: UploadPath if it exists, then the user's
        /// Downloads folder, then LocalApplicationData.
        /// </summary>
        private void AssignPath()
        {
            var directory           = Directory.Exists(App.Settings.UploadPath) 
                                        ? App.Settings.UploadPath 
                                        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

            if (!Directory.Exists(directory))
                directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // A null Filename becomes an empty string.
            var name = Filename ?? String.Empty;
            // Invalid path characters are replaced first, so that Path.GetFileName does not reject
            // the string.
            foreach (var invalidChar in Path.GetInvalidPathChars())
                name = name.Replace(invalidChar, '_');
            // Drops any directory parts of the sent name, so "..\x\report.pdf" becomes
            // "report.pdf" and the file lands in the chosen directory.
            name = Path.GetFileName(name);
            // Then replaces characters that are invalid in a file name, such as '?' or '*', with
            // '_'.
            foreach (var invalidChar in Path.GetInvalidFileNameChars())
                name = name.Replace(invalidChar, '_');

            var path = Path.Combine(directory, name);

            foreach (var invalidChar in Path.GetInvalidPathChars())
                path = path.Replace(invalidChar, '_');

            // Adds a counter until the name is unused: if "report.pdf" exists, the loop tries
            // "report (1).pdf", then "report (2).pdf", and so on.
            var filepath            = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
            var ext                 = Path.GetExtension(path);
            var num                 = 1;
            while (File.Exists(path))
                path = String.Format("{0} ({1}){2}", filepath, num++, ext);

            // The name is only checked here, not reserved; the file itself is created later by the
            // download.
            _localPath = path;
        }

        /// <summary>
        /// Kept in a field so that the completion handler can detach both event handlers from the
        /// client.
        /// </summary>
        private WebClient _web;
        /// <summary>
        /// Starts an asynchronous download. Without force it does nothing for files that are
        /// loaded, loading, outgoing (unless a supervisor watches the chat) or have already failed.
        /// </summary>
        public void Load(bool force = false, bool supervising = false)
        {
            // Example: an outgoing file with supervising false is skipped. force true bypasses
            // every check, including the earlier-failure check.
            if (!force && (IsLoaded || IsLoading || (!IsIncoming && !supervising) || HasDownloadError)) return;
            // Set before the download starts, so that a second Load call returns at the guard.
            IsLoading = true;
            AssignPath();
            
            _web = App.Connection.CreateWebClient();

            // Only exceptions thrown while starting the download reach this catch. Failures during
            // the transfer arrive in DownloadCompleted through e.Error.
            try
            {
                _web.DownloadProgressChanged += DownloadProgressChanged;
                _web.DownloadFileCompleted += DownloadCompleted;
                _web.DownloadFileAsync(this.Link, _localPath);
            }
            catch(Exception e)
            {
                ExceptionManager.Error(e, "FileTransfer", "Error while loading file");
            }
        }

        private void DownloadCompleted(object sender, AsyncCompletedEventArgs e)
        {
            IsLoading = false;
            if (e.Error != null)
            {
                HasDownloadError = true;

                // Walks to the innermost exception, whose message is stored in DownloadError;
                // FileTooltip shows that message for text files.
                var innerException = e.Error;
                while (innerException.InnerException != null)
                    innerException  = innerException.InnerException;

                DownloadError       = innerException.Message;
            }
            else
            {
                IsLoaded                = true;
                // Stores the path with the current time, so the 30-day pruning counts from this
                // moment. Settings are written and saved at once.
                _downloadCache[Id]      = Tuple.Create(_localPath, DateTime.Now);
                App.Settings.FileDownloads = App.Serialization.Serialize(_downloadCache);
                App.Settings.Save();
            }
                
            DisposeWebClient();
        }

        /// <summary>
        /// Only detaches the two handlers, so the client no longer calls back into this transfer.
        /// </summary>
        private void DisposeWebClient()
        {
            _web.DownloadProgressChanged    -= DownloadProgressChanged;
            _web.DownloadFileCompleted      -= DownloadCompleted;
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            this.DownloadProgress           = e.ProgressPercentage;
            // Example: 350000 of 2500000 bytes is shown as "341.8KB/2.4MB".
            this.DownloadProgressText       = String.Format("{0}/{1}", FormatBytes(e.BytesReceived), FormatBytes(e.TotalBytesToReceive));
        }

        /// <summary>
        /// Switches units at thresholds of 700, 700000 and 700000000 but divides by powers of 1024.
        /// For example, 699 gives "699B", 700 gives "0.7KB" and 700000 gives "0.7MB". The decimal
        /// separator follows the current culture.
        /// </summary>
        private string FormatBytes(long bytes)
        {
            if (bytes < 700)
                return String.Format("{0}B", bytes);

            if (bytes < 700000)
                return String.Format("{0}KB", Math.Round(bytes / (double)(1 << 10), 1));

            if (bytes < 700000000)
                return String.Format("{0}MB", Math.Round(bytes / (double)(1 << 20), 1));

            return String.Format("{0}GB", Math.Round(bytes / (double)(1 << 20) / 1024, 1));
        }

        public ImageSource FileTypeIcon
        {
            get
            {
                // A name without an extension gives an empty string, which matches no list and
                // falls through to Other.
                var ext = Path.GetExtension(Filename).ToLower();
                return _images.Contains(ext) ?  Image :
                       _word.Contains(ext) ?    Word :
                       _text.Contains(ext) ?    Text :
                       _archive.Contains(ext) ? Archive :
                       _pdf.Contains(ext) ?     Pdf :
                       Other;
            }
        }

        /// <summary>
        /// Records a file that is already on disk without downloading it, and saves the cache
        /// immediately. IsLoaded is set only after settings are saved.
        /// </summary>
        public void MarkAsLocalFile(string filepath)
        {
            _localPath              = filepath;
            _downloadCache[Id]      = Tuple.Create(_localPath, DateTime.Now);
            App.Settings.FileDownloads = App.Serialization.Serialize(_downloadCache);
            App.Settings.Save();
            IsLoaded                = true;
        }

        private void _launch(string path)
        {
            // Only the open-file and open-folder results act. Process.Start runs through
            // App.Miscalenious.Async, and any other result does nothing.
            DesktopClient.Views.Dialogs.OpenFileDialog.Show(result =>
                {
                    switch (result)
                    {
                        case OpenFileResults.OpenFile:
                            App.Miscalenious.Async(() => Process.Start(path), name: "FileTransfer.OpenFile");
                            break;
                        case OpenFileResults.OpenFolder:
                            // "/select," makes Explorer open the containing folder with the file
                            // highlighted. The quotes keep paths with spaces intact.
                            App.Miscalenious.Async(() => Process.Start("explorer.exe", String.Format("/select,\"{0}\"", path)), name: "FileTransfer.OpenFolder");
                            break;
                    }
                });
        }

        public void Launch()
        {
            if (IsLoaded)
            {
                this._launch(_localPath);
                return;
            }

            // Lets a new instance open a file downloaded in an earlier session without downloading
            // it again, as long as the cached file still exists.
            if (_downloadCache.ContainsKey(Id) && File.Exists(_downloadCache[Id].Item1))
            {
                this._launch(_downloadCache[Id].Item1);
                return;
            }

            var savefile = new SaveFileDialog { FileName = this.Filename };
            // Cancelling the dialog returns without downloading.
            if (!savefile.ShowDialog().GetValueOrDefault())
                return;

            var filename = savefile.FileName;
            // Downloads synchronously on the calling thread. Any exception propagates to the
            // caller before MarkAsLocalFile runs, and the using block disposes the client.
            using (var web      = App.Connection.CreateWebClient())
                web.DownloadFile(this.Link, filename);
                
            MarkAsLocalFile(filename);
        }

        /// <summary>
        /// Image extensions return an Image loaded straight from Link, not from the local copy.
        /// Word, archive and PDF files return fixed Russian labels, and text files return a state
        /// message or the file's contents. Any other extension returns null.
        /// </summary>
        public object FileTooltip
        {
            get
            {
                var ext = Path.GetExtension(Filename).ToLower();

                if (_images.Contains(ext))
                {
                    return new Image { Source = new BitmapImage(Link) };
                }
                if (_word.Contains(ext))
                {
                    return "Документ Word";
                }
                if (_archive.Contains(ext))
                {
                    return "Архив";
                }
                if (_text.Contains(ext))
                {
                    if (HasDownloadError)
                        return DownloadError;

                    if (IsLoading)
                        return "Загрузка...";

                    // The text file's contents are shown only after a successful download. Before
                    // that, the tooltip returns the error, a loading label or a click-to-download
                    // prompt.
                    if (!IsLoaded)
                        return "Нажмите для скачивания файла";

                    if (File.Exists(this._localPath))
                    {
                        // Reads the whole file each time the tooltip is requested. If the file is
                        // gone, control falls through to the PDF check and then returns null.
                        var text = File.ReadAllText(_localPath);
                        return new TextBlock { Text = text, TextAlignment = System.Windows.TextAlignment.Left };
                    }
                }
                if (_pdf.Contains(ext))
                {
                    return "Документ Pdf";
                }

                return null;
            }
        }

        [DataMember]
        public string Message { get; set; }
    } 
}
