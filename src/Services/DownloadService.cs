/*
 * Stores program media under a per-program folder in the user profile and downloads missing files
 * into it. The path helpers map a program GUID and a source file name to a fixed location.
 * QueueDownload checks that location and starts an HTTP download only when the file is absent or
 * empty. Unfinished downloads go into a shared list that WaitDownloadsToFinish awaits and then
 * clears. Content can be deleted per program or as a whole folder, and the whole folder is also
 * removed whenever an AccountResetMessage arrives.
 */
using CommunityToolkit.Mvvm.Messaging;
using PTM2.Messages;
using PTM2.Models;
using PTM2.Utils;

namespace PTM2.Services
{
    public class DownloadService : IRecipient<AccountResetMessage>
    {
        readonly HttpClient _client;
        /// <summary>
        /// Holds only downloads that were still running when queued; WaitDownloadsToFinish awaits
        /// and empties them together.
        /// </summary>
        readonly List<Task> _downloadTasks = new();

        public DownloadService(HttpClient client)
        {
            _client = client;
            
            // The messenger holds this recipient weakly, so registering does not by itself keep
            // the service alive.
            WeakReferenceMessenger.Default.Register(this);
        }

        public static string ContentPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "programs");

        public async Task WaitDownloadsToFinish()
        {
            if (_downloadTasks.Count > 0)
            {
                // DownloadTask catches every exception, so the downloads it starts finish without
                // faulting and WhenAll completes normally.
                await Task.WhenAll(_downloadTasks);
                _downloadTasks.Clear();
            }
        }

        public static string GetIconPath(string fileName, string programGuid)
        {
            // The file name is MD5-hashed and the extension is forced. For example, fileName
            // "a.jpg" with GUID "g1" gives <ContentPath>/g1/icon/<md5 of a.jpg>.png. The same name
            // always maps to the same path, which is how an earlier download is found again.
            return Path.Combine(Path.Combine(ContentPath, programGuid, "icon"), Crypto.HashMd5(fileName) + ".png");
        }

        public static string GetImagePath(string fileName, string programGuid)
        {
            return Path.Combine(Path.Combine(ContentPath, programGuid, "image"), Crypto.HashMd5(fileName) + ".png");
        }
        
        public static string GetVideoPath(string fileName, string programGuid)
        {
            return Path.Combine(Path.Combine(ContentPath, programGuid, "video"), Crypto.HashMd5(fileName) + ".mp4");
        }

        public static void DeleteProgramLocalContent(string programGuid)
        {
            if(Directory.Exists(Path.Combine(ContentPath, programGuid)))
            {
                Directory.Delete(Path.Combine(ContentPath, programGuid), true);
            }
        }

        public static void DeleteLocalContent()
        {
            if(Directory.Exists(ContentPath))
            {
                Directory.Delete(ContentPath, true);
            }          
        }

        /// <summary>
        /// Recursively logs the folder tree, indenting each entry with one Console tab per depth
        /// level; only the part of each path from its last '/' on is printed.
        /// </summary>
        public static void DEBUG_ListCacheFiles(string path, int level = 0)
        {
            if (!Directory.Exists(path))
                return;

            level++;

            foreach (var folder in Directory.GetDirectories(path))
            {
                for (int k = 0; k < level; k++) Console.Write('\t');

                DebugUtilities.DebugLog("+\t" + folder.Substring(folder.LastIndexOf('/')));

                DEBUG_ListCacheFiles(folder, level);
            }

            foreach (var file in Directory.GetFiles(path))
            {
                for (int k = 0; k < level; k++) Console.Write('\t');

                DebugUtilities.DebugLog(file.Substring(file.LastIndexOf('/')));
            }
        }

