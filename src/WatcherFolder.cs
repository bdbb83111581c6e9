/*
 * Watches a folder and its subfolders for new files and copies each new .xml file of at most 1 MB
 * into a staging folder named after nrCNPJ under AlridexTray.AppTempPath. The constructor creates
 * that staging folder and starts raising events at once. For every Created event the handler waits
 * until the file can be opened exclusively, then checks its extension and size and copies it over
 * any staged file of the same name. Dispose unhooks the handler and releases the watcher.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace TELDAFEN.Notas.Watcher
{
    public class WatcherFolder
    {
        public string folderPath;
        public string nrCNPJ;

        private FileSystemWatcher watcher;

        public WatcherFolder(string nrCNPJ, string path)
        {
            this.nrCNPJ = nrCNPJ;
            folderPath = path;

            string pathCNPJ = Path.Combine(AlridexTray.AppTempPath, nrCNPJ);
            if (!Directory.Exists(pathCNPJ))
            {
                Directory.CreateDirectory(pathCNPJ);
            }

            watcher = new FileSystemWatcher();
            watcher.Path = path;
            watcher.IncludeSubdirectories = true;
            watcher.Filter = "*.*";
            watcher.Created += OnCreatedAsync;
            watcher.EnableRaisingEvents = true;
        }

        private async void OnCreatedAsync(object source, FileSystemEventArgs e)
        {
            FileInfo fileInf = new FileInfo(e.FullPath);
            try
            {
                if (await WaitForFile(fileInf))
                {
                    // 1048576 bytes is 1 MiB. The extension is trimmed and lower-cased, so a file
                    // named A.XML qualifies.
                    if (fileInf.Extension.Trim().ToLower() == ".xml" && fileInf.Length <= 1048576)
                    {
                        // Only the file name is kept from the relative path in e.Name, so files
                        // with the same name in different subfolders overwrite one another in the
                        // staging folder.
                        File.Copy(e.FullPath, Path.Combine(AlridexTray.AppTempPath, nrCNPJ, Path.GetFileName(e.Name)), true);
                    }
                }
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
            {
                // Nothing awaits this handler, so an exception here would end the program. A file or
                // folder that went away, a file being deleted, or a staged copy in use is not staged.
            }
        }

        public async Task<bool> WaitForFile(FileInfo file)
        {
            // Polls every 100 ms with no upper limit. The loop ends only when the file can be
            // opened exclusively or has disappeared.
            while (IsFileLocked(file))
            {
                if (!file.Exists)
                {
                    return false;
                }
                await Task.Delay(100);
            }
            // FileInfo caches Exists, so it is read afresh once the waiting stops.
            file.Refresh();
            return file.Exists;
        }

        public void Dispose()
        {
            watcher.Created -= OnCreatedAsync;
            watcher.Dispose();
        }

        public bool IsFileLocked(FileInfo file)
        {
            try
            {
                // A missing file counts as unlocked. This ends the wait loop, and the refreshed
                // Exists check then returns false.
                if (File.Exists(file.FullName))
                {
                    using (FileStream stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        stream.Close();
                    }
                }
            }
            catch (IOException)
            {
                // Any IOException is read as locked, not only a sharing violation.
                return true;
            }
            return false;
        }
    }
}
