// System Inclusions
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;

// For Message Boxes
using System.Windows.Forms;

// For Programming With XML
using System.Xml;

//For File/Folder Security
using System.Security.AccessControl;
using System.Security.Principal;

namespace CopyProject_CS
{
    /// <summary>
    /// Gathers the file-system work of the copy tool: locking a project with a side file, probing
    /// write access, free space and folder identity, recursive copy and byte-level verification of
    /// folder trees, reading and rewriting the per-version entries of a project's XML file, and ACL
    /// and volume queries. Instance members need the MainForm for progress reports and hold the
    /// lock state, while the static helpers need no instance.
    /// </summary>
    class FileSystemAccessor
    {
        /// <summary>
        /// Gets the name of each file copied or verified through Invoke of its m_UpdateString
        /// delegate, so a null form makes CopyDirectory and VerifyingFileCopy throw at their first
        /// file.
        /// </summary>
        private MainForm m_form;
        /// <summary>
        /// This field and lockFile are set by LockTKSProject and read by UnLockTKSProject, so one
        /// instance holds at most one lock; a second LockTKSProject call replaces both fields and
        /// the earlier stream is no longer reachable from here.
        /// </summary>
        FileStream fileStream = null;
        string lockFile = null;
        /// <summary>
        /// Each member names one project-file layout; GetEntryValues turns it into the XPath of
        /// that layout's Connect_ and Database_ text nodes.
        /// </summary>
        enum TKSVersion
        {
            TKS74 = 1,
            TKS81 = 2,
            TKS82 = 3,
            TKS83 = 4,
            TKS84 = 5,
        }
        /// <summary>
        /// Ordered from "84" down to "74", so GetSrcDatabaseInfo probes the "84" layout first and
        /// the first layout that reads successfully wins.
        /// </summary>
        private static string[] versionList = new string[]{"84","83","82","81","74"};
        /// <summary>
        /// Static and shared by all instances; filled by InitVersionMap, which both the constructor
        /// and the static GetSrcDatabaseInfo call because the static method can run before any
        /// instance exists.
        /// </summary>
        private static Dictionary<string,TKSVersion> versionMap = new Dictionary<string, TKSVersion>();

        /// <summary>
        /// CheckDirectorySecurity compares this, ignoring case, with "&lt;identity&gt;
        /// &lt;rights&gt;" of each access rule, so it matches only a rule whose identity prints as
        /// Everyone and whose rights print exactly as FullControl.
        /// </summary>
        private static string requiredAccessRight = "everyone fullcontrol";

        #region Network Mapped Drive
        [DllImport("Kernel32", EntryPoint="GetDiskFreeSpace")]
        public static extern bool GetDiskFreeSpace([MarshalAs(UnmanagedType.LPStr)] StringBuilder lpszPath,
           ref int secPerCluster, ref int bytesPerSecond, ref int numberOfFreeClusters, ref int totalNumberClusters);

        /// <summary>
        /// Used by CheckFreeDisk; the three counts come back in bytes.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetDiskFreeSpaceEx")]
        public static extern int GetDiskFreeSpaceEx(string lpDirectoryName, ref long lpFreeBytesAvailable, 
                ref long lpTotalNumberOfBytes, ref long lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Used by GetFileSystemOfDrive with a null volume-name buffer and a 256-character buffer
        /// for the file-system name.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GetVolumeInformation(string RootPathName,
        StringBuilder VolumeNameBuffer, int VolumeNameSize, out uint VolumeSerialNumber,
        out uint MaximumComponentLength, out uint FileSystemFlags, StringBuilder FileSystemNameBuffer,
        int nFileSystemNameSize);
        
        protected const int NO_ERROR = 0;
        protected const int ERROR_MORE_DATA = 234;
        protected const int ERROR_NOT_CONNECTED = 2250;
        protected const int UNIVERSAL_NAME_INFO_LEVEL = 1;

        /// <summary>
        /// Matches the native layout of a single string pointer; the API writes the string itself
        /// after this pointer in the same buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct UNIVERSAL_NAME_INFO
        {
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpUniversalName;
        }

        /// <summary>
        /// The ref-struct overload is used for the first call, whose one-pointer buffer is usually
        /// too small; the IntPtr overload then fills an unmanaged buffer big enough for the pointer
        /// plus the string.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        static extern int WNetGetUniversalName(string lpLocalPath, Int32 dwInfoLevel,
            ref UNIVERSAL_NAME_INFO lpBuffer, ref Int32 lpBufferSize);

        [DllImport("mpr", CharSet = CharSet.Auto)]
        protected static extern int WNetGetUniversalName(string lpLocalPath,
            int dwInfoLevel, IntPtr lpBuffer, ref int lpBufferSize);