        public async Task DownloadVideoForExercise(PTExercise exercise, CancellationToken cancelToken)
        {
            if (exercise.Videos != null && exercise.Videos.Count > 0)
            {
                // Only the first video of the exercise is considered.
                string videoUrl = exercise.Videos[0].ResourceLink!;
                string videoIconUrl = exercise.Videos[0].IconLink!;

                if (!string.IsNullOrWhiteSpace(videoUrl) && !string.IsNullOrWhiteSpace(videoIconUrl))
                {
                    QueueDownload(videoUrl, videoIconUrl, cancelToken);

                    if (_downloadTasks.Count > 0)
                    {
                        // This awaits every pending download in the shared list, including ones
                        // other callers queued earlier.
                        await WaitDownloadsToFinish();
                    }
                }
            }
        }

        public void QueueDownload(string url, string fullFilePath, CancellationToken cancellationToken)
        {
            Task task = StartDownloadAndSaveFileIfNotExistsTask(url, fullFilePath, cancellationToken);

            // A task that is already complete (cancelled, or the file already present) is not
            // tracked, so WaitDownloadsToFinish has nothing to await for it.
            if (!task.IsCompleted)
                _downloadTasks.Add(task);
        }

        #region Helper Functions

        private Task StartDownloadAndSaveFileIfNotExistsTask(string url, string filePath, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return Task.CompletedTask;

            DebugUtilities.DebugLog("Checking " + filePath + "...");

            bool fileExists = true;

            try
            {
                FileStream fs = File.OpenRead(filePath);

                // A zero-length file counts as missing, so it is downloaded again; any failure to
                // open, such as a missing file or folder, also counts as missing.
                if (fs.Length == 0)
                    fileExists = false;

                fs.Close();
            }
            catch (Exception)
            {
                fileExists = false;
            }

            if (!fileExists && !cancellationToken.IsCancellationRequested)
            {
                DebugUtilities.DebugLog("File " + filePath + " does not exist. Begin download...");
                return DownloadTask(url, filePath, cancellationToken);
            }

            return Task.CompletedTask;
        }

        public async Task DownloadTask(string url, string fullFilePath, CancellationToken cancellationToken)
        {
            try
            {
                int seperation = fullFilePath.LastIndexOf('/');

                // Creates the parent folder by cutting the path at its last '/', so
                // .../programs/g1/video/h.mp4 becomes .../programs/g1/video. A path with no '/'
                // makes Remove throw, and the catch below logs that.
                Directory.CreateDirectory(fullFilePath.Remove(seperation, fullFilePath.Length - seperation));

                DebugUtilities.DebugLog($"Downloading {url} to {fullFilePath}...");

                var request = new HttpRequestMessage(HttpMethod.Get, url);
                HttpResponseMessage responce = await _client.SendAsync(request, cancellationToken);

                if (!responce.IsSuccessStatusCode)
                {
                    DebugUtilities.DebugLog($"Failed to download {url} ({responce.StatusCode})");
                    return;
                }

                byte[] data = await responce.Content.ReadAsByteArrayAsync();
                
                // If cancellation is requested after the body is read, any existing file is left
                // untouched.
                if (cancellationToken.IsCancellationRequested)
                    return;

                if (data.Length == 0)
                {
                    DebugUtilities.DebugLog("Failed to download data for " + fullFilePath + ".");
                    return;
                }

                if (File.Exists(fullFilePath))
                    File.Delete(fullFilePath);

                File.WriteAllBytes(fullFilePath, data);

                // If cancellation arrives during the write, the just-written file is removed.
                if (cancellationToken.IsCancellationRequested)
                {
                    DebugUtilities.DebugLog("Cancel requested.");
                    File.Delete(fullFilePath);
                }

                DebugUtilities.DebugLog($"Download of {fullFilePath} succeeded. Size: {data.Length} bytes.");
            }
            catch (Exception e)
            {
                DebugUtilities.DebugLog($"ERROR: {e.Message}\nFailed to load from {url} to {fullFilePath}.");
                return;
            }
        }
        #endregion
        public void Receive(AccountResetMessage message)
        {
            // Deletes the whole content folder. AccountManager.Reset has already deleted it before
            // sending this message, so the Directory.Exists check makes this call a no-op.
            DeleteLocalContent();
        }
    }
}
