/*
 * Watches a base directory by polling it. Open creates the handled and failed subfolders and
 * starts a one-shot timer. On each tick CheckForFiles reads every matching file, strips any byte
 * order mark, passes the bytes to OnNext and the path to the next handler, then moves the file
 * into the handled folder. A failure moves the current file into the failed folder and reports it
 * through OnError. The timer is re-armed only at the end of each pass, so passes do not overlap
 * and the interval counts from the end of the previous pass.
 */
using System;
using System.IO;
using System.Threading;
using System.Linq;

namespace CalbeTor.Connections.Directory
{
    public class DirectoryPollConnection : DeviceConnection
    {
        /// <summary>
        /// One-shot timer that is null whenever polling is not running; IsConnected reports exactly
        /// that.
        /// </summary>
        private Timer _pollTimer;
        private DirectoryInfo _baseDir;
        private DirectoryInfo _errorFolder;
        private DirectoryInfo _handledFolder;
        private int _pollIntervalMs;
        /// <summary>
        /// Target for outgoing data; while it is unset, Send does nothing.
        /// </summary>
        private Action<byte[]> _sendHandler;
        private Action<string> _nextHandler;
        /// <summary>
        /// Zero turns off pruning of the handled folder, and negative inputs are clamped to zero.
        /// </summary>
        private int _handledMaxCount;

        public override bool IsConnected => _pollTimer != null;
        public string SearchPattern { get; private set; }

        public DirectoryInfo HandledFolder => _handledFolder;
        public DirectoryInfo FailedFolder => _errorFolder;
        public int MaxHandleCount => _handledMaxCount;

        /// <summary>
        /// The base directory must be assigned before the folder setters run, because they combine
        /// names with its full path. An interval below one second is raised to 1, so 0 becomes 1000
        /// ms.
        /// </summary>
        public DirectoryPollConnection(string baseDir, string handledFolderName, string failedFolderName, string searchPattern = "*.*", int pollIntervalSec = 10, int handledMaxCount = 0)
        {
            if (string.IsNullOrEmpty(searchPattern))
            {
                throw new ArgumentException("searchPattern");
            }
            SearchPattern = searchPattern;
            this._baseDir = new DirectoryInfo(baseDir ?? throw new ArgumentException("baseDir"));
            handledFolderName = handledFolderName ?? throw new ArgumentException("handledFolderName");
            failedFolderName = failedFolderName ?? throw new ArgumentException("failedFolderName");

            if (!this._baseDir.Exists)
            {
                throw new DirectoryNotFoundException($"{baseDir} does not exist");
            }

            ChangeHandledFolder(handledFolderName);
            ChangeFailedFolder(failedFolderName);
            ChangeHandledMaxCount(handledMaxCount);

            if (pollIntervalSec < 1)
            {
                pollIntervalSec = 1;
            }
            _pollIntervalMs = pollIntervalSec * 1000;
        }

        public void SetSendHandler(Action<byte[]> sendHandler)
        {
            _sendHandler = sendHandler;
        }

        public void SetNextHandler(Action<string> nextHandler)
        {
            _nextHandler = nextHandler;
        }

        /// <summary>
        /// The name must be non-empty, free of invalid path characters and relative. It is resolved
        /// under the base directory, but the folder is only created later, in Open.
        /// </summary>
        public void ChangeHandledFolder(string handledFolderName)
        {
            DemandValidFolderName(handledFolderName, nameof(handledFolderName));
            if (Path.IsPathRooted(handledFolderName))
            {
                throw new ArgumentException($"'{nameof(handledFolderName)}' must be a relative folder to basedir");
            }
            _handledFolder = new DirectoryInfo(Path.Combine(this._baseDir.FullName, handledFolderName));
        }

        public void ChangeFailedFolder(string failedFolderName)
        {
            DemandValidFolderName(failedFolderName, nameof(failedFolderName));
            if (Path.IsPathRooted(failedFolderName))
            {
                throw new ArgumentException($"'{nameof(failedFolderName)}' must be a relative folder to basedir");
            }
            _errorFolder = new DirectoryInfo(Path.Combine(this._baseDir.FullName, failedFolderName));
        }

        public void ChangeHandledMaxCount(int count)
        {
            _handledMaxCount = count;
            if (_handledMaxCount < 0)
            {
                _handledMaxCount = 0;
            }
        }