        /// <summary>
        /// Turns a path on a mapped drive into its UNC form, or returns null. The first call
        /// usually fails with ERROR_MORE_DATA and writes the required byte count into size; the
        /// second call then passes an unmanaged buffer of exactly that size.
        /// </summary>
        public string GetUNCPath(string mappedDrive)
        {
            UNIVERSAL_NAME_INFO ui = new UNIVERSAL_NAME_INFO();

            int apicall = 0;
            // size is both the capacity passed in and, after a too-small call, the required length
            // the API writes back.
            int size = Marshal.SizeOf(ui);

            apicall = WNetGetUniversalName(mappedDrive, UNIVERSAL_NAME_INFO_LEVEL, ref ui, ref size);
            // If the first call already succeeds, ui was filled directly and the switch below
            // returns it without a second call.
            if (ERROR_MORE_DATA == apicall)
            {
                //Allocate memory where the structure is to be copied to
                //creating a pointer to the buffer/memory
                IntPtr ptr = Marshal.AllocHGlobal(size);
                try
                {
                    apicall = WNetGetUniversalName(mappedDrive, UNIVERSAL_NAME_INFO_LEVEL, ptr, ref size);

                    //Read the UNC from the API output as a 
                    //structure allocated from the pointer
                    if (apicall == NO_ERROR)
                    {
                        // PtrToStructure copies the LPTStr into a managed string, so the result
                        // stays valid after FreeHGlobal runs in finally.
                        ui = (UNIVERSAL_NAME_INFO)Marshal.PtrToStructure(ptr, typeof(UNIVERSAL_NAME_INFO));
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
            // Every status other than NO_ERROR, including ERROR_NOT_CONNECTED and a failed second
            // call, ends in the null return, so callers must handle null.
            switch (apicall)
            {
                case NO_ERROR:
                    return ui.lpUniversalName;
                case ERROR_NOT_CONNECTED:
                    break;
                default:
                // Fail
                   break;
            }
            return null;
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The form is kept for the progress callbacks made during copy and verification.
        /// </summary>
        public FileSystemAccessor(MainForm form)
        {
            m_form = form;
            InitVersionMap();
        }

        /// <summary>
        /// Assigns through the indexer, so repeated calls from the constructor and from
        /// GetSrcDatabaseInfo overwrite the same five keys instead of throwing on duplicates.
        /// </summary>
        private static void InitVersionMap()
        {
            versionMap[versionList[0]]=TKSVersion.TKS84;
            versionMap[versionList[1]]=TKSVersion.TKS83;
            versionMap[versionList[2]]=TKSVersion.TKS82;
            versionMap[versionList[3]]=TKSVersion.TKS81;
            versionMap[versionList[4]]=TKSVersion.TKS74;
        }
        #endregion
        /// <summary>
        /// Marks a project as in use by holding a one-byte range lock on a side file named path
        /// plus ".~lk", created if absent. The stream stays open in fileStream until
        /// UnLockTKSProject is called; when the lock fails, the exception reaches the caller.
        /// </summary>
        public void LockTKSProject(string path)
        {
            // CheckIfLockFileExists looks for this same suffix and CopyDirectory skips it, so lock
            // files are never copied along with a project.
            lockFile = path + ".~lk";
            // FileShare.ReadWrite lets other processes open the file. Only the byte-range Lock
            // below excludes them, and it throws, after closing the stream, if another holder
            // already has the lock.
            fileStream = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                // Only the first byte is locked; two processes reaching this line for the same
                // file cannot both hold it, and the second gets an IOException.
                fileStream.Lock(0, 1);
                Console.WriteLine("The specified part of file has been locked.");
            }
            catch (Exception error)
            {
                Console.WriteLine(error.GetType().Name + ": " +
                    "The specified part of file is already locked.");
                // Closing before the rethrow releases the handle, but fileStream and lockFile keep
                // the values of the failed attempt.
                fileStream.Close();
                throw error;
            }
        }

        /// <summary>
        /// Unlocks, closes and deletes the side file only when lockFile names an existing file;
        /// before any LockTKSProject call lockFile is null, File.Exists returns false and only the
        /// message is written. Errors, such as unlocking a range this stream does not hold, are
        /// logged and swallowed.
        /// </summary>
        public void UnLockTKSProject()
        {
            try
            {
                if (File.Exists(lockFile))
                {
                    fileStream.Unlock(0, 1);
                    fileStream.Close();
                    File.Delete(lockFile);
                }
                Console.WriteLine("The specified part of file has been unlocked.");
            }
            catch (Exception error)
            {
                Console.WriteLine(error.GetType().Name + ": " +
                    "The specified part of file is not locked by the current process.");
            }
        }

        /// <summary>
        /// Tells whether two paths reach the same folder, for example a mapped drive and its UNC
        /// path, by creating a file with a fresh GUID name in dirA and looking for it under dirB.
        /// Any exception, such as no write access to dirA, gives false, so false means the paths
        /// were not shown to be the same.
        /// </summary>
        public bool CheckIfDirectoriesAreSameLocation(string dirA, string dirB)
        {
            bool ret = false;
            try
            {
                string tmpFile = Guid.NewGuid().ToString() + ".tmp";

                FileInfo f1 = new FileInfo(System.IO.Path.Combine(dirA, tmpFile));
                FileStream fsourceA = f1.Create();

                if (File.Exists(System.IO.Path.Combine(dirB, tmpFile)))
                {
                    ret = true;
                }
                else
                {
                    ret = false;
                }

                // On the normal path the probe file is closed and deleted before the result is
                // returned.
                if (f1.Exists)
                {
                    fsourceA.Close();
                    f1.Delete();
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("CheckIfDirectoriesAreSameLocation Error: {0}", error.ToString());
            }

            return ret;
        }

        /// <summary>
        /// Probes write access by creating and deleting srcDir + "1.~t". The name is appended
        /// directly, so srcDir should end with a separator: "D:\Proj\" probes "D:\Proj\1.~t", while
        /// "D:\Proj" probes "D:\Proj1.~t" in D:\. Any exception during create or delete returns
        /// false.
        /// </summary>
        public bool CheckWritePermissionsOnPath(string srcDir)
        {
            string tmpFile = srcDir +"1.~t";

            try
            {
                FileInfo f1 = new FileInfo(tmpFile);
                FileStream fsourceA = f1.Create();
                if (f1.Exists)
                {
                    fsourceA.Close();
                    f1.Delete();
                }
            }
            catch (Exception securityEx)
            {
                Console.WriteLine("The copy failed: {0}", securityEx.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Scans only the top level of directory for a file whose lowercased name contains ".~lk"
        /// anywhere, so "a.~lk" and "a.~LK.txt" both count. Subfolders are not searched, and a
        /// missing or unreadable directory returns false.
        /// </summary>
        public static bool CheckIfLockFileExists(string directory)
        {
            try
            {
                string fileName;
                string[] entries = Directory.GetFileSystemEntries(directory);
                foreach (string entry in entries)
                {
                    if (!Directory.Exists(entry))
                    {
                        fileName = System.IO.Path.GetFileName(entry);
                        if (fileName.ToLower().IndexOf(".~lk") != -1)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the total free bytes on the volume that holds directory, not the bytes available
        /// to the calling user, which quotas can make smaller. The API's status is not read; the
        /// three variables start at 0.
        /// </summary>
        public static long CheckFreeDisk(string directory)
        {
            long lpFreeBytesAvailable = 0;
            long lpTotalNumberOfBytes = 0;
            long lpTotalNumberOfFreeBytes = 0;

            GetDiskFreeSpaceEx(directory,
                ref lpFreeBytesAvailable, ref lpTotalNumberOfBytes,
                   ref lpTotalNumberOfFreeBytes);
            Console.WriteLine("{0}\t{1}\t{2}\t{3}",
            directory, lpFreeBytesAvailable, lpTotalNumberOfBytes,
               lpTotalNumberOfFreeBytes);

            return lpTotalNumberOfFreeBytes;
        }

        #region File/Folder IO Method
        /// <summary>
        /// With ignoreErrors false, a missing file is skipped but any other failure, such as access
        /// denied, propagates; with true, every exception from File.Delete is swallowed.
        /// </summary>
        public static void DeleteFile(string path, bool ignoreErrors)
        {
            if (ignoreErrors == false)
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            else
            {
                if (ignoreErrors == true)
                {
                    try
                    {
                        File.Delete(path);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    return;
                }
            }
        }
        /// <summary>
        /// Follows the same rule as DeleteFile for a recursive delete of dir and everything under
        /// it; with ignoreErrors true, a partial delete can leave part of the tree behind without
        /// any sign.
        /// </summary>
        public static void DeleteDirectory(string dir, bool ignoreErrors)
        {
            if (ignoreErrors == false)
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
            else
            {
                if (ignoreErrors == true)
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true or throws; the catch only rethrows, so false is never returned, and with
        /// overwrite false an existing dstFile causes an IOException.
        /// </summary>
        public bool CopyFile(string srcFile, string dstFile, bool overwrite)
        {
            try
            {
                File.Copy(srcFile, dstFile, overwrite);
                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Copies a project folder tree without its .mdf and .ldf files; the IncludeDBFiles variant
        /// below copies them as well.
        /// </summary>
        public bool CopyFilesFromSrcToDst(string srcDir, string dstDir)
        {
            return this.CopyDirectory(srcDir, dstDir, false);
        }

        public bool CopyFilesFromSrcToDstIncludeDBFiles(string srcDir, string dstDir)
        {
            return CopyDirectory(srcDir, dstDir, true);
        }

        /// <summary>
        /// Copies srcDir into dstDir recursively, creating dstDir when needed. Lock files
        /// (extension ~lk) are always skipped, and .mdf and .ldf files are skipped unless
        /// isNeedCopyDbFiles is set; the extension checks ignore case. After each copied file the
        /// form's progress delegate runs with the file name, and BreakController.BreakSign is
        /// checked.
        /// </summary>
        public bool CopyDirectory(string srcDir, string dstDir, bool isNeedCopyDbFiles)
        {

            // A trailing separator is added so that later dstDir + name concatenations land inside
            // the folder: "E:\Out" becomes "E:\Out\", and "a.txt" then goes to "E:\Out\a.txt". An
            // empty dstDir makes this index throw.
            if (dstDir[dstDir.Length - 1] != Path.DirectorySeparatorChar)
                dstDir += Path.DirectorySeparatorChar;
            if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
            // The listing happens before the try, so a missing srcDir throws without the cleanup
            // below, after dstDir has already been created.
            string[] fileSystemEntries = Directory.GetFileSystemEntries(srcDir);

            try
            {
                string fileName;
                string fileExtension;
                foreach (string entry in fileSystemEntries)
                {
                    if (Directory.Exists(entry))
                    {
                            // Each nested call has its own try, so a failure deep in the tree
                            // deletes that level's destination and rethrows, and each enclosing
                            // level then deletes its own destination, removing the whole copied
                            // tree.
                            CopyDirectory(entry, dstDir + Path.GetFileName(entry), isNeedCopyDbFiles);
                    }
                    else
                    {
                        fileName = Path.GetFileName(entry);
                        // The extension is the text after the last dot, so "proj.data.MDF" gives
                        // "MDF" and a name without a dot gives an empty string.
                        fileExtension = this.GetFileExtension(fileName);
                        if (fileExtension != null && fileExtension.ToLower() == "~lk")
                            continue;

                        if ((!isNeedCopyDbFiles) && (fileExtension != null && fileExtension.ToLower() == "mdf")) 
                            continue;

                        if ((!isNeedCopyDbFiles) && (fileExtension != null && fileExtension.ToLower() == "ldf"))
                            continue;


                        // Existing destination files are overwritten.
                        File.Copy(entry, dstDir + fileName, true);
                        // Control.Invoke runs the delegate on the form's thread and waits for it,
                        // so this loop blocks until the UI has handled each update.
                        m_form.Invoke(m_form.m_UpdateString, fileName);
                        Console.WriteLine("breaksign: {0}", BreakController.BreakSign);
                        // Stopping here leaves only this folder's loop and still returns true; an
                        // enclosing call keeps going until it copies its next file and sees the
                        // flag itself, and the files already copied stay in place.
                        if (BreakController.BreakSign)
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception copyDirectoryEx)
            {
                Console.WriteLine("The copy failed: {0}", copyDirectoryEx.ToString());
                // The recursive delete removes everything under dstDir, including files that were
                // there before this copy started.
                if (Directory.Exists(dstDir))
                {
                    Directory.Delete(dstDir, true);
                }
                throw;
            }
            
            return true;
        }

        /// <summary>
        /// Performs the same copy as the three-argument overload, with two differences at this
        /// level: a file whose name equals filter, ignoring case, is skipped, and a break throws
        /// BreakException. Subfolders are copied through the three-argument overload.
        /// </summary>
        public bool CopyDirectory(string srcDir, string dstDir, string filter,
            bool isNeedCopyDbFiles)
        {
            if (dstDir[dstDir.Length - 1] != Path.DirectorySeparatorChar)
                dstDir += Path.DirectorySeparatorChar;
            if (!Directory.Exists(dstDir)) Directory.CreateDirectory(dstDir);
            string[] fileSystemEntries = Directory.GetFileSystemEntries(srcDir);

            try
            {
                string fileName;
                string fileExtension;
                foreach (string entry in fileSystemEntries)
                {
                    if (Directory.Exists(entry))
                    {
                        CopyDirectory(entry, dstDir + Path.GetFileName(entry), isNeedCopyDbFiles);
                    }
                    else
                    {
                        fileName = Path.GetFileName(entry);
                        fileExtension = this.GetFileExtension(fileName);

                        if (string.Compare(fileName, filter, true) == 0)
                            continue;

                        if (fileExtension.ToLower() == "~lk")
                            continue;

                        if ((!isNeedCopyDbFiles) && (fileExtension.ToLower() == "mdf")) continue;

                        if ((!isNeedCopyDbFiles) && (fileExtension.ToLower() == "ldf")) continue;

                            File.Copy(entry, dstDir + fileName, true);
                            m_form.Invoke(m_form.m_UpdateString, fileName);
                            Console.WriteLine("breaksign: {0}", BreakController.BreakSign);
                            if (BreakController.BreakSign)
                            {
                                // Thrown inside the try, so the catch below removes the partial
                                // copy and then passes the BreakException on to the caller.
                                throw new BreakException("Break the copy process.");
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Directory.Exists(dstDir))
                {
                    Directory.Delete(dstDir, true);
                }
                throw;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Checks, ignoring case, whether dstDirectory directly contains a file or folder named
        /// folder; a missing or unreadable dstDirectory is logged and reported as false.
        /// </summary>
        public static bool CheckIfIdenticalFolderExists(string folder, string dstDirectory)
        {
            try
            {
                string fileName;
                string[] entries = Directory.GetFileSystemEntries(dstDirectory);
                foreach (string entry in entries)
                {
                    fileName = Path.GetFileName(entry);
                    if (fileName.ToLower() == folder.ToLower())
                    {
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Adds to fileList the bare names of top-level files whose lowercased name contains ".tks"
        /// anywhere, so "a.tks.bak" also matches. Returns true whenever fileList is non-empty
        /// afterwards, which includes entries the caller added before the call. Listing errors
        /// propagate.
        /// </summary>
        public bool FindTKSProjectFiles(string directory, List<string> fileList)
        {
            string fileName;
            string[] entries = Directory.GetFileSystemEntries(directory);
            foreach (string entry in entries)
            {
                if (!Directory.Exists(entry))
                {
                    fileName = System.IO.Path.GetFileName(entry);
                    if (fileName.ToLower().IndexOf(".tks") != -1)
                    {
                        fileList.Add(fileName);
                    }
                }
            }

            if (fileList.Count > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the database file name and the connected server from tksProjectPath +
        /// tksProjectName + ".xml", so the path must end with a separator. Layouts are tried from
        /// "84" down to "74"; the first whose two text nodes both exist sets version to its key and
        /// supplies the result. When none match, the result and connectedServer are null and
        /// version keeps its incoming value.
        /// </summary>
        public static string GetSrcDatabaseInfo(string tksProjectPath, string tksProjectName,
    ref string connectedServer,ref string version)
        {
            string tksProjectPathName = tksProjectPath + tksProjectName + ".xml";
            XmlDocument xmlDoc = new XmlDocument();
            string databaseFileName = null;
            connectedServer = null;
            InitVersionMap();
            for(int i=0;i<versionList.Length;i++)
            {
                // LoadTKSEntryInfo reloads the same file on each attempt, so a file that cannot be
                // read costs five failed loads and five log lines.
                if (LoadTKSEntryInfo(xmlDoc, tksProjectPathName, ref databaseFileName, ref connectedServer,versionMap[versionList[i]]))
                {
                    version = versionList[i];
                    break;
                }
            }
            return databaseFileName;
        }

        /// <summary>
        /// Reads the database node before the connect node and assigns the outputs only after both
        /// lookups succeed, so a failed attempt leaves dbFileName and connectedServer as they were.
        /// A missing node makes SelectSingleNode return null, and the .Value access throws into the
        /// catch, which returns false.
        /// </summary>
        private static bool LoadTKSEntryInfo(XmlDocument xmlDoc, string xmlFileName,
            ref string dbFileName, ref string connectedServer,TKSVersion type)
        {
            string con_entry=null;
            string db_entry=null;

            if (GetEntryValues(type,ref con_entry,ref db_entry) == false)
            {
                return false;
            }

            try
            {
                xmlDoc.Load(xmlFileName);
                string dbEntryValue = xmlDoc.SelectSingleNode(db_entry).Value;
                connectedServer = xmlDoc.SelectSingleNode(con_entry).Value;
                dbFileName = dbEntryValue;
            }
            catch (Exception error)
            {
                Console.WriteLine("The copy failed: {0}", error.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Points every layout's connect entry at dstComputerName + "\SMTKingdom" and every
        /// database entry at dstDatabaseName in tksProjectPathName + ".xml". Each layout gets its
        /// own load, edit and save, and a failure for one layout is logged inside WriteTKSInfo
        /// without stopping the others.
        /// </summary>
        public void WriteTKSProjXMLFile(string tksProjectPathName,
                    string srcDatabaseName, string dstDatabaseName,
                    string srcComputerName, string dstComputerName)
        {
            string xmlFileName = tksProjectPathName + ".xml";
            XmlDocument xmlDoc = new XmlDocument();

            string sqlServerInstanceName = dstComputerName + "\\" + "SMTKingdom";

            WriteTKSInfo(xmlDoc, xmlFileName, sqlServerInstanceName, dstDatabaseName, TKSVersion.TKS74);
            WriteTKSInfo(xmlDoc, xmlFileName, sqlServerInstanceName, dstDatabaseName, TKSVersion.TKS81);
            WriteTKSInfo(xmlDoc, xmlFileName, sqlServerInstanceName, dstDatabaseName, TKSVersion.TKS82);
            WriteTKSInfo(xmlDoc, xmlFileName, sqlServerInstanceName, dstDatabaseName, TKSVersion.TKS83);
            WriteTKSInfo(xmlDoc, xmlFileName, sqlServerInstanceName, dstDatabaseName, TKSVersion.TKS84);
            return;
        }

        /// <summary>
        /// Loads the file, sets the Value of every text node matched by the layout's XPaths, and
        /// saves it back. Only existing text nodes change, so an empty element such as
        /// &lt;Connect_81/&gt; stays empty, and when a layout's elements are absent the file is
        /// still saved. Errors are logged and return false, which WriteTKSProjXMLFile ignores.
        /// </summary>
        private bool WriteTKSInfo(XmlDocument xmlDoc, string xmlFileName, string sqlInstanceName,
                    string dstDatabaseName, TKSVersion type)
        {
            XmlNodeList nodeList;
            string con_entry=null;
            string db_entry=null;

            if (GetEntryValues(type, ref con_entry, ref db_entry) == false)
            {
                return false;
            }
            
            try
            {
                xmlDoc.Load(xmlFileName);

                nodeList = xmlDoc.SelectNodes(con_entry);
                foreach (XmlNode entry in nodeList)
                {
                    entry.Value = sqlInstanceName;
                }

                nodeList = xmlDoc.SelectNodes(db_entry);
                foreach (XmlNode entry in nodeList)
                {
                    entry.Value = dstDatabaseName;
                }

                xmlDoc.Save(xmlFileName);
            }
            catch (Exception error)
            {
                Console.WriteLine("The copy failed: {0}", error.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a layout to the XPaths of its connection and database text nodes; a value outside
        /// the five cases returns false and leaves both strings untouched.
        /// </summary>
        private static bool GetEntryValues(TKSVersion type,ref string con_entry, ref string db_entry)
        {
            switch (type)
            {
                case TKSVersion.TKS74:
                    con_entry = "/TKSProjConfig/Connect_74/text()";
                    db_entry = "/TKSProjConfig/Database_74/text()";
                    break;
                case TKSVersion.TKS81:
                    con_entry = "/TKSProjConfig/Connect_81/text()";
                    db_entry = "/TKSProjConfig/Database_81/text()";
                    break;
                case TKSVersion.TKS82:
                    con_entry = "/TKSProjConfig/Connect_82/text()";
                    db_entry = "/TKSProjConfig/Database_82/text()";
                    break;
                case TKSVersion.TKS83:
                    con_entry = "/TKSProjConfig/Connect_83/text()";
                    db_entry = "/TKSProjConfig/Database_83/text()";
                    break;
                case TKSVersion.TKS84:
                    con_entry = "/TKSProjConfig/Connect_84/text()";
                    db_entry = "/TKSProjConfig/Database_84/text()";
                    break;
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the text after the last dot, or an empty string when there is no dot, so
        /// "x.tks.~lk" gives "~lk" and the result is never null.
        /// </summary>
        private string GetFileExtension(string file)
        {
            int dotIndex = file.LastIndexOf(".");
            if (dotIndex == -1)
                return string.Empty;
            return file.Substring(dotIndex + 1);
        }

        /// <summary>
        /// Clears the shared SQLExpressTKSProjectManagementController.corruptFileList first, so
        /// that afterwards it holds only the source paths found missing or different in this run;
        /// the recursive calls append to it directly.
        /// </summary>
        public void FileCopyVerification(string srcDirectory, string dstDirectory)
        {
            SQLExpressTKSProjectManagementController.corruptFileList.Clear();
            this.VerifyingFileCopy(srcDirectory, dstDirectory);
        }

        /// <summary>
        /// Walks srcDirectory recursively and compares each file with the same relative path under
        /// dstDirectory, which must end with a separator because names are appended directly. Files
        /// with the extension bak, tks, ~lk, mdf or ldf, and files whose exact name is in
        /// specialFileList, are not compared. A missing or differing destination adds the source
        /// path to corruptFileList.
        /// </summary>
        public void VerifyingFileCopy(string srcDirectory, string dstDirectory)
        {
            bool fIsNeedToCompareFile = true;

            string[] fileSystemEntries = Directory.GetFileSystemEntries(srcDirectory);

            try
            {
                string srcFile = null;
                string srcFileName=null;
                string dstFileName=null;
                string extension=null;
                foreach (string entry in fileSystemEntries)
                {
                    if (Directory.Exists(entry))
                    {
                        VerifyingFileCopy(entry, dstDirectory + Path.GetFileName(entry) + "\\");
                    }
                    else
                    {
                        // The progress update is sent before the skip checks, so skipped files are
                        // reported too.
                        m_form.Invoke(m_form.m_UpdateString, Path.GetFileName(entry));
                        srcFile = entry;
                        srcFileName = Path.GetFileName(entry);
                        dstFileName = dstDirectory + srcFileName;

                        extension = this.GetFileExtension(dstFileName);

                        if (extension != null && extension.ToLower() == "bak")
                            continue;

                        if (extension != null && extension.ToLower() == "tks")
                            continue;

                        if (extension != null && extension.ToLower() == "~lk")
                            continue;

                        if (extension != null && extension.ToLower() == "mdf")
                            continue;

                        if (extension != null && extension.ToLower() == "ldf")
                            continue;

                        fIsNeedToCompareFile = true;
                        // The exemption check compares bare file names ordinally and with case, so
                        // "Data.ini" does not exempt "data.ini".
                        foreach (string exemptFileName in SQLExpressTKSProjectManagementController.specialFileList)
                        {
                            if (exemptFileName == srcFileName)
                            {
                                fIsNeedToCompareFile = false;
                                break;
                            }
                        }

                        if (fIsNeedToCompareFile == true)
                        {
                            if (System.IO.File.Exists(dstFileName))
                            {
                                if (FileCompare(srcFile, dstFileName) == false)
                                {
                                    SQLExpressTKSProjectManagementController.corruptFileList.Add(srcFile);
                                }
                            }
                            else
                            {
                                SQLExpressTKSProjectManagementController.corruptFileList.Add(srcFile);
                            }

                            // The break is checked only after a compared file and leaves only this
                            // folder's loop; enclosing levels go on until they reach a compared
                            // file of their own.
                            if (BreakController.BreakSign)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception re)
            {
                // Passes on open or read errors from FileCompare and listing errors from nested
                // calls unchanged.
                throw re;
            }
        }

        /// <summary>
        /// Returns true for identical path strings without opening anything, false when the lengths
        /// differ, and otherwise reads both files byte by byte until the bytes differ or both
        /// return -1 at the end. Two equal 3-byte files give three matching pairs, then -1 and -1,
        /// and a difference of 0, so true; a mismatch at the second byte stops the loop with
        /// unequal values, so false. Open failures propagate after finally closes whatever was
        /// opened.
        /// </summary>
        private static bool FileCompare(string file1, string file2)
        {
            int file1byte, file2byte;
            System.IO.FileStream fs1 = null, fs2 = null;

            // Check whether both paths name the same file.
            if (file1 == file2)
            {
                return true;
            }
            try
            {
                // Open both files.
                fs1 = new System.IO.FileStream(file1, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                fs2 = new System.IO.FileStream(file2, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // Compare the two files' lengths.
                if (fs1.Length != fs2.Length)
                {
                    // Files of different lengths must differ.
                    fs1.Close();
                    fs2.Close();
                    return false;
                }
                // Read and compare the two files byte by byte.
                do
                {
                    // Read one byte from each file.
                    file1byte = fs1.ReadByte();
                    file2byte = fs2.ReadByte();
                }
                while ((file1byte == file2byte) && (file1byte != -1));
            }
            finally
            {
                // Make sure both file handles are closed.
                if (fs1 != null) fs1.Close();
                if (fs2 != null) fs2.Close();
            }
            return ((file1byte - file2byte) == 0);
        }

        /// <summary>
        /// Renames dstTKSProjectDirectory\tksProjectName.tks to the same name plus ".bak",
        /// inserting the separator itself. A missing project file is a no-op, and an existing .bak
        /// leaves both files untouched and is only logged. Any failure is rethrown as
        /// FileOperationException carrying the full error text.
        /// </summary>
        public void BackupTKSProjectName(string dstTKSProjectDirectory, string tksProjectName)
        {
            string srcTKSProjectPathName;
            string dstTKSProjectPathName;
            try
            {
                srcTKSProjectPathName = dstTKSProjectDirectory + "\\" + tksProjectName + ".tks";
                dstTKSProjectPathName = srcTKSProjectPathName + ".bak";

                //if the tks project file doesn't exist at all, it means
                //the database is detached at present.
                if (!File.Exists(srcTKSProjectPathName))
                    return;

                if (File.Exists(dstTKSProjectPathName))
                {
                    Console.WriteLine("Cannot  rename  " + srcTKSProjectPathName
                        + "  to  " + dstTKSProjectPathName + ":    Destination  file  exists");
                    return;
                }

                File.Move(srcTKSProjectPathName, dstTKSProjectPathName);
            }
            catch (Exception error)
            {
                Console.WriteLine("The copy failed: {0}", error.ToString());
                throw new FileOperationException(error.ToString());
            }

            return;
        }

        /// <summary>
        /// Unlike BackupTKSProjectName, this appends the name to dstTKSProjectDirectory directly,
        /// so that argument must end with a separator: "D:\P\" and "Proj" give "D:\P\Proj.tks.bak".
        /// Errors become FileOperationException with the inner exception's message when there is
        /// one.
        /// </summary>
        public void RestoreBackupTKSProjectFile(string dstTKSProjectDirectory, string tksProjectName)
        {
            string srcTKSProjectPathName;
            string dstTKSProjectPathName;
            int lastDotIndex;
            try
            {
                //Briefly, the following algorithm is to check if the backup tks project exists?
                //if not, return directly.
                //If the backup tks project exists, the backup project has to be restored. Since there
                //may have a progess exception. the new created project file should be deleted even though.
                srcTKSProjectPathName = dstTKSProjectDirectory + tksProjectName + ".tks" + ".bak";
                // The last dot is the one in ".bak", so the restore target is the same path ending
                // in ".tks".
                lastDotIndex = srcTKSProjectPathName.LastIndexOf(".");
                dstTKSProjectPathName = srcTKSProjectPathName.Substring(0, lastDotIndex);

                if (!File.Exists(srcTKSProjectPathName))
                {
                    return;
                }

                if (File.Exists(dstTKSProjectPathName))
                {
                    File.Delete(dstTKSProjectPathName);  //delete the currently created project first.

                    Console.WriteLine("Cannot  rename  " + srcTKSProjectPathName
                        + "  to  " + dstTKSProjectPathName + ":    Destination  file  exists");
                }

                File.Move(srcTKSProjectPathName, dstTKSProjectPathName);
            }
            catch (Exception error)
            {
                Console.WriteLine("The copy failed: {0}", error.ToString());
                throw new FileOperationException(error.InnerException != null ? error.InnerException.Message : error.ToString());
            }
        }

        /// <summary>
        /// Builds folderName + suffix + timestamp: "_Portable_" for archive and make-portable,
        /// "_Backup_" for backup, and no suffix for any other operation. The format uses a 12-hour
        /// hour and the culture's AM/PM designator, so "Proj" backed up at 3:04:05 PM gives
        /// "Proj_Backup_" + yyyyMMdd + "_030405_PM" under an English culture; two calls within the
        /// same second produce the same name.
        /// </summary>
        public static void SetFolderName(string folderName, ref string newFolderName,
            SQLExpressTKSProjectManagementController.OperationType opType)
        {
            string postFix = null;

            switch (opType)
            {
                case SQLExpressTKSProjectManagementController.OperationType.PROJECT_ARCHIVE:
                case SQLExpressTKSProjectManagementController.OperationType.PROJECT_MAKE_PORT_PROJ_ALL:
                    postFix = "_Portable_";
                    break;
                case SQLExpressTKSProjectManagementController.OperationType.PROJECT_BACKUP:
                    postFix = "_Backup_";
                    break;
                default:
                    postFix = string.Empty;
                    break;
            }
            newFolderName = folderName + postFix + DateTime.Now.ToString("yyyyMMdd_hhmmss_tt");
        }

        /// <summary>
        /// CreateDirectory also creates any missing parents and does nothing when the folder
        /// already exists.
        /// </summary>
        public static void CreateFolder(string directory)
        {
            Directory.CreateDirectory(directory);
            return;
        }

        /// <summary>
        /// Directory.Move throws when dstDir already exists or is on another volume.
        /// </summary>
        public static void RenameDirectory(string srcDir, string dstDir)
        {
            Directory.Move(srcDir, dstDir);
        }

        #region Counters
        /// <summary>
        /// Writes to the console only the number of immediate subfolders of directory and, for each
        /// of them, its number of direct entries; errors are logged and swallowed.
        /// </summary>
        public static void CountFileNameOfDir(string directory, ref int count)
        {
            try
            {
                System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(directory);
                System.IO.FileSystemInfo[] fsInfos = dInfo.GetDirectories();
                Console.WriteLine("Number of directories with a p: {0}", fsInfos.Length);

                System.IO.DirectoryInfo dif;
                foreach (System.IO.FileSystemInfo fsinfo in fsInfos)
                {
                    dif = (System.IO.DirectoryInfo)fsinfo;
                    Console.WriteLine("The number of files and directories in {0} with an e is {1}", dif, dif.GetFileSystemInfos().Length);
                }
            }
            catch (Exception re)
            {
                Console.WriteLine("The process failed: {0}", re.ToString());
                return;
            }
        }


        /// <summary>
        /// Adds the number of files at any depth under directory to count; folders are not counted,
        /// so the caller must start count at 0 to get a plain total. Listing errors propagate with
        /// count partly incremented.
        /// </summary>
        public static void CountFileNumberOfDirectory(string directory, ref int count)
        {
            Console.WriteLine("file name: {0}", directory);
            string[] entries = Directory.GetFileSystemEntries(directory);
            foreach (string entry in entries)
            {
                if (Directory.Exists(entry))
                {
                    CountFileNumberOfDirectory(entry, ref count);
                }
                else
                {
                    count = count + 1;
                }
            }
        }
        #endregion


        /// <summary>
        /// Writes directory + "databaseinfo.xml", so directory needs a trailing separator. The file
        /// has a DatabaseInformation root holding the data file path, data file name, log file name
        /// and backup file name as text; GetDatabaseFilesInfo reads the last three back. Save
        /// failures become FileOperationException.
        /// </summary>
        public static void WriteDatabaseInfoFile(string directory, string databaseFilePath, string databaseName,
            string logName, string backupFileName)
        {
            string dbInfoFilePathName = directory + "databaseinfo.xml";
            XmlDocument xdoc = new XmlDocument();

            XmlElement databaseInformationEle = xdoc.CreateElement("DatabaseInformation");
            xdoc.AppendChild(databaseInformationEle);
            XmlElement databaseFilePathEle = xdoc.CreateElement("DatabaseFilePath");
            XmlText xmlText = xdoc.CreateTextNode(databaseFilePath);
            databaseFilePathEle.AppendChild(xmlText);
            databaseInformationEle.AppendChild(databaseFilePathEle);

            XmlElement databaseNameEle = xdoc.CreateElement("DatabaseFileName");
            xmlText = xdoc.CreateTextNode(databaseName);
            databaseNameEle.AppendChild(xmlText);
            databaseInformationEle.AppendChild(databaseNameEle);

            XmlElement databaseLogEle = xdoc.CreateElement("DatabaseLogFileName");
            xmlText = xdoc.CreateTextNode(logName);
            databaseLogEle.AppendChild(xmlText);
            databaseInformationEle.AppendChild(databaseLogEle);

            XmlElement databaseBackupEle = xdoc.CreateElement("DatabaseBackupFileName");
            xmlText = xdoc.CreateTextNode(backupFileName);
            databaseBackupEle.AppendChild(xmlText);
            databaseInformationEle.AppendChild(databaseBackupEle);

            try
            {
                xdoc.Save(dbInfoFilePathName);
            }
            catch (Exception error)
            {
                Console.WriteLine(error.Message);
                throw new FileOperationException(error.ToString());
            }
            return;
        }

        /// <summary>
        /// Reads from databaseInfoFileName + ".xml", so callers pass the name without an extension,
        /// such as a folder plus "databaseinfo". The outputs are set one after another, so when a
        /// later element is missing, false is returned with the earlier outputs already filled.
        /// </summary>
        public static bool GetDatabaseFilesInfo(string databaseInfoFileName,
            out string dbDataName, out string dbLogName, out string dbBackupFileName)
        {
            string dbInfoFilePathName = databaseInfoFileName + ".xml";
            XmlDocument xmlDoc = new XmlDocument();

            dbDataName = null;
            dbLogName = null;
            dbBackupFileName = null;

            string databaseName_entry = "/DatabaseInformation/DatabaseFileName/text()";
            string databaseLogName_entry = "/DatabaseInformation/DatabaseLogFileName/text()";
            string databaseBackupName_entry = "/DatabaseInformation/DatabaseBackupFileName/text()";
            try
            {
                xmlDoc.Load(dbInfoFilePathName);

                dbDataName = xmlDoc.SelectSingleNode(databaseName_entry).Value;
                dbLogName = xmlDoc.SelectSingleNode(databaseLogName_entry).Value;
                dbBackupFileName = xmlDoc.SelectSingleNode(databaseBackupName_entry).Value;
            }
            catch (Exception error)
            {
                Console.WriteLine("The copy failed: {0}", error.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Behaves like File.Exists: false for null, empty, invalid or inaccessible paths as well
        /// as for missing files.
        /// </summary>
        public static bool CheckBackupDBFile(string dbBackupFileName)
        {
            if (File.Exists(dbBackupFileName) == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        #region Calculating Dataset Size from File system
        /// <summary>
        /// Sums the lengths of all files under path, recursively; folders add nothing themselves,
        /// and any unreadable subfolder makes the whole call throw.
        /// </summary>
        public static ulong GetDirectorySize(string path)
        {
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(path);
            ulong lTotalSize = 0;
            return GetSize(di, ref lTotalSize);
        }

        /// <summary>
        /// total serves as both accumulator and result: each level adds its own files, the
        /// recursion adds deeper levels through the same ref, and the return value equals total
        /// after the call, so a non-zero total passed in is included.
        /// </summary>
        public static ulong GetSize(System.IO.DirectoryInfo dirInfo, ref ulong total)
        {
            foreach (System.IO.FileInfo fiTemp in dirInfo.GetFiles())
            {
                total = total + (ulong)fiTemp.Length;
            }
            foreach (System.IO.DirectoryInfo diTemp in dirInfo.GetDirectories())
            {
                GetSize(diTemp, ref total);
            }
            return total;
        }
        #endregion

        /// <summary>
        /// Lists every explicit and inherited rule on path with identities as NTAccount names, logs
        /// each one, and returns true as soon as one matches requiredAccessRight. A missing folder
        /// makes GetAccessControl throw rather than return false.
        /// </summary>
        public static bool CheckDirectorySecurity(string path)
        {
            DirectoryInfo dInfo = new DirectoryInfo(path);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();
            if (dSecurity == null)
            {
                Console.WriteLine("File not found.");
                return false;
            }
            foreach (FileSystemAccessRule entry in
                dSecurity.GetAccessRules(true, true, typeof(NTAccount)))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(path);
                sb.AppendFormat("{0} ", entry.IdentityReference);
                sb.Append(entry.FileSystemRights);
                Console.WriteLine(sb.ToString());
                string v = entry.IdentityReference.ToString() + " " + entry.FileSystemRights.ToString();

                if (string.Compare(v.ToLower(), FileSystemAccessor.requiredAccessRight, true) == 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the lowercased file-system name, such as "ntfs", of the volume that holds drive,
        /// or null when GetVolumeInformation fails. GetDirectoryRoot gives a root such as "C:\" or
        /// "\\server\share", and the backslash is added when missing because the API expects a root
        /// that ends in one.
        /// </summary>
        public static string GetFileSystemOfDrive(string drive)
        {
            string Root = Directory.GetDirectoryRoot(drive);
            System.Text.StringBuilder SystemType = new System.Text.StringBuilder(256);
            if (Root.LastIndexOf("\\") != Root.Length - 1)
            {
                Root = Root + @"\";
            }
            UInt32 MaxPathFileLength, FileSystemFlags, VolumeSerialNumber;
            // A null buffer with size 0 tells the API not to return the volume label.
            if (GetVolumeInformation(Root, null, 0, out VolumeSerialNumber,
                                    out MaxPathFileLength, out FileSystemFlags,
                                    SystemType, SystemType.Capacity) == true)
            {
                string fSystemName = SystemType.ToString();                 
                fSystemName = fSystemName.ToLower();
                return fSystemName;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Adds an allow or deny rule for account to the ACL of fileName and writes it back; every
        /// failure, including an unknown account name, is ignored, so callers get no sign when the
        /// rule was not applied.
        /// </summary>
        public static void AddFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            try
            {                
                System.Security.AccessControl.FileSecurity fSecurity = File.GetAccessControl(fileName);                
                fSecurity.AddAccessRule(
                    new FileSystemAccessRule(account, rights, controlType));
                File.SetAccessControl(fileName, fSecurity);                
            }
            catch (Exception)
            {
            }
            return;
        }

        /// <summary>
        /// Removes the given rights for account with that control type from the ACL of fileName,
        /// ignoring every failure just as AddFileSecurity does.
        /// </summary>
        public static void RemoveFileSecurity(string fileName, string account, FileSystemRights rights, AccessControlType controlType)
        {
            try
            {
                System.Security.AccessControl.FileSecurity fSecurity = File.GetAccessControl(fileName);
                fSecurity.RemoveAccessRule(
               new FileSystemAccessRule(account, rights, controlType));
                File.SetAccessControl(fileName, fSecurity);
            }
            catch (Exception)
            {                
            }
            return;
        }

        /// <summary>
        /// Picks .mdf and _log.ldf names in dstDatabaseFilesDir, which needs a trailing separator,
        /// such that both files are free, numbering the two together. For "Proj", if Proj.mdf or
        /// Proj_log.ldf exists, Proj_1.mdf and Proj_1_log.ldf are tried next, then _2, and so on
        /// until neither file exists.
        /// </summary>
        public static void GetNewDataAndLogFileNames(string dstDatabaseFilesDir, string databaseName,
            out string mdfFileName, out string ldfFileName)
        {
            mdfFileName = dstDatabaseFilesDir + databaseName + ".mdf";
            ldfFileName = dstDatabaseFilesDir + databaseName + "_log.ldf";

            // i starts at 1, so the plain names are tried first and numbering begins at _1.
            for (int i = 1; File.Exists(mdfFileName) || File.Exists(ldfFileName); i++)
            {
                mdfFileName = dstDatabaseFilesDir + databaseName + "_" + i + ".mdf";
                ldfFileName = dstDatabaseFilesDir + databaseName + "_" + i + "_log.ldf";
            }
            return;
        }
    }
}
