/*
 * Writes periodic hidden backup copies of open documents into a TimeMachine folder under the user
 * folder. One AutoBackup exists per document serial number, held in a static table.
 * AcquireFromDocId creates it, and it then hooks RhinoApp.Idle. On idle it writes a copy once the
 * configured interval has passed, if the document is modified and new objects have appeared since
 * the last write. Backup names combine the source file name, a hash of its full path and a
 * progressive number, and SearchForBackups uses that to find earlier backups of a file. After each
 * write the oldest surplus backup is deleted and the folder is trimmed to the size limit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;


namespace IxdeTo
{
    public class AutoBackup
    {
        private const string FileExtension = ".jbk";
        private const string FolderName = "TimeMachine";
        private const int HashLength = 16;
        private const int SuffixLength = 3;

        /// <summary>
        /// Length of everything after the base name: underscore, 16 hash chars, space, 3 suffix
        /// chars and ".jbk", so 1 + 16 + 1 + 3 + 4 = 25.
        /// </summary>
        private static int s_backupFileAdditionalInfoLength = SuffixLength + 1 + HashLength + 1 + FileExtension.Length;
        private readonly uint m_docId;

        /// <summary>
        /// Time since the last write attempt or reset, compared with the interval on each idle
        /// call.
        /// </summary>
        private Stopwatch m_stopwatch = new Stopwatch();

        /// <summary>
        /// Progressive used for the next backup name; it starts one past the highest on disk and
        /// rises after each successful write.
        /// </summary>
        private int m_currentProgressive;

        private string m_originalFilename = "";
        public string OriginalFilename
        {
            get { return m_originalFilename; }
            set { m_originalFilename = value; }
        }

        /// <summary>
        /// NextRuntimeSerialNumber at the last write or reset; a larger current value means objects
        /// were created since then.
        /// </summary>
        private uint m_lastObjectRuntimeId;
        
        /// <summary>
        /// Keyed by document serial number.
        /// </summary>
        static Dictionary<uint, AutoBackup> s_backups = new Dictionary<uint, AutoBackup>();

        /// <summary>
        /// An existing instance is returned unchanged, so filePath matters only on first creation.
        /// </summary>
        public static AutoBackup AcquireFromDocId(uint docId, string filePath)
        {
            if (!s_backups.ContainsKey(docId))
            {
                s_backups[docId] = new AutoBackup(docId, filePath);
            }
            return s_backups[docId];
        }
        
        public static AutoBackup GetFromDocId(uint docId) 
        { 
            if (s_backups.ContainsKey(docId))
                return s_backups[docId]; 
            return null;
        }

        private AutoBackup(uint docId, string filename) 
        {
            m_docId = docId;
            m_originalFilename = filename;
            m_currentProgressive = GetCurrentProgressive();
            m_lastObjectRuntimeId = RhinoObject.NextRuntimeSerialNumber;
            m_stopwatch.Start();
            // The instance stays subscribed to Idle until Stop, and that subscription keeps it
            // running.
            RhinoApp.Idle += IdleAutoBackup;
        }

        internal void ResetTimer()
        {
            // Removing the handler before adding it leaves exactly one Idle subscription, even
            // after an earlier Stop.
            RhinoApp.Idle -= IdleAutoBackup;
            m_stopwatch.Restart();
            // A new baseline, so objects that existed at the save no longer count as new.
            m_lastObjectRuntimeId = RhinoObject.NextRuntimeSerialNumber;
            RhinoApp.Idle += IdleAutoBackup;
        }

        internal void Stop()
        {
            RhinoApp.Idle -= IdleAutoBackup;
            m_stopwatch.Stop();
            // Removing the entry lets the next AcquireFromDocId for this id build a fresh
            // instance.
            s_backups.Remove(m_docId);
        }

        int GetCurrentProgressive()
        {
            Dictionary<int, string> backups = SearchForBackups(m_originalFilename);
            int maxIndex = 0;
            foreach (int index in backups.Keys)
            {
                if (index > maxIndex)
                    maxIndex = index;
            }
            // Highest progressive found plus one: 1 when there are no backups, 5 when backups 2
            // and 4 exist.
            return maxIndex + 1;
        }

        public static bool DecomposeBackupFileName(string fullFileName, out string fileName, out string hash, out string suffix)
        {
            fileName = "";
            hash = "";
            suffix = "";

            int subPosPointer = fullFileName.LastIndexOf('_');
            if (fullFileName.Substring(subPosPointer).Length != s_backupFileAdditionalInfoLength)
                return false;

            // For "Chair" + "_" + 16 hash chars + " " + 3 suffix chars + ".jbk", the length is 30
            // and the offset is 5. The hash starts at index 6 and the suffix at 5 + 16 + 2 = 23.
            int offset = fullFileName.Length - s_backupFileAdditionalInfoLength;
            fileName = fullFileName.Substring(0, offset);
            hash = fullFileName.Substring(fileName.Length + 1, HashLength);
            suffix = fullFileName.Substring(fileName.Length + HashLength + 2, SuffixLength);
            return true;
        }

        private string ComposeBackupFileName()
        {
            string filename = Path.GetFileNameWithoutExtension(m_originalFilename);
            string hash = GetFilePathHash(m_originalFilename);
            string progressive = Utility.GetProgressiveString(m_currentProgressive);
            // A space, not an underscore, sits before the progressive, so the last underscore
            // stays the one before the hash, provided the progressive string contains none.
            return filename + "_" + hash + " " + progressive + FileExtension;
        }

        public static Dictionary<int, string> SearchForBackups(string filePath)
        {
            Dictionary<int, string> candidates = new Dictionary<int, string>();
            try
            {
                var fileinfo = new FileInfo(filePath);
                int indexToCut = fileinfo.Name.Length - fileinfo.Extension.Length;
                // The base name is used as a prefix wildcard, which can also match other files
                // starting with the same text; the hash check below filters those out.
                string filename = fileinfo.Name.Substring(0, indexToCut);
                string folderPath = Utility.AcquireDirFromUserFolder(FolderName, true);
                var files = Directory.EnumerateFiles(folderPath, filename + "*" + FileExtension);
                foreach (string file in files)
                {
                    bool res = DecomposeBackupFileName(Path.GetFileName(file), out var backupid, out var origHash, out var suffixProgr);
                    if (!res)
                        continue;
                    int pro = Utility.GetProgressiveFromString(suffixProgr);
                    // Suffixes that GetProgressiveFromString returns -1 for are skipped.
                    if (pro == -1)
                        continue;
                    string currHash = GetFilePathHash(filePath);
                    // Matching hashes tie a backup to this exact full path, so files with the same
                    // name in different folders keep separate backups.
                    if (origHash == currHash)
                        candidates.Add(pro, file);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and any candidates gathered before it are returned.
                Logger.Error("Error searching for other backups: " + ex.Message + "\n" + ex.StackTrace);
            }
            return candidates;
        }

        static private long GetOccupiedSize()
        {
            long size = 0;
            string folderPath = Utility.AcquireDirFromUserFolder(FolderName, true);
            DirectoryInfo dir = new DirectoryInfo(folderPath);
            // Counts every .jbk file in the folder, so backups of all documents share one size
            // budget.
            foreach (var file in dir.EnumerateFiles("*" + FileExtension, SearchOption.TopDirectoryOnly))
            {
                size += file.Length;
            }
            return size;

        }
        static private void CheckOccupiedSize()
        {
            // AutoBackupMaxStorage is in gigabytes: a setting of 2 gives 2 × 1024³ = 2147483648
            // bytes.
            double maxSize = NodeSettings.AutoBackupMaxStorage * 1024.0 * 1024.0 * 1024.0; // GB
            long totSize = GetOccupiedSize();
            if (totSize < maxSize)
                return;

            string folderPath = Utility.AcquireDirFromUserFolder(FolderName, true);
            DirectoryInfo dir = new DirectoryInfo(folderPath);

            var files = new List<FileInfo>(dir.EnumerateFiles("*" + FileExtension, SearchOption.TopDirectoryOnly));
            // The list is sorted by most recent access first, so the least recently accessed file
            // is at the end and is deleted first.
            files.Sort((FileInfo a, FileInfo b) => { return -a.LastAccessTime.CompareTo(b.LastAccessTime); });

            while (totSize > maxSize)
            {
                FileInfo fileToRemove = files[files.Count - 1];
                files.RemoveAt(files.Count - 1);
                totSize -= fileToRemove.Length; 
                fileToRemove.Delete();
            }
        }

        private static string GetFilePathHash(string filePath)
        {
            UTF8Encoding encoder = new UTF8Encoding();
            byte[] hashBytes = SHA1.Create().ComputeHash(encoder.GetBytes(filePath));
            // SHA-1 of the UTF-8 path, as uppercase hex without dashes, cut to its first 16
            // characters.
            return BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, HashLength);
        }

        string GetCurrentBackupFilePath()
        {
            string folderPath = Utility.AcquireDirFromUserFolder(FolderName, true);
            string fileName = ComposeBackupFileName();
            return Path.Combine(folderPath, fileName);
        }

        private void IdleAutoBackup(object sender, EventArgs e)
        {
            // The interval is in minutes, so 10 gives 600 seconds. A value of 0 disables backups,
            // and the stopwatch is then never restarted.
            int maxSeconds = NodeSettings.AutoBackupInterval * 60;
            if (NodeSettings.AutoBackupInterval == 0)
                return;

            if (m_stopwatch.Elapsed.TotalSeconds <= maxSeconds)
                return;

            FileWriteOptions options = new FileWriteOptions();
            options.SuppressDialogBoxes = true;
            options.WriteUserData = true;
            // With UpdateDocumentPath false, the document keeps its own file path instead of
            // switching to the backup.
            options.UpdateDocumentPath = false;

            string filepath = GetCurrentBackupFilePath();

            RhinoDoc doc = Utility.GetDocFromId(m_docId);
            if (doc == null)
                return;
            FileInfo fileInfo = new FileInfo(m_originalFilename);
            bool newObject = RhinoObject.NextRuntimeSerialNumber > m_lastObjectRuntimeId;
            // A write needs all four conditions; otherwise only the stopwatch is restarted below.
            if (doc.Modified && newObject && !doc.IsReadOnly && !fileInfo.IsReadOnly)
            {
                try
                {
                    bool res = doc.Write3dmFile(filepath, options);
                    if (!res)
                    {
                        Logger.Error("Failed to write autosave backup file");
                        // let's say try to fxi the error by stating the time
                        m_stopwatch.Restart();
                        // The method returns without raising the progressive, so the next attempt
                        // reuses the same name.
                        return;
                    }
                    File.SetAttributes(filepath, FileAttributes.Hidden);
                    m_currentProgressive++;
                    m_lastObjectRuntimeId = RhinoObject.NextRuntimeSerialNumber;

                    // Now Check for Max number of backups
                    Dictionary<int, string> backups = SearchForBackups(m_originalFilename);
                    // At most one backup, the one with the lowest progressive, is deleted per
                    // write.
                    if(backups.Count > NodeSettings.AutoBackupMaxSaved)
                    {
                        // The search starts at m_currentProgressive, which is above every
                        // progressive this instance has written.
                        int minIndex = m_currentProgressive;
                        foreach(int index in backups.Keys)
                        {
                            if(index < minIndex)
                                minIndex = index;
                        }
                        File.Delete(backups[minIndex]);
                    }

                    // Now Check for Size
                    CheckOccupiedSize();
                }
                catch(Exception ex)
                {
                    Logger.Error("Error autosaving backup: " + ex.Message + "\n" + ex.StackTrace);
                }
            }
            // This restart is reached both after a write and when nothing qualified, so the next
            // attempt always waits a full interval.
            m_stopwatch.Restart();
        }
    }
}