        /// <summary>
        /// The timer is disabled before it is disposed. Nulling it makes IsConnected false and
        /// leaves the finally block of a running pass with no timer to re-arm.
        /// </summary>
        public override void Close()
        {
            _pollTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _pollTimer.Dispose();
            _pollTimer = null;
        }

        public override void Open()
        {
            if (!_baseDir.Exists)
            {
                throw new DirectoryNotFoundException($"{_baseDir.FullName} does not exist");
            }

            if (!_handledFolder.Exists)
            {
                _handledFolder.Create();
            }

            if (!_errorFolder.Exists)
            {
                _errorFolder.Create();
            }

            // The first pass starts one second after Open. A period of Timeout.Infinite makes the
            // timer fire once; CheckForFiles re-arms it.
            _pollTimer = new Timer((x) => CheckForFiles(), null, 1000, Timeout.Infinite);
        }

        public override void Send(byte[] data)
        {
            _sendHandler?.Invoke(data);
        }

        protected override void OnDispose()
        {
            base.OnDispose();
            _sendHandler = null;
            _nextHandler = null;
        }

        /// <summary>
        /// Processes the files one at a time in the order GetFiles returns them. The first
        /// exception ends the pass, and any remaining files wait for the next poll.
        /// </summary>
        private void CheckForFiles()
        {
            // Tracks the file being processed so the catch block knows which file to move into the
            // failed folder.
            FileInfo file = null;
            try
            {
                if (string.IsNullOrEmpty(SearchPattern))
                {
                    throw new Exception("FileFilter cannot be empty");
                }

                foreach (FileInfo thisFile in _baseDir.GetFiles(SearchPattern))
                {
                    file = thisFile;
                    // Files whose names start with "worklist", in any letter case, are skipped and
                    // left in the base directory.
                    if (thisFile.Name.StartsWith("worklist", StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    byte[] data = File.ReadAllBytes(thisFile.FullName);

                    data = BOM.CleanByteOrderMarks(data);

                    OnNext(data);

                    // The handler receives the file's original full path, because the move to the
                    // handled folder happens only after the handler returns.
                    _nextHandler?.Invoke(thisFile.FullName);

                    if (thisFile.Exists)
                    {
                        // If the handled folder already holds a file with this name, SafeMoveTo
                        // picks a numbered name instead of overwriting it.
                        thisFile.SafeMoveTo(Path.Combine(_handledFolder.FullName, thisFile.Name));
                    }

                    // Pruning runs after each processed file, and each call deletes at most one
                    // file.
                    if (_handledMaxCount > 0)
                    {
                        RotateFiles();
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
                if (file != null && file.Exists)
                {
                    file.SafeMoveTo(Path.Combine(_errorFolder.FullName, file.Name));
                }
                // Errors are reported after the file is moved, so OnError sees the file already in
                // the failed folder.
                OnError(e);
            }
            finally
            {
                // Re-arm for the next poll unless Close has already nulled or disposed the timer.
                try
                {
                    // The null-conditional covers the timer having been nulled by Close, and the
                    // catch covers a dispose that happens between the check and the call.
                    _pollTimer?.Change(_pollIntervalMs, Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        /// <summary>
        /// Deletes the handled file with the earliest creation time once the folder holds more
        /// files than the limit. For example, with a limit of 5 and 6 files, one file is deleted
        /// and 5 remain. Any exception propagates to CheckForFiles.
        /// </summary>
        private void RotateFiles()
        {
            try
            {
                if (_handledFolder.GetFiles().Count() > _handledMaxCount)
                {
                    FileInfo oldestFile = _handledFolder.GetFiles().OrderBy(x => x.CreationTime).FirstOrDefault();
                    if (oldestFile != null)
                    {
                        oldestFile.Delete();
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Throws for a null or empty name, or for a name containing any character from
        /// Path.GetInvalidPathChars. The exception names forParameter when it is given.
        /// </summary>
        private void DemandValidFolderName(string foldername, string forParameter)
        {
            if (string.IsNullOrEmpty(foldername))
            {
                throw new ArgumentException(forParameter ?? nameof(foldername));
            }

            foreach (char c in Path.GetInvalidPathChars())
            {
                if (foldername.Contains(c))
                {
                    throw new ArgumentException("Invalid path character", forParameter ?? nameof(foldername));
                }
            }
        }
    }
}
