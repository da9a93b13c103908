/*
 * Checks whether a project folder and its SQL Server Express database can be archived, backed up,
 * copied, moved, deleted, attached or restored, and then carries out the chosen operation.
 * CheckAvailability must be called first. It resolves computer names and normalizes the source and
 * destination directories into fields. It also fills a dictionary of ErrorReport entries keyed by
 * check name, and returns early when a prerequisite check fails. A Process method then prepares
 * folders or database backups on the calling thread where needed. Except for deletion, it starts a
 * worker thread whose Start method does the copying, restoring or backing up. The workers report
 * progress, failure and completion only by invoking delegates on the MainForm, and they read the
 * directory and database-name fields left by the checks and the Process call, so the three must
 * run in that order on one controller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Security.AccessControl;
using SqlEOperations;

namespace CopyProject_CS
{
    /// <summary>
    /// Holds the state of one operation from its checks to its worker thread. It sets the form's
    /// server-location flags (IsSourceSqlExpressServerLocal and the like) and reads the form's
    /// dstComputerName_SqlExpServer as the destination SQL server host.
    /// </summary>
    class SQLExpressTKSProjectManagementController
    {
        #region Constructor

        /// <summary>
        /// The form is kept for its progress delegates and server flags. specialFileList is static,
        /// so clearing it here also empties whatever an earlier controller added through
        /// InitializeSpecialFileList.
        /// </summary>
        public SQLExpressTKSProjectManagementController(MainForm form)
        {
            m_form = form;
            dbAccessor = new DatabaseAccessor();
            fsAccessor = new FileSystemAccessor(form);
            specialFileList.Clear();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Fills srcComputerName_Proj with the host that holds the project folder. A local path is
        /// first mapped to UNC through GetComputerName. A null result means the path is not on a
        /// network drive, so the COMPUTERNAME environment variable is used and directory is left as
        /// is. A path that maps is rewritten, through ref, to its UNC form, which CheckAvailability
        /// then stores as the source directory. The first two characters are read without a length
        /// test, so directory needs at least two of them.
        /// </summary>
        private void GetSourceComputerName(ref string directory)
        {
            string computerName;

            if (string.Compare(directory.Substring(0, 2), "\\\\") != 0)
            {
                computerName = GetComputerName(directory);

                if (computerName == null)
                {
                    computerName = System.Environment.GetEnvironmentVariable("COMPUTERNAME");
                }
                else
                {
                    // The caller's directory becomes UNC here, so every later use of the source
                    // path (trial backups, lock checks, file copies) sees the network form.
                    directory = fsAccessor.GetUNCPath(directory);
                }
            }
            else
            {
                // For "\\srv\share\Proj\" the text after the two backslashes is "srv\share\Proj\",
                // its first backslash is at 3, and Substring(2, 3) gives "srv". A UNC path with no
                // backslash after the host gives -1 and the Substring call throws.
                int index = directory.Substring(2).IndexOf(@"\");

                computerName = directory.Substring(2, index);
            }

            srcComputerName_Proj = computerName;
        }
        /// <summary>
        /// Same host resolution as GetSourceComputerName, stored in dstComputerName, except that a
        /// mapped local path keeps its drive form here. The destination path is converted to UNC
        /// only later, by CheckDestinationDirSharing on the copy path. CheckAvailability compares
        /// this host with the destination SQL server to set IsDstSqlExpressServerLocalToProject.
        /// </summary>
        private void GetDestinationComputerName(ref string directory)
        {
            string dstComputerName;

            if (string.Compare(directory.Substring(0, 2), "\\\\") != 0)
            {
                dstComputerName = GetComputerName(directory);

                if (dstComputerName == null)
                {
                    dstComputerName = System.Environment.GetEnvironmentVariable("COMPUTERNAME");
                }
            }
            else
            {
                int index = directory.Substring(2).IndexOf(@"\");

                dstComputerName = directory.Substring(2, index);
            }

            this.dstComputerName = dstComputerName;
        }

        /// <summary>
        /// Maps a local path to UNC through the local file-system shares collected by ScoutShares.
        /// Every share whose local path is a case-insensitive prefix of dir is a candidate, and the
        /// longest match wins. Example: shares "C:\" -&gt; "\\pc\C" and "C:\Data\" -&gt;
        /// "\\pc\Data" with dir "C:\Data\Proj\" match 3 and 8 characters. The second wins, a
        /// backslash is added to "\\pc\Data", and the rest "Proj\" is appended, giving
        /// "\\pc\Data\Proj\". Returns null when nothing matches or the list is empty; dirList must
        /// already be set.
        /// </summary>
        private string CheckDirectorySharing(string dir)
        {
            if (dirList.Count == 0)
                return null;

            string ret;

            int localNameMatchCharCount = 0;
            int retMatchCharCount;
            string retUncName = null;
            foreach (DirectorySharing d in dirList)
            {
                retMatchCharCount = DirectoryPrefixMatch(d.localName, dir);
                // The strict comparison keeps the first of two equally long matches and ignores
                // shares that match nothing.
                if (retMatchCharCount > localNameMatchCharCount)
                {
                    localNameMatchCharCount = retMatchCharCount;
                    retUncName = d.uncName;
                }
            }
            if (retUncName != null)
            {
                //format unc name
                if (retUncName.LastIndexOf(@"\") != retUncName.Length - 1)
                {
                    retUncName += @"\";
                }

                // Substring(localNameMatchCharCount) drops exactly the matched local prefix, so
                // the rest of the path is carried over unchanged.
                ret = retUncName + dir.Substring(localNameMatchCharCount);
                return ret;
            }

            return null;
        }

        /// <summary>
        /// Returns the length of s1 when s1 is a case-insensitive prefix of s2, otherwise 0. The
        /// length test comes first because Substring(0, s1.Length) would throw on a shorter s2.
        /// Example: "C:\Data\" against "c:\data\proj\" returns 8; against "C:\Dat" it returns 0.
        /// </summary>
        private int DirectoryPrefixMatch(string s1, string s2)
        {
            if (s1.Length > s2.Length)
                return 0;
            if (String.Compare(s1.ToLower(), s2.Substring(0, s1.Length).ToLower(), true) == 0)
                return s1.Length;
            else
                return 0;
        }

        /// <summary>
        /// Returns the host part of the UNC form of dir, or null when GetUNCPath cannot map it.
        /// Example: "\\srv\share\Proj\" gives "srv"; Substring(2) leaves "srv\share\Proj\" and the
        /// text before its first backslash is the host.
        /// </summary>
        private string GetComputerName(string dir)
        {
            string UNCDirectory = fsAccessor.GetUNCPath(dir);

            if (UNCDirectory == null)
            {
                return null;
            }

            string remainsDir = UNCDirectory.Substring(2);

            int index = remainsDir.IndexOf(@"\");

            return remainsDir.Substring(0, index);
        }

        /// <summary>
        /// Records under "IsNTFS" whether the drive holding dir reports the file-system name
        /// "ntfs"; any other value, null included, records a failure. The copy branch of
        /// CheckAvailability stops its remote checks when this entry fails.
        /// </summary>
        private void CheckDstDirFileSystemInfo(ref Dictionary<string, ErrorReport> set, string dir)
        {
            string driveFormat = FileSystemAccessor.GetFileSystemOfDrive(dir);
            if (string.Compare(driveFormat, "ntfs") == 0)
            {
                errReport.result = true;
                set["IsNTFS"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The destination disk is not using an NTSF file system.";
                set["IsNTFS"] = errReport;
            }
        }

        /// <summary>
        /// Makes sure the destination parent can be reached by a network path and records
        /// "dstDirectorySharing". A path already starting with "\\" passes untouched. A local path
        /// is tried first as a mapped network drive and then against the local shares. On either
        /// success dstTKSProjectAboveDirectory is replaced by the UNC form, so the permission
        /// check, the trial SQL backup and the folder ProcessCopy later creates all use it. When
        /// neither lookup succeeds the field keeps its local form and the check fails.
        /// </summary>
        private void CheckDestinationDirSharing(ref Dictionary<string, ErrorReport> set)
        {
            if (string.Compare(dstTKSProjectAboveDirectory.Substring(0, 2), "\\\\") != 0)
            {
                string uncDirectory = null;

                uncDirectory = fsAccessor.GetUNCPath(dstTKSProjectAboveDirectory);

                if (uncDirectory != null)
                {
                    dstTKSProjectAboveDirectory = uncDirectory;

                    errReport.result = true;
                    set["dstDirectorySharing"] = errReport;
                }
                else
                {
                    uncDirectory = this.CheckDirectorySharing(dstTKSProjectAboveDirectory);
                    if (uncDirectory != null)
                    {
                        dstTKSProjectAboveDirectory = uncDirectory;

                        errReport.result = true;
                        set["dstDirectorySharing"] = errReport;
                    }
                    else
                    {
                        errReport.result = false;
                        errReport.comments = "Your destination directory is not network shared.";
                        set["dstDirectorySharing"] = errReport;
                    }
                }
            }
            else
            {
                errReport.result = true;
                set["dstDirectorySharing"] = errReport;
            }
        }

        /// <summary>
        /// Records "dstDirectoryPermission" from a write-permission test on
        /// dstTKSProjectAboveDirectory, which by now may have been rewritten to UNC by
        /// CheckDestinationDirSharing.
        /// </summary>
        private void CheckDestinationDirPermission(ref Dictionary<string, ErrorReport> set)
        {
            if (fsAccessor.CheckWritePermissionsOnPath(dstTKSProjectAboveDirectory))
            {
                errReport.result = true;
                set["dstDirectoryPermission"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "Your user permissions are not set as full control on the destination directory.";
                set["dstDirectoryPermission"] = errReport;
            }
        }

        /// <summary>
        /// Checks for backup file in targetDirectory. If in Default Backup location then use other method
        /// </summary>
        /// <param name="directory">Directory to do backup</param>
        /// <param name="set">Dictionary to store results in</param>
        public void CheckSQLEServerBackupToDstDir(string directory, ref Dictionary<string, ErrorReport> set, OperationType type)
        {
            // Only the copy and archive operation types run the trial. For any other type, set
            // gets no "SqlAccountPriv" entry, so a caller must not read that key afterwards. The
            // trial asks the source SQL server to write a backup into dstTKSProjectAboveDirectory.
            // On success, master.bak is removed from that directory and the check passes.
            if (copy.CompareTo(type) == 0 || archive.CompareTo(type) == 0)
            {
                if (dbAccessor.BackupDatabase(this.srcComputerName_SqlExpServer, this.dstTKSProjectAboveDirectory) == true)
                {
                    // The directory field already ends in a backslash, added by CheckAvailability,
                    // so plain concatenation forms the file path.
                    FileSystemAccessor.DeleteFile(dstTKSProjectAboveDirectory + "master.bak", true);
                    errReport.result = true;
                    set["SqlAccountPriv"] = errReport;
                }
                else
                {
                    errReport.result = false;
                    errReport.comments = "SQL Server Express cannot create a backup in the target directory.  Verify that you can grant permissions to NETWORK SERVICE (SQL Server Express) to access the target directory or change the destination to a local directory.";
                    set["SqlAccountPriv"] = errReport;
                }
            }
        }

        public void CheckSQLEServerBackupToDefaultDir(ref string backupDirectory, ref Dictionary<string, ErrorReport> set)
        {
            // Runs the same trial backup as CheckSQLEServerBackupToDstDir without the operation
            // filter, and reports a failure as missing login privileges under the same
            // "SqlAccountPriv" key.
            if (dbAccessor.BackupDatabase(this.srcComputerName_SqlExpServer, this.dstTKSProjectAboveDirectory) == true)
            {
                FileSystemAccessor.DeleteFile(dstTKSProjectAboveDirectory + "master.bak", true);
                errReport.result = true;
                set["SqlAccountPriv"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "You do not have the required login account privileges on the SQL Express database.";
                set["SqlAccountPriv"] = errReport;
            }
        }

        public void CheckIfDestinationSQLExpressRunning(ref Dictionary<string, ErrorReport> set)
        {
            // Hosts are compared case-insensitively. srcComputerName_SqlExpServer has had its
            // instance suffix removed by CheckTKSProjectVersion by then, while the destination
            // name is taken from the form as is.
            if (srcComputerName_SqlExpServer.ToLower() == m_form.dstComputerName_SqlExpServer.ToLower() && set.ContainsKey("srcSqlExpressRunning"))
            {
                // When the source and destination are the same server and the source was
                // checked, the source result is reused.
                set["dstSqlExpressRunning"] = set["srcSqlExpressRunning"];
            }
            else if (DatabaseAccessor.CheckSqlExpressServerRunning(m_form.dstComputerName_SqlExpServer))
            {
                errReport.result = true;
                set["dstSqlExpressRunning"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The SQL Express Server on " + m_form.dstComputerName_SqlExpServer + " is not running or does not have the required RALBERIO instance.";
                set["dstSqlExpressRunning"] = errReport;
            }
        }

        public void CheckIfSourceSQLExpressRunning(ref Dictionary<string, ErrorReport> set)
        {
            // Records "srcSqlExpressRunning"; CheckAvailability reads this key straight after the
            // call and skips the database check when it fails.
            if (DatabaseAccessor.CheckSqlExpressServerRunning(srcComputerName_SqlExpServer))
            {
                errReport.result = true;
                set["srcSqlExpressRunning"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The SQL Express Server on " + srcComputerName_SqlExpServer + " is not running.";
                set["srcSqlExpressRunning"] = errReport;
            }
        }

        public void CheckTKSProjectVersion(ref Dictionary<string, ErrorReport> set)
        {
            // Reads the database name, SQL server name and version recorded in the project and
            // decides whether the project is certified, recording "CertifiedTKSProject". It must
            // run before any other SQL check. It resets srcDatabaseName and rewrites
            // srcComputerName_SqlExpServer, which every later check and worker thread uses.
            string projVersion = null;
            this.srcDatabaseName = null;
            int index = 0;
            // The server name and version come back through the ref parameters; a null return is
            // treated below as an uncertified project.
            this.srcDatabaseName = FileSystemAccessor.GetSrcDatabaseInfo(this.srcTKSProjectDirectory, this.tksProjectName, ref srcComputerName_SqlExpServer, ref projVersion);
            tksPrjVersion = projVersion;

            if (this.srcDatabaseName != null)
            {
                string srcComputerSQL = srcComputerName_SqlExpServer.ToLower();
                // The SQL Server name read from the project must carry the \smtkingdom instance
                // suffix after a non-empty host part. Example: "srv\RALBERIO" becomes "srv". An
                // index of 0 or -1 marks the project as not certified.
                index = srcComputerSQL.IndexOf(@"\smtkingdom");
                // Only the host part is kept. CheckAutoSSEProject and DetachAutoSSEDatabase add
                // the instance suffix back when they call SSEOperations.
                if (index > 0)
                {
                    //remote project
                    srcComputerName_SqlExpServer = srcComputerName_SqlExpServer.Substring(0, index);
                }
            }

            // index stays 0 when the database name is null, so the two conditions together mean a
            // name was found and the suffix follows a non-empty host.
            if (this.srcDatabaseName != null && index > 0)
            {
                errReport.result = true;
                set["CertifiedTKSProject"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The Source project is not using the RALBERIO instance of SQL Server Express for its database.";
                set["CertifiedTKSProject"] = errReport;
            }
        }

        public void CheckIfSourceDatabaseExists(ref Dictionary<string, ErrorReport> set)
        {
            // Stores the source server's database installation directory in srcDatabaseFilesDir,
            // then asks the server whether srcDatabaseName exists and records "SourceDBExists".
            // The name returned through the out parameter is not kept.
            this.srcDatabaseFilesDir = DatabaseAccessor.GetDatabaseInstallationDirectory(srcComputerName_SqlExpServer);

            string databaseName;
            if (DatabaseAccessor.CheckSourceDatabase(srcComputerName_SqlExpServer, this.srcDatabaseName, out databaseName))
            {
                errReport.result = true;
                set["SourceDBExists"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The Source project database cannot be found.";
                set["SourceDBExists"] = errReport;
            }
        }

        public void CheckIfDestinationDatabaseExists(ref Dictionary<string, ErrorReport> set)
        {
            // Records no entry in set. It fetches the destination server's installation directory
            // into dstDatabaseFilesDir and builds dstDatabaseName from the destination server and
            // project name. StartCopy, StartAttach, StartRestore and ProcessCopy later work under
            // that name, so this call must come before them.
            this.dstDatabaseFilesDir = DatabaseAccessor.GetDatabaseInstallationDirectory(m_form.dstComputerName_SqlExpServer);

            this.dstDatabaseName = this.dbAccessor.CreateDestinationDatabaseName(m_form.dstComputerName_SqlExpServer, this.tksProjectName);
        }

        public void CheckIfTKSProjectUsing(ref Dictionary<string, ErrorReport> set)
	    {
            // A lock file in the source folder counts as the project being in use and records a
            // failed "TKSProjUnLocked".
            if (!FileSystemAccessor.CheckIfLockFileExists(this.srcTKSProjectDirectory))
            {
                errReport.result = true;
                set["TKSProjUnLocked"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The Source project is currently in use.";
                set["TKSProjUnLocked"] = errReport;
            }
	    }

        public void CheckFreeDisk(ref Dictionary<string, ErrorReport> set, OperationType opType)
        {
            // Compares the space an operation needs with the free space on the drive it writes to
            // and records "AvailableFreeDisk"; folder sizes and free bytes are divided by
            // MB_FACTOR. Archive counts only the database size and measures the source drive,
            // since StartArchive writes into the source folder. Backup and copy add the database
            // size to the folder size, while move and restore count the folder only. Copy example:
            // a 52,428,800-byte folder gives 50, a database size of 30 makes 80, and 1,073,741,824
            // free bytes give 1024, so the check passes. Attach leaves all three at zero, and 0 >=
            // 0 passes.
            double srcDBSize = 0;
            double srcDirSize = 0;
            double dstFreeDisk = 0;


            switch (opType)
            {
                case OperationType.PROJECT_ARCHIVE:
                    srcDBSize = DatabaseAccessor.GetDatabaseSize(this.srcComputerName_SqlExpServer, this.srcDatabaseName);

                    srcDirSize = srcDBSize;

                    dstFreeDisk = FileSystemAccessor.CheckFreeDisk(srcTKSProjectDirectory);
                    dstFreeDisk /= MB_FACTOR;
                    break;
                case OperationType.PROJECT_BACKUP:
                case OperationType.PROJECT_COPY:
                    srcDirSize = FileSystemAccessor.GetDirectorySize(srcTKSProjectDirectory);
                    srcDirSize /= MB_FACTOR;

                    srcDBSize = DatabaseAccessor.GetDatabaseSize(srcComputerName_SqlExpServer, srcDatabaseName);

                    srcDirSize += srcDBSize;

                    dstFreeDisk = FileSystemAccessor.CheckFreeDisk(dstTKSProjectAboveDirectory);
                    dstFreeDisk /= MB_FACTOR;
                    break;
                case OperationType.PROJECT_MOVE:
                    srcDirSize = FileSystemAccessor.GetDirectorySize(srcTKSProjectDirectory);
                    srcDirSize /= MB_FACTOR;

                    dstFreeDisk = FileSystemAccessor.CheckFreeDisk(dstTKSProjectAboveDirectory);
                    dstFreeDisk /= MB_FACTOR;
                    break;
                case OperationType.PROJECT_RESTORE:
                    srcDirSize = FileSystemAccessor.GetDirectorySize(this.srcTKSProjectDirectory);
                    srcDirSize /= MB_FACTOR;

                    dstFreeDisk = FileSystemAccessor.CheckFreeDisk(dstTKSProjectAboveDirectory);
                    dstFreeDisk /= MB_FACTOR;
                    break;
                case OperationType.PROJECT_ATTACH:
                    break;
            }
 
            // Equal values pass.
            if (dstFreeDisk >= srcDirSize)
            {
                errReport.result = true;
                set["AvailableFreeDisk"] = errReport;
            }
            else
            {
                errReport.result = false;                
                errReport.comments = "The application has detected that there is not sufficient disk space available on the destination directory drive. (Required space " + srcDirSize + " KB, available space " + dstFreeDisk + "KB). If you know that there is sufficient disk space, you can ignore this warning and continue.";
                set["AvailableFreeDisk"] = errReport;
            }

        }

        public void CheckDirectoryPermissions(OperationType op, ref Dictionary<string, ErrorReport> set)
        {
            // Only PROJECT_MOVE has checks here; any other operation leaves set unchanged. For a
            // move it records write permissions on the source folder and on the destination
            // parent. It adds "DirectoriesAreTheSame", as a failure, only when the source folder
            // and the would-be destination (parent plus source folder name) are one location;
            // otherwise no such key is added.
            switch (op)
            {
                case (OperationType.PROJECT_MOVE):
                    {
                        if (fsAccessor.CheckWritePermissionsOnPath(this.srcTKSProjectDirectory))
                        {
                            errReport.result = true;
                            set["SourceDirectoryPermissions"] = errReport;
                        }
                        else
                        {
                            errReport.result = false;
                            errReport.comments = "You do not have adequate permissions on the source directory.";
                            set["SourceDirectoryPermissions"] = errReport;
                        }

                        if (fsAccessor.CheckWritePermissionsOnPath(dstTKSProjectAboveDirectory))
                        {
                            errReport.result = true;
                            set["DestinationDirectoryPermissions"] = errReport;
                        }
                        else
                        {
                            errReport.result = false;
                            errReport.comments = "You do not have adequate permissions on the destination directory.";
                            set["DestinationDirectoryPermissions"] = errReport;
                        }

                        // Example: source "D:\P\Proj\" and parent "D:\P\" give the candidate
                        // "D:\P\Proj" for the comparison.
                        if (fsAccessor.CheckIfDirectoriesAreSameLocation(this.srcTKSProjectDirectory, (dstTKSProjectAboveDirectory + this.srcTKSProjectFolderName)))
                        {
                            errReport.result = false;
                            errReport.comments = "Source and destination directories are the same.";
                            set["DirectoriesAreTheSame"] = errReport;
                        }
                    }
                    break;
            }
        }

        public void CheckFullAccessOfSrcDirectory(string directory, ref Dictionary<string, ErrorReport> set)
        {
            // Records "FullAccessSrcDir" from a write-permission test on srcTKSProjectDirectory.
            if (fsAccessor.CheckWritePermissionsOnPath(srcTKSProjectDirectory))
            {
                errReport.result = true;
                set["FullAccessSrcDir"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "You do not have full access rights on the source directory.";
                set["FullAccessSrcDir"] = errReport;
            }
        }

        private void CheckIfIdenticalRestoreFolderExists(ref Dictionary<string, ErrorReport> set, OperationType opType)
        {
            // Derives the folder name a restore or attach should produce and checks whether it
            // already exists under dstTKSProjectAboveDirectory, recording "NoIdenticalFolder". The
            // name is the source folder name with the first suffix found cut off; lookup order is
            // "_Portable", "_Backup", then the archive suffixes. The result goes into
            // dstTKSFolderName and dstTKSProjectDirectory, read by the DestinationFolderName and
            // DestinationTKSDirectoryName properties. srcTKSProjectDirectory must end with a
            // backslash.
            dstTKSFolderName = srcTKSProjectDirectory;
            // Example: "D:\P\Proj_Backup\" loses its trailing backslash, and the last segment is
            // "Proj_Backup". "_Portable" is not found and "_Backup" is found at 4, so the name
            // becomes "Proj" and the destination becomes "D:\P\" + "Proj\".
            int i = srcTKSProjectDirectory.LastIndexOf(@"\");
            dstTKSFolderName = srcTKSProjectDirectory.Substring(0, i);
            i = dstTKSFolderName.LastIndexOf(@"\");
            dstTKSFolderName = dstTKSFolderName.Substring(i + 1);
            i = dstTKSFolderName.IndexOf("_Portable", StringComparison.CurrentCultureIgnoreCase);
            // A suffix at position 0 counts as not found, so a name that starts with the suffix is
            // kept whole.
            if (i <= 0)
                i = dstTKSFolderName.IndexOf("_Backup", StringComparison.CurrentCultureIgnoreCase);
            if (i <= 0)
            {
                i = dstTKSFolderName.IndexOf("_Archive", StringComparison.CurrentCultureIgnoreCase);
                if (i <= 0)
                    i = dstTKSFolderName.IndexOf("_Archived", StringComparison.CurrentCultureIgnoreCase);
            }

            if (i > 0)
            {
                dstTKSFolderName = dstTKSFolderName.Substring(0, i);
                dstTKSProjectDirectory = dstTKSProjectAboveDirectory + dstTKSFolderName + @"\";
            }

            // An attach whose folder has no suffix reuses the folder name as is and passes without
            // looking for an existing folder.
            if (opType == OperationType.PROJECT_ATTACH && i < 0)
            {
                dstTKSProjectDirectory = dstTKSProjectAboveDirectory + dstTKSFolderName + @"\";                
                
                errReport.result = true;
                set["NoIdenticalFolder"] = errReport;
                return;
            }

            // For a restore this runs even when no suffix was found, and then looks for the full
            // source folder name under the destination parent.
            if (!FileSystemAccessor.CheckIfIdenticalFolderExists(dstTKSFolderName, dstTKSProjectAboveDirectory))
            {
                errReport.result = true;
                set["NoIdenticalFolder"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The destination directory contains an identical folder. We are going to rename to.";
                set["NoIdenticalFolder"] = errReport;
            }
        }

        private void CheckIfIdenticalFolderExists(ref Dictionary<string, ErrorReport> set)
        {
            // Records "NoIdenticalFolder" for copy and move, based on whether a folder named like
            // the source folder already exists under dstTKSProjectAboveDirectory.
            if (!FileSystemAccessor.CheckIfIdenticalFolderExists(srcTKSProjectFolderName, dstTKSProjectAboveDirectory))
            {
                errReport.result = true;
                set["NoIdenticalFolder"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The destination directory does not contain the identical folder.";
                set["NoIdenticalFolder"] = errReport;
            }
        }

        private void CheckRestoreDestinationWithinSource(ref Dictionary<string, ErrorReport> set)
        {
            // Records "RestoreDestinationNotWithinSource" from a case-insensitive string
            // comparison of the source folder and the destination parent, so "D:\P\Proj\" against
            // "d:\p\proj\" fails. When CheckAvailability got no destination it copied the source
            // folder into the destination field, so copy and restore fail here.
            if (String.Compare(srcTKSProjectDirectory, dstTKSProjectAboveDirectory, true) != 0)
            {
                errReport.result = true;
                set["RestoreDestinationNotWithinSource"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "You must specify a different destination folder.";
                set["RestoreDestinationNotWithinSource"] = errReport;
            }
        }
        private void CheckDatabaseInfo(ref Dictionary<string, ErrorReport> set)
        {

            // Reads the portable project's databaseinfo file into dbDataName, dbLogName and
            // srcDatabaseName, then requires "<srcDatabaseName>.bak" beside it, recording
            // "DatabaseInfoFound". The backup check uses the name just read, so the two calls
            // cannot be swapped. StartAttach and StartRestore pass these three fields to
            // RestoreDatabase.
            string databaseInfo = srcTKSProjectDirectory + "databaseinfo";
            bool infoFound = FileSystemAccessor.GetDatabaseFilesInfo(databaseInfo, out dbDataName, out dbLogName, out srcDatabaseName);
            bool backupFound = FileSystemAccessor.CheckBackupDBFile(srcTKSProjectDirectory + srcDatabaseName + ".bak");
            if (infoFound && backupFound)
            {
                errReport.result = true;
                set["DatabaseInfoFound"] = errReport;
            }
            else
            {
                errReport.result = false;
                errReport.comments = "The portable project has been corrupted. The selected operation cannot continue.";
                set["DatabaseInfoFound"] = errReport;
            }            
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Set by CheckIfIdenticalRestoreFolderExists; null until a restore or attach check has
        /// run.
        /// </summary>
        public string DestinationFolderName
        {
            get { return dstTKSFolderName; }
        }
        /// <summary>
        /// Holds the last value written: from the project, from the databaseinfo file, or from an
        /// auto SSE attach.
        /// </summary>
        public string SourceDatabaseName
        {
            get { return srcDatabaseName; }
        }
        /// <summary>
        /// Set by CheckIfDestinationDatabaseExists, or to the source name by StartMove.
        /// </summary>
        public string DestinationDatabaseName
        {
            get { return this.dstDatabaseName; }
        }
        /// <summary>
        /// Set by the Process methods from the parent directory and folder name, and by
        /// CheckIfIdenticalRestoreFolderExists.
        /// </summary>
        public string DestinationTKSDirectoryName
        {
            get { return dstTKSProjectDirectory; }
        }
        /// <summary>
        /// Set by ProcessBackup before its thread starts, and by StartArchive only after the
        /// archive folder has been renamed.
        /// </summary>
        public string DestinationArchivedDirectory
        {
            get { return dstArchivedDirectory; }
        }

        public void ScoutShares(out List<DirectorySharing> list)
        {
            // Builds the list of local file-system shares used by CheckDirectorySharing. Each
            // entry pairs the share's local path, forced to end in a backslash, with the share's
            // string form as its UNC name. Other share types are printed to the console but
            // skipped. When the share collection is null the list stays empty, so later lookups
            // return null.
            list = new List<DirectorySharing>();
            Console.WriteLine("\nShares on local computer:");
            DirectorySharing d = new DirectorySharing();
            ShareCollection shares = ShareCollection.LocalShares;
            if (shares != null)
            {
                foreach (Share share in shares)
                {
                    Console.WriteLine("{0}: {1} [{2}]", share.ShareType, share, share.Path);
                    if (share.ShareType == ShareType.FileSystem)
                    {
                        d.localName = share.Path;
                        // The trailing backslash makes DirectoryPrefixMatch match whole folders
                        // only, so "C:\Data\" cannot match "C:\Database\".
                        if (d.localName.LastIndexOf(@"\") != d.localName.Length - 1)
                            d.localName = d.localName + @"\";
                        d.uncName = share.ToString();
                        list.Add(d);
                    }
                }
            }
            else
            {
                Console.WriteLine("Unable to enumerate the local shares.");
            }
        }

        public void CheckAvailability(string srcDirectory, string fileName, string dstDirectory, OperationType opType, ref Dictionary<string, ErrorReport> list)
        {
            //format directory
            if (dstDirectory != null)
            {
                // Forces a trailing backslash so later concatenations such as parent + folder name
                // + "\" form valid paths.
                if (dstDirectory.LastIndexOf(@"\") != (dstDirectory.Length - 1))
                {
                    dstDirectory += @"\";
                }
            }

            // The share list is refreshed on every call, before any host lookup that may need it.
            ScoutShares(out this.dirList);

            // srcDirectory may come back in UNC form, and that form is what gets stored below.
            GetSourceComputerName(ref srcDirectory);
            if (dstDirectory != null)
                GetDestinationComputerName(ref dstDirectory);

            srcTKSProjectDirectory = srcDirectory;

            // Drops the trailing backslash and keeps the last segment, so "\\srv\p\Proj\" gives
            // "Proj".
            srcTKSProjectFolderName = srcTKSProjectDirectory.Substring(0, srcTKSProjectDirectory.Length - 1);
            int i = srcTKSProjectFolderName.LastIndexOf(@"\");
            srcTKSProjectFolderName = srcTKSProjectFolderName.Substring(i + 1);

            dstTKSProjectAboveDirectory = dstDirectory;
            // With no destination, the destination parent is the source folder itself; the attach
            // branch trims it to the source's parent further down.
            if (dstTKSProjectAboveDirectory == null)
                dstTKSProjectAboveDirectory = srcTKSProjectDirectory;

            tksProjectName = fileName;

            // Certification comes first. It strips the instance suffix from
            // srcComputerName_SqlExpServer, which the comparisons below rely on, and an
            // uncertified project ends the checks.
            CheckTKSProjectVersion(ref list);
            if (!list["CertifiedTKSProject"].result)
                return;

            // The source server counts as local when it names this machine (case-insensitively) or
            // is "." or "(LOCAL)".
            if (String.Compare(this.srcComputerName_SqlExpServer, System.Environment.MachineName, true) == 0 || string.Compare(this.srcComputerName_SqlExpServer, ".") == 0 || string.Compare(this.srcComputerName_SqlExpServer.ToUpper(), "(LOCAL)") == 0)
            {
                m_form.IsSourceSqlExpressServerLocal = true;
            }
            else
            {
                m_form.IsSourceSqlExpressServerLocal = false;
            }

            // IsSourceSqlExpressServerLocalToProject means the SQL server and the project folder
            // are on the same host.
            if (String.Compare(this.srcComputerName_SqlExpServer, this.srcComputerName_Proj, true) == 0)
            {
                m_form.IsSourceSqlExpressServerLocalToProject = true;
            }
            else
            {
                m_form.IsSourceSqlExpressServerLocalToProject = false;
            }

            // Unlike the source test, only the machine name is compared here.
            if (String.Compare(m_form.dstComputerName_SqlExpServer, System.Environment.MachineName, true) == 0)
            {
                m_form.IsDstSqlExpressServerLocal = true;                
            }
            else
            {
                m_form.IsDstSqlExpressServerLocal = false;
            }

            // Compares the destination SQL server with the host of the destination directory found
            // by GetDestinationComputerName.
            if (String.Compare(m_form.dstComputerName_SqlExpServer, dstComputerName, true) == 0)
            {
                m_form.IsDstSqlExpressServerLocalToProject = true;
            }
            else
            {
                m_form.IsDstSqlExpressServerLocalToProject = false;
            }

            // Archive, backup and copy first let an auto SSE project be converted. A true result
            // from CheckAutoSSEProject ends all checks with an "SSEProject" entry.
            switch (opType)
            {
                case (OperationType.PROJECT_ARCHIVE):
                case (OperationType.PROJECT_BACKUP):
                case (OperationType.PROJECT_COPY):
                    {
                        if (CheckAutoSSEProject(srcDirectory, fileName, ref list))
                        {
                            return;
                        }
                    }
            break;
            }
            
            switch (opType)
            {
                case (OperationType.PROJECT_ARCHIVE):
                    {
                        //CheckIfSourceSQLExpressRunning
                        CheckIfSourceSQLExpressRunning(ref list);
                        if (list["srcSqlExpressRunning"].result)
                        {
                            //Check Source Database Exists
                            CheckIfSourceDatabaseExists(ref list);
                        }
                        // When the server is not running, "SourceDBExists" was never added; the ||
                        // short-circuits, so that key is not read.
                        if (!list["srcSqlExpressRunning"].result || !list["SourceDBExists"].result)
                            return;

                        //Check if a TKS Project is using
                        CheckIfTKSProjectUsing(ref list);

                        // CheckPermissions throws rather than recording an entry, so a failed
                        // trial leaves this method through an exception.
                        CheckPermissions(ref list, opType);

                        CheckFreeDisk(ref list, opType);
                    }
                    break;
                case (OperationType.PROJECT_BACKUP):
                    {
                        //CheckIfSourceSQLExpressRunning
                        CheckIfSourceSQLExpressRunning(ref list);
                        if (list["srcSqlExpressRunning"].result)
                        {
                            //Check Source Database Exists
                            CheckIfSourceDatabaseExists(ref list);
                        }
                        if (!list["srcSqlExpressRunning"].result || !list["SourceDBExists"].result)
                            return;

                        //Check if a TKS Project is using
                        CheckIfTKSProjectUsing(ref list);

                        CheckPermissions(ref list, opType);

                        CheckFreeDisk(ref list, opType);
                    }
                    break;
                // Copy checks run in dependency order: destination differs from source; source
                // server and database; lock; destination server and database name; then either the
                // local-only permission test or the remote chain below; finally disk space and
                // folder clash.
                case (OperationType.PROJECT_COPY):
                    {
                        //Restore Destination Directory must not be placed within the Source Directory
                        CheckRestoreDestinationWithinSource(ref list);
                        if (!list["RestoreDestinationNotWithinSource"].result)
                            return;

                        //CheckIfSourceSQLExpressRunning
                        CheckIfSourceSQLExpressRunning(ref list);
                        if (list["srcSqlExpressRunning"].result)
                        {
                            //Check Source Database Exists
                            CheckIfSourceDatabaseExists(ref list);
                        }
                        if (!list["srcSqlExpressRunning"].result || !list["SourceDBExists"].result)
                            return;

                        //Check if a TKS Project is using
                        CheckIfTKSProjectUsing(ref list);

                        //CheckIfDestinationSQLExpressRunning
                        CheckIfDestinationSQLExpressRunning(ref list);
                        if (list["dstSqlExpressRunning"].result)
                        {
                            //Check Destination Database Exists
                            CheckIfDestinationDatabaseExists(ref list);
                        }


                        // The short path applies only when both servers are this machine and the
                        // destination server shares a host with the destination folder. Every
                        // other combination goes through the chain in the else branch.
                        if (m_form.IsSourceSqlExpressServerLocal && m_form.IsDstSqlExpressServerLocal && m_form.IsDstSqlExpressServerLocalToProject)
                        {
                            CheckPermissions(ref list, opType);
                        }
                        else
                        {
                            // local to another, another local to local,  another local to another

                            //CheckFullAccessOfSrcDirectory
                            CheckFullAccessOfSrcDirectory(srcDirectory, ref list);

                            //Report NTFS for the Destination directory.
                            CheckDstDirFileSystemInfo(ref list, dstDirectory);

                            // Each break in this chain leaves the switch, not the method. The
                            // remaining copy checks, CheckFreeDisk and
                            // CheckIfIdenticalFolderExists are skipped, but
                            // InitializeSpecialFileList still runs.
                            if (list["IsNTFS"].result)
                            {
                                //CheckDestinationDirSharing
                                CheckDestinationDirSharing(ref list);
                            }
                            else
                            {
                                break;
                            }


                            if (list["dstDirectorySharing"].result)
                            {
                                //CheckDestinationDirPermission
                                CheckDestinationDirPermission(ref list);
                            }
                            else
                            {
                                break;
                            }

                            if (list["dstDirectoryPermission"].result)
                            {
                                //CheckSQLEServerBackupToDstDir
                                CheckSQLEServerBackupToDstDir(dstDirectory, ref list, opType);
                            }
                            else
                            {
                                break;
                            }

                            // Passing the copy type guarantees that CheckSQLEServerBackupToDstDir
                            // added "SqlAccountPriv", so this read cannot miss.
                            if (!list["SqlAccountPriv"].result)
                            {
                                break;
                            }
                        }

                        CheckFreeDisk(ref list, opType);

                        //Check If Identical Folder Exists
                        CheckIfIdenticalFolderExists(ref list);
                    }
                    break;
                case (OperationType.PROJECT_DELETE):
                    // A simple SSE project is deleted without contacting the SQL server, so only
                    // the lock check runs for it.
                    if(!SSEOperations.IsSSESimpleProject(srcTKSProjectDirectory, tksProjectName))
                    {
                        //CheckIfSourceSQLExpressRunning
                        CheckIfSourceSQLExpressRunning(ref list);
                        if (list["srcSqlExpressRunning"].result)
                        {
                            //Check Source Database Exists
                            CheckIfSourceDatabaseExists(ref list);
                        }
                        if (!list["srcSqlExpressRunning"].result || !list["SourceDBExists"].result)
                            return;
                    }
                    //Check if a TKS Project is using
                    CheckIfTKSProjectUsing(ref list);

                    break;
                // Move runs no SQL server or database checks.
                case (OperationType.PROJECT_MOVE):
                    //Check if a TKS Project is using
                    CheckIfTKSProjectUsing(ref list);

                    //Check Destination and Source Permissions
                    CheckDirectoryPermissions(opType, ref list);

                    CheckFreeDisk(ref list, opType);

                    //Check If Identical Folder Exists
                    CheckIfIdenticalFolderExists(ref list);

                    break;
                case (OperationType.PROJECT_ATTACH):
                    {                                                
                        //Remove Dir name from dst
                        string tmp = this.dstTKSProjectAboveDirectory;
                        // The destination parent becomes the source folder's parent.
                        // "D:\P\Proj_Portable\" trims to "D:\P\Proj_Portable", the last backslash
                        // is at 4, and Substring(0, 5) gives "D:\P\".
                        tmp = tmp.Substring(0, tmp.Length - 1);

                        int index = tmp.LastIndexOf(@"\");
                        this.dstTKSProjectAboveDirectory = tmp.Substring(0, index + 1);

                        //Check implicit database exists
                        CheckDatabaseInfo(ref list);
                        // Without the databaseinfo data and the backup file nothing below can
                        // succeed, so the checks stop.
                        if (!list["DatabaseInfoFound"].result)
                            return;

                        //CheckIfDestinationSQLExpressRunning
                        CheckIfDestinationSQLExpressRunning(ref list);
                        if (list["dstSqlExpressRunning"].result)
                        {
                            //Check Destination Database Exists
                            CheckIfDestinationDatabaseExists(ref list);
                        }
               
                        //Check Destination and Source Permissions
                        CheckPermissions(ref list, opType);

                        CheckFreeDisk(ref list, opType);

                        //Check Restore destination folder
                        CheckIfIdenticalRestoreFolderExists(ref list, opType);
                        
                    }
                    break;
                // Restore checks: destination differs from source; databaseinfo and backup
                // present; destination server and database name; trial restore through
                // CheckPermissions; disk space; then the target folder name.
                case (OperationType.PROJECT_RESTORE):
                    //Restore Destination Directory must not be placed within the Source Directory
                    CheckRestoreDestinationWithinSource(ref list);
                    if (!list["RestoreDestinationNotWithinSource"].result)
                        return;

                    //Check for Database Backup file
                    CheckDatabaseInfo(ref list);
                    if (!list["DatabaseInfoFound"].result)
                        return;

                    //CheckIfDestinationSQLExpressRunning
                    CheckIfDestinationSQLExpressRunning(ref list);
                    if (list["dstSqlExpressRunning"].result)
                    {
                        //Check Destination Database Exists
                        CheckIfDestinationDatabaseExists(ref list);
                    }

                    //Check Destination and Source Permissions
                    CheckPermissions(ref list, opType);

                    //CheckFreeDisk
                    CheckFreeDisk(ref list, opType);

                    //Check Restore destination folder
                    CheckIfIdenticalRestoreFolderExists(ref list, opType);
                    break;
            }

            // Reached only when no early return fired; adds the project XML and databaseinfo.xml
            // names to the static list.
            InitializeSpecialFileList();                      
        }

        // check the source project, 
        // if it is a ASSE project, it can be copied, deleted and moved without doing the file operation
        internal bool CheckAutoSSEProject(string projectPath, string projectName, ref Dictionary<string, ErrorReport> list)
        {            
            // Returns true when the caller should stop checking. For a simple SSE project the user
            // is asked whether to convert it. On Yes, the database is attached to the source
            // server and the returned name replaces srcDatabaseName, so later checks and threads
            // use the attached database. If the attach fails, or the user answers No, an
            // "SSEProject" failure is recorded and true is returned. Any other project returns
            // false and adds nothing.
            bool needToReturn = false; 
            if (SSEOperations.IsSSESimpleProject(projectPath, projectName))
            {
                needToReturn = false;
                string msg = "This project has the auto portability configuration and can be copied, moved or deleted without using this tool.";
                msg += "\n\nThe selected option will change the project to Manual SSE.";
                msg += "\n\nDo you want to continue?";
                // The question box is modal and shown on the thread that called CheckAvailability.
                if (MessageBox.Show(msg, "Convert to Manual SSE", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // A zero handle is passed as the window handle.
                    IntPtr hWndMain = new IntPtr();
                    string databaseName = string.Empty;
                    // SSEOperations expects the server name including the RALBERIO instance, which
                    // was stripped in CheckTKSProjectVersion.
                    string tmpSrcComputerName = srcComputerName_SqlExpServer + @"\SMTKINGDOM";
                    if (SSEOperations.AttachDatabase(hWndMain, projectPath, projectName, ref tmpSrcComputerName, ref databaseName))
                    {
                        srcDatabaseName = databaseName;
                        needToReturn = false;
                    }
                    else
                    {
                        errReport.result = false;
                        errReport.comments = "Auto SSE project fails to attach.";
                        list["SSEProject"] = errReport;
                        needToReturn = true;

                    }                    
                }
                else
                {
                    errReport.result = false;
                    errReport.comments = "The source project is a SSE Project. It is already portable.";                    
                    list["SSEProject"] = errReport;
                    needToReturn = true;
                }
            }
            return needToReturn;
        }
        private void CheckPermissions(ref Dictionary<string, ErrorReport> set, OperationType opType)
        {
            // Tests, before any real work, that the SQL server can write or read the files the
            // operation will need. It reports a failure by throwing ApplicationException with a
            // message for the user, not by recording an entry. Trial backups copy the "model"
            // database under a unique "model_<guid>" name and are deleted afterwards. Only
            // archive, backup, restore and attach have cases; any other type returns without doing
            // anything.
            string backupFile = null;
            string databaseName = "model";

            string tmpDBName = null;
            string tmpDirectory = null;

            switch (opType)
            {
                case (OperationType.PROJECT_ARCHIVE):
                    backupFile = null;
                    databaseName = "model";
                    tmpDBName = null;
                    tmpDirectory = null;

                    // When the source server is remote, a source path not in UNC form is rejected
                    // before the trial.
                    if (!m_form.IsSourceSqlExpressServerLocal && (String.Compare(srcTKSProjectDirectory.Substring(0, 2), "\\\\") != 0))
                    {
                        string msg = "The SQL Server Express instance for this project is remote.  You must specify a UNC share path to the project.";
                        throw new ApplicationException(msg);
                    }

                    try
                    {
                        // The GUID makes each trial backup name distinct, so repeated trials do
                        // not collide with each other.
                        tmpDBName = databaseName + "_" + Guid.NewGuid().ToString();
                        this.BackupDatabase(this.srcComputerName_SqlExpServer, this.srcTKSProjectDirectory, databaseName, tmpDBName, ref backupFile);
                    }
                    catch (Exception ex)
                    {
                        FileSystemAccessor.DeleteFile(backupFile, true);
                        string msg = "SQL Server Express cannot create a backup in the target directory.  Verify that you can grant permissions to NETWORK SERVICE (SQL Server Express) to access the target directory or change the destination to a local directory.";
                        throw new ApplicationException(msg, ex);
                    }
                    FileSystemAccessor.DeleteFile(backupFile, true);
                    break;
                case (OperationType.PROJECT_BACKUP):
                        backupFile = null;
                        databaseName = "model";
                        tmpDBName = null;
                        tmpDirectory = null;

                        // For backup it is the destination that must be reachable, so a remote
                        // source server with a local-form destination parent is rejected.
                        if (!m_form.IsSourceSqlExpressServerLocal && (String.Compare(dstTKSProjectAboveDirectory.Substring(0, 2), "\\\\") != 0))
                        {
                            string msg = "The SQL Server Express instance for this project is remote.  You must either specify a UNC share for the destination or run this utility on the machine " + this.srcComputerName_SqlExpServer;
                            throw new ApplicationException(msg);
                        }

                        try
                        {
                            tmpDirectory = System.Guid.NewGuid().ToString() + "\\";
                            // With parent "\\srv\d\" the trial folder becomes "\\srv\d\<guid>\";
                            // Path.Combine keeps the parent's trailing backslash and appends the
                            // GUID segment.
                            tmpDirectory = System.IO.Path.Combine(dstTKSProjectAboveDirectory, tmpDirectory);

                            FileSystemAccessor.CreateFolder(tmpDirectory);
                        }
                        catch (Exception ex)
                        {
                            // On failure the possibly half-created folder is removed before the
                            // wrapped exception is thrown.
                            FileSystemAccessor.DeleteDirectory(tmpDirectory, true);
                            string msg = "The application encountered a problem while testing the creation of destination directory.  You may not have adequate permissions.";
                            throw new ApplicationException(msg, ex);
                        }

                        try
                        {
                            tmpDBName = databaseName + "_" + Guid.NewGuid().ToString();
                            this.BackupDatabase(this.srcComputerName_SqlExpServer, tmpDirectory, databaseName, tmpDBName, ref backupFile);
                        }
                        catch (Exception ex)
                        {
                            FileSystemAccessor.DeleteFile(backupFile, true);
                            string msg = "SQL Server Express cannot create a backup in the target directory.  Verify that you can grant permissions to NETWORK SERVICE (SQL Server Express) to access the target directory or change the destination to a local directory.";
                            throw new ApplicationException(msg, ex);
                        }

                        FileSystemAccessor.DeleteFile(backupFile, true);
                        // The trial folder is deleted only after the backup file inside it.
                        FileSystemAccessor.DeleteDirectory(tmpDirectory, true);
                    break;
                case (OperationType.PROJECT_RESTORE):
                case (OperationType.PROJECT_ATTACH):
                    backupFile = null;
                    databaseName = "model";
                    tmpDBName = null;
                    tmpDirectory = null;

                    // The restore reads the backup from the source folder. Unless the destination
                    // server is the project's host, the folder must therefore be given as a UNC
                    // path.
                    if (String.Compare(m_form.dstComputerName_SqlExpServer, this.srcComputerName_Proj, true) != 0 && (String.Compare(srcTKSProjectDirectory.Substring(0, 2), "\\\\") != 0))
                    {
                        string msg = "The destination SQL Server Express instance is remote from the portable project.\nDo one of the following:  \n·         Move the source portable project folder to the SQL Server Express instance machine OR \n·         Share the source project folder to \u2018Everyone, and grant \u2018Everyone\u2019 read permissions";
                        throw new ApplicationException(msg);
                    }
                    
                    try
                    {
                        tmpDirectory = System.Guid.NewGuid().ToString() + "\\";
                        tmpDirectory = System.IO.Path.Combine(dstTKSProjectAboveDirectory, tmpDirectory);

                        FileSystemAccessor.CreateFolder(tmpDirectory);
                    }
                    catch (Exception ex)
                    {
                        FileSystemAccessor.DeleteDirectory(tmpDirectory, true);
                        string msg = "The application encountered a problem while testing the creation of destination directory.  Please ensure you have adequate write permissions.";
                        throw new ApplicationException(msg, ex);
                    }
                    finally
                    {
                        // The finally removes the trial folder on success as well; this step only
                        // proves that a folder can be created there.
                        FileSystemAccessor.DeleteDirectory(tmpDirectory, true);
                    }

                    try
                    {
                        //Need to set permission on the source database file, so sql express service can have access it.

                        FileSystemAccessor.AddFileSecurity(srcTKSProjectDirectory + srcDatabaseName + ".bak", "NT AUTHORITY\\NETWORK SERVICE", FileSystemRights.FullControl, AccessControlType.Allow);
                        // NETWORK SERVICE first gets full control of the backup file, then the
                        // destination server is asked to check that it can restore from it. A
                        // false result and any exception from either call both surface as one
                        // ApplicationException with the share hint, with the original kept as the
                        // inner exception.
                        if (this.dbAccessor.CheckRestoreDatabase(m_form.dstComputerName_SqlExpServer, srcTKSProjectDirectory, srcDatabaseName + ".bak") == false)
                        {
                            throw new ApplicationException("Problem accessing database backup file");
                        }                            
                    }
                    catch (Exception ex)
                    {
                        string msg = "The application encountered a problem while checking the database backup file.  You most likely need a public share on the source project folder.";
                        throw new ApplicationException(msg, ex);
                    }
                    break;

            }
        }

        public void InitializeSpecialFileList()
        {
            // Adds "<project>.xml" and "databaseinfo.xml" to the static specialFileList, which the
            // constructor clears.
            string fileName = this.tksProjectName + ".xml";
            specialFileList.Add(fileName);
            fileName = "databaseinfo.xml";
            specialFileList.Add(fileName);

        }
        #endregion

        #region Private Methods
        private void CreateMoveThread()
        {
            // A new Thread is a foreground thread by default, so the process stays alive until the
            // move finishes.
            Thread moveThread = new Thread(StartMove);
            moveThread.Start();
        }

        private void StartMove()
        {                         
            // Worker for a move. It copies the whole folder, database files included, to
            // dstTKSProjectDirectory, verifies the copy on request, then deletes the source folder
            // unless the user broke off. The database name does not change, so dstDatabaseName
            // takes srcDatabaseName. All UI work goes through m_form.Invoke, which runs the form's
            // delegate on its UI thread and waits for it.
            this.dstDatabaseName = this.srcDatabaseName;

            try
            {
                m_form.Invoke(m_form.m_ShowProgressbarWindow);
                // Short pause after opening the progress window, before copying starts.
                Thread.Sleep(100);

                fsAccessor.CopyFilesFromSrcToDstIncludeDBFiles(srcTKSProjectDirectory, dstTKSProjectDirectory);

                // FileCopyVerification is a one-shot flag set by the Process method. It is cleared
                // before verifying, so a later operation starts with verification off unless asked
                // again.
                if (!BreakController.BreakSign && SynchronizationController.FileCopyVerification)
                {
                    SynchronizationController.FileCopyVerification = false;
                    m_form.Invoke(m_form.m_ValidationProgress);
                    fsAccessor.FileCopyVerification(srcTKSProjectDirectory, dstTKSProjectDirectory);
                }
            }

            catch (FileOperationException ex)
            {
                Console.WriteLine(ex.ToString());
                // A failure here keeps the source folder; the method reports, closes the window
                // and returns before the deletion step.
                m_form.ExSave = new ApplicationException(messageString, ex);
                m_form.Invoke(m_form.m_OperationFailure);
                m_form.Invoke(m_form.m_CloseWindow);
                return;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                m_form.ExSave = new ApplicationException(messageString, ex);
                m_form.Invoke(m_form.m_OperationFailure);
                m_form.Invoke(m_form.m_CloseWindow);
                return;
            }

            try
            {
                //Delete the source folder
                if (!BreakController.BreakSign)
                {
                    // The source is deleted only after a copy that was not broken off.
                    FileSystemAccessor.DeleteDirectory(this.srcTKSProjectDirectory, false);
                }
            }
            catch (Exception ex)
            {
                string msg = "All files have been successfully copied to the destination folder. The source files are no longer required. However, the application is unable to delete one or more of the files in the source folder. Please use Windows to delete remaining SOURCE files.";
                // This box is shown from the worker thread.
                MessageBox.Show(msg, "Unable to Delete Source Folder", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                Console.WriteLine(ex.ToString());
                m_form.ExSave = new ApplicationException(msg, ex);
                m_form.Invoke(m_form.m_OperationFailure);
            }
            finally
            {
                // The window is closed whether the deletion succeeded or failed.
                m_form.Invoke(m_form.m_CloseWindow);
            }
        }

        private void CreateAttachDBThread()
        {
            // Starts StartAttach on a new foreground thread, so ProcessAttach returns at once.
            Thread attachThread = new Thread(StartAttach);
            attachThread.Start();
        }

        private void StartAttach()
        {                        
            // Worker for an attach. It restores the database from the backup already in the
            // portable folder into the destination server as dstDatabaseName, using the file
            // directory and logical file names read by CheckDatabaseInfo. It then removes auto SSE
            // leftovers, rewrites the project XML to point at the new database and servers, and
            // applies RestoreBackupTKSProjectFile. Finally, when the destination folder differs
            // from the source, the backup and databaseinfo.xml are deleted and the folder is
            // renamed to the destination.
            try
            {
                m_form.Invoke(m_form.m_ShowProgressbarWindow);
                Thread.Sleep(100);

                string backupFile = srcDatabaseName + ".bak";
                
                // Two progress units are set for this operation, and the backup file name is shown
                // as the current item.
                m_form.Invoke(m_form.m_SetProgressbarScope, 2);
                m_form.Invoke(m_form.m_UpdateString, backupFile);
                
                try
                {
                    dbAccessor.RestoreDatabase(m_form.dstComputerName_SqlExpServer, dstDatabaseName, srcTKSProjectDirectory, srcDatabaseName, dstDatabaseFilesDir, dbDataName, dbLogName);

                    //workaround for auto SSE copy.
                    ClearAutoSSELeftoverDatabaseFiles(srcTKSProjectDirectory, tksProjectName);

                    // The XML records both database names, the project's host and the destination
                    // server.
                    fsAccessor.WriteTKSProjXMLFile(srcTKSProjectDirectory + tksProjectName, srcDatabaseName, dstDatabaseName, srcComputerName_Proj, m_form.dstComputerName_SqlExpServer);
                    fsAccessor.RestoreBackupTKSProjectFile(srcTKSProjectDirectory, tksProjectName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    m_form.ExSave = new ApplicationException(messageString, ex);
                    m_form.Invoke(m_form.m_OperationFailure);
                    m_form.Invoke(m_form.m_CloseWindow);
                    return;
                }
                
                try
                {
                    // When source and destination folders are equal, the portable files are kept
                    // and nothing is renamed.
                    if (String.Compare(srcTKSProjectDirectory , dstTKSProjectDirectory) != 0)
                    {
                        FileSystemAccessor.DeleteFile(srcTKSProjectDirectory + srcDatabaseName + ".bak", true);
                        FileSystemAccessor.DeleteFile(srcTKSProjectDirectory + "databaseinfo.xml", true);

                        FileSystemAccessor.RenameDirectory(srcTKSProjectDirectory, dstTKSProjectDirectory);
                    }
                }
                catch (Exception ex)
                {
                    //----------------------------------------------------
                    // Notify user that the database is backup up
                    // Action: Notify user of the error, go back to the main GUI
                    //----------------------------------------------------
                    string msg = "The project was successfully created. However KINGDOM was unable to rename the project folder " + srcTKSProjectDirectory;
                    // The message tells the user the project was created; the rename failure is
                    // still passed on to OperationFailure.
                    MessageBox.Show(msg, "Operation Complete with Issues", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    Console.WriteLine(ex.ToString());
                    m_form.ExSave = new ApplicationException(msg, ex);
                    m_form.Invoke(m_form.m_OperationFailure);                   
                    m_form.Invoke(m_form.m_CloseWindow);
                    return;
                }         
            }
            catch (BreakException ex)
            {
                // A user break is only logged; the finally still closes the window.
                Console.WriteLine(ex.BreakMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                m_form.ExSave = new ApplicationException(messageString, ex);
                m_form.Invoke(m_form.m_OperationFailure);
            }
            finally
            {
                m_form.Invoke(m_form.m_CloseWindow);
            }
        }

        private void CreateRestoreThread()
        {            
            // Starts StartRestore on a new foreground thread.
            Thread restoreThread = new Thread(StartRestore);
            restoreThread.Start();            
        }

        private void StartRestore()
        {
            // Worker for a restore. It copies the portable folder to dstTKSProjectDirectory,
            // passing the backup file name to CopyDirectory. It then fixes up the project file and
            // XML in the copy and restores the database from the backup in the source folder into
            // dstDatabaseName on the destination server. Auto SSE leftovers in the destination are
            // cleared, and the copy is verified on request. During the database restore a separate
            // UpdateProgress thread keeps stepping the progress bar.
            try
            {
                m_form.Invoke(m_form.m_ShowProgressbarWindow);
                Thread.Sleep(100);
                string backupFile = srcDatabaseName + ".bak";

                fsAccessor.CopyDirectory(srcTKSProjectDirectory, dstTKSProjectDirectory, backupFile, false);                              

                if (!BreakController.BreakSign)
                {
                    // The project file and XML in the destination are written before the database
                    // exists; the XML already names dstDatabaseName.
                    fsAccessor.RestoreBackupTKSProjectFile(dstTKSProjectDirectory, tksProjectName);

                    fsAccessor.WriteTKSProjXMLFile(dstTKSProjectDirectory + tksProjectName, srcDatabaseName, dstDatabaseName, srcComputerName_Proj, m_form.dstComputerName_SqlExpServer);

                    //workaround for auto SSE copy.
                    //clear Auto created database files if exist
                    {
                        string msg = "Restoring the database. This operation may take a long time.";

                        // An AutoResetEvent set with no waiter stays signaled. Resetting it before
                        // the progress thread starts keeps a leftover Set from ending the new
                        // thread at once.
                        _endUpdateProgressBarThreadEvent.Reset();
                        Thread thread = new Thread(this.UpdateProgress);
                        thread.Start();

                        m_form.Invoke(m_form.m_UpdateSimpleProgressString, msg);
                        // The restore reads from srcTKSProjectDirectory, so the source folder must
                        // still hold the backup file at this point.
                        dbAccessor.RestoreDatabase(m_form.dstComputerName_SqlExpServer, dstDatabaseName,
                            srcTKSProjectDirectory, srcDatabaseName, dstDatabaseFilesDir, dbDataName, dbLogName);
                    };

                    // Removes mdf and ldf files named after the project from the destination
                    // folder.
                    ClearAutoSSELeftoverDatabaseFiles(dstTKSProjectDirectory, tksProjectName);

                    if (SynchronizationController.FileCopyVerification)
                    {
                        SynchronizationController.FileCopyVerification = false;

                        m_form.Invoke(m_form.m_ValidationProgress);
                        fsAccessor.FileCopyVerification(srcTKSProjectDirectory, dstTKSProjectDirectory);
                    }                    
                }
            }
            catch (BreakException ex)
            {
                // Every exit sets the event so the progress thread leaves its loop; the finally
                // sets it again, which covers the success path.
                _endUpdateProgressBarThreadEvent.Set();
                Console.WriteLine(ex.BreakMessage);
            }
            catch (Exception ex)
            {
                _endUpdateProgressBarThreadEvent.Set();
                Console.WriteLine(ex.ToString());
                m_form.ExSave = new ApplicationException(messageString, ex);
                m_form.Invoke(m_form.m_OperationFailure);
            }
            finally
            {                
                _endUpdateProgressBarThreadEvent.Set();
                m_form.Invoke(m_form.m_CloseWindow);
            }
        }

        private void UpdateProgress()
        {
            // Runs on its own thread. It sets the bar to 300 units and performs one step every
            // 2000 ms until _endUpdateProgressBarThreadEvent is set. WaitOne returns false on
            // timeout, which keeps the loop going, and true once the event is set. Example: a
            // restore lasting 30 seconds produces 15 steps.
            m_form.Invoke(m_form.m_SetProgressbarScope, 300);

            int timeOutMilliseconds = 2000;
            while (!_endUpdateProgressBarThreadEvent.WaitOne(timeOutMilliseconds))
            {
                m_form.Invoke(m_form.m_ProgressBarPerformStep);
            }
        }

        private void CreateArchiveThread()
        {
            // Starts StartArchive on a new foreground thread.
            Thread archiveThread = new Thread(StartArchive);
            archiveThread.Start();
        }

        private void CreateBackupThread()
        {
            // Starts StartBackup on a new foreground thread; ProcessBackup has already written the
            // database backup into dstArchivedDirectory.
            Thread backupThread = new Thread(StartBackup);
            backupThread.Start();
        }

        private void StartBackup()
        {
            // Worker for a backup. It copies the project folder into dstArchivedDirectory and,
            // unless broken off, applies BackupTKSProjectName to the copy. It then reads the
            // source database's physical file names and writes them, with the database name, into
            // a databaseinfo file in the copy. A simple SSE project's database is then detached
            // from the source server. CheckDatabaseInfo reads these files for a later restore.
            try
            {
                m_form.Invoke(m_form.m_ShowProgressbarWindow);
                Thread.Sleep(100);

                fsAccessor.CopyFilesFromSrcToDst(this.srcTKSProjectDirectory, dstArchivedDirectory);

                if (!BreakController.BreakSign)
                {
                    fsAccessor.BackupTKSProjectName(dstArchivedDirectory, tksProjectName);

                    // Refreshes dbDataName, dbLogName and srcDatabaseFilesDir from the source
                    // server before they are written out.
                    DatabaseAccessor.GetPhysicalFileNameOfDatabase(this.srcComputerName_SqlExpServer, srcDatabaseName, out dbDataName, out dbLogName, out this.srcDatabaseFilesDir);
                    FileSystemAccessor.WriteDatabaseInfoFile(dstArchivedDirectory, srcDatabaseFilesDir, dbDataName, dbLogName, srcDatabaseName);

                    // Detaching comes after the database's file names have been read.
                    DetachAutoSSEDatabase();

                    //-----------------------
                    // copy verification should be at last, 
                    // becasue database backup need to be deleted as leaving files behind. 
                    //-----------------------
                    if (SynchronizationController.FileCopyVerification)
                    {
                        SynchronizationController.FileCopyVerification = false;

                        m_form.Invoke(m_form.m_ValidationProgress);
                        fsAccessor.FileCopyVerification(srcTKSProjectDirectory, dstArchivedDirectory);
                    }
                }
            }
            catch (BreakException ex)
            {
                Console.WriteLine(ex.BreakMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                m_form.ExSave = new ApplicationException(messageString, ex);
                m_form.Invoke(m_form.m_OperationFailure);
            }
            finally
            {
                m_form.Invoke(m_form.m_CloseWindow);
            }
        }
        /// <summary>
        /// if the project is an ASSE project the database has to be detached.
        /// This is done so because when tks file is created the project has to be
        /// complately portable.
        /// </summary>
        internal void DetachAutoSSEDatabase()
        {
            // Detaches only a simple SSE project's database. The server name gets the instance
            // suffix back because srcComputerName_SqlExpServer holds only the host.
            if (SSEOperations.IsSSESimpleProject(srcTKSProjectDirectory, tksProjectName))
            {
                IntPtr hWndMain = new IntPtr();
                string tmpSrcComputerName = srcComputerName_SqlExpServer + @"\SMTKINGDOM";
                SSEOperations.DetachDatabase(hWndMain, tksProjectName, tmpSrcComputerName, srcDatabaseName);
            }
        }

        private void StartArchive()
        {
            // Worker for an archive, done in place. It backs up the database into the source
            // folder, writes the databaseinfo file and applies BackupTKSProjectName. It then drops
            // the source database and renames the source folder to the archived name. A failed
            // first step returns before anything else runs, so the database is dropped only after
            // its backup is written. Later failures are reported as a partial success, since the
            // portable files already exist.
            try
            {
                string dstFolderName = string.Empty;                

                m_form.Invoke(m_form.m_ShowProgressbarWindow);
                Thread.Sleep(100);

                m_form.Invoke(m_form.m_SetProgressbarScope, 2);

                string resultFolderName = null;

                // Archive never verifies a copy, so the flag is cleared.
                SynchronizationController.FileCopyVerification = false;

                // Example: "D:\P\Proj\" becomes "D:\P\Proj" and the last backslash is at 4. The
                // parent "D:\P\" becomes dstTKSProjectAboveDirectory, and "Proj" is kept as the
                // folder name.
                string srcFolderAboveName = srcTKSProjectDirectory.Substring(0, srcTKSProjectDirectory.Length - 1);
                int index = srcFolderAboveName.LastIndexOf(@"\");
                dstTKSProjectAboveDirectory = srcFolderAboveName.Substring(0, index) + "\\";

                srcFolderAboveName = srcFolderAboveName.Substring(index + 1);

                if (!BreakController.BreakSign)
                {
                    //-- need to ensure the project is not run by others
                    FileSystemAccessor.SetFolderName(srcFolderAboveName, ref resultFolderName, OperationType.PROJECT_ARCHIVE);

                    // The database name is shown as the current item.
                    m_form.Invoke(m_form.m_UpdateString, srcDatabaseName);

                    string backupFile = null;

                    try
                    {                        
                        // The backup keeps the source database name, so CheckDatabaseInfo later
                        // finds "<name>.bak" beside the databaseinfo file.
                        this.BackupDatabase(srcComputerName_SqlExpServer, srcTKSProjectDirectory, srcDatabaseName, srcDatabaseName, ref backupFile);                        
                        DatabaseAccessor.GetPhysicalFileNameOfDatabase(this.srcComputerName_SqlExpServer, srcDatabaseName, out dbDataName, out dbLogName, out this.srcDatabaseFilesDir);
                        FileSystemAccessor.WriteDatabaseInfoFile(srcTKSProjectDirectory, srcDatabaseFilesDir, dbDataName, dbLogName, srcDatabaseName);

                        fsAccessor.BackupTKSProjectName(srcTKSProjectDirectory, tksProjectName);                        
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        m_form.ExSave = new ApplicationException(messageString, ex);
                        m_form.Invoke(m_form.m_OperationFailure);
                        m_form.Invoke(m_form.m_CloseWindow);
                        return;
                    }

                    try
                    {
                        // Reached only after the backup, info file and project file steps all
                        // succeeded.
                        dbAccessor.DeleteDatabase(srcComputerName_SqlExpServer, srcDatabaseName);
                    }
                    catch (Exception ex)
                    {
                        string msg = "A portable version of the project was successfully created. However, there are 2 issues:\n       1. KINGDOM was unable to delete the now unused source database " + srcDatabaseName + ". You can safely delete the source database manually.\n       2. KINGDOM was unable to rename the portable project folder " + srcTKSProjectDirectory + ". Renaming is not required to successfully attach the portable database.";
                        MessageBox.Show(msg, "Operation Complete with Issues", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Console.WriteLine(ex.ToString());
                        m_form.ExSave = new ApplicationException(msg, ex);
                        m_form.Invoke(m_form.m_OperationFailure);
                        m_form.Invoke(m_form.m_CloseWindow);
                        return;
                    }

                    

                    try
                    {
                        // SetFolderName turns the source folder name into the archived name for
                        // PROJECT_ARCHIVE. dstArchivedDirectory is that name under the parent,
                        // without a trailing backslash.
                        FileSystemAccessor.SetFolderName(this.srcTKSProjectFolderName, ref dstFolderName, OperationType.PROJECT_ARCHIVE);
                        this.dstArchivedDirectory = dstTKSProjectAboveDirectory + dstFolderName;
                        FileSystemAccessor.RenameDirectory(this.srcTKSProjectDirectory, this.dstArchivedDirectory);
                    }
                    catch (Exception ex)
                    {
                        string msg = "A portable version of the project was successfully created. However KINGDOM was unable to rename the project folder " + srcTKSProjectDirectory + ". Renaming is not required to successfully attach the portable database.";
                        MessageBox.Show(msg, "Operation Complete with Issues", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        Console.WriteLine(ex.ToString());
                        m_form.ExSave = new ApplicationException(msg, ex);
                        m_form.Invoke(m_form.m_OperationFailure);
                        m_form.Invoke(m_form.m_CloseWindow);
                        return;
                    }
                }
            }
            catch (BreakException ex)
            {
                Console.WriteLine(ex.BreakMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                m_form.ExSave = new ApplicationException(messageString, ex);
                m_form.Invoke(m_form.m_OperationFailure);
            }
            finally
            {
                m_form.Invoke(m_form.m_CloseWindow);
            }
        }

        private void CreateCopyThread()
        {
            // Starts StartCopy on a new foreground thread.
            Thread copyThread = new Thread(StartCopy);
            copyThread.Start();
        }

        private void StartCopy()
        {
            // Worker for a copy. It copies the project files into dstTKSProjectDirectory, which
            // ProcessCopy created and filled with "<dstDatabaseName>.bak". It then restores that
            // backup into the destination server as dstDatabaseName, rewrites the project XML,
            // detaches a simple SSE source database and verifies on request. The finally releases
            // the lock taken by ProcessCopy on every path, breaks and failures included.
            try
            {
                m_form.Invoke(m_form.m_ShowProgressbarWindow);
                fsAccessor.CopyFilesFromSrcToDst(this.srcTKSProjectDirectory, this.dstTKSProjectDirectory);

                if (!BreakController.BreakSign)
                {
                    // dbDataName and dbLogName are read from the source database and passed with
                    // dstDatabaseFilesDir to RestoreDatabase.
                    DatabaseAccessor.GetPhysicalFileNameOfDatabase(this.srcComputerName_SqlExpServer, srcDatabaseName, out dbDataName, out dbLogName, out this.srcDatabaseFilesDir);

                    dbAccessor.RestoreDatabase(m_form.dstComputerName_SqlExpServer, dstDatabaseName,
                        dstTKSProjectDirectory, dstDatabaseName, dstDatabaseFilesDir, dbDataName, dbLogName);

                    fsAccessor.WriteTKSProjXMLFile(dstTKSProjectDirectory + tksProjectName, srcDatabaseName, dstDatabaseName, srcComputerName_Proj, m_form.dstComputerName_SqlExpServer);

                    DetachAutoSSEDatabase();

                    if (SynchronizationController.FileCopyVerification)
                    {
                        SynchronizationController.FileCopyVerification = false;
                        m_form.Invoke(m_form.m_ValidationProgress);
                        fsAccessor.FileCopyVerification(this.srcTKSProjectDirectory, this.dstTKSProjectDirectory);
                    }

                    // The temporary backup is deleted last, after the restore and verification.
                    FileSystemAccessor.DeleteFile(dstTKSProjectDirectory + this.dstDatabaseName + ".bak", true);
                }
            }
            catch (BreakException ex)
            {
                Console.WriteLine(ex.BreakMessage);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                m_form.ExSave = new ApplicationException(messageString, ex);
                m_form.Invoke(m_form.m_OperationFailure);
            }
            finally
            {
                fsAccessor.UnLockTKSProject();
                m_form.Invoke(m_form.m_CloseWindow);
            }
        }

        #endregion

        #region Public Methods
        public void ProcessCopy(string folderName, bool verify)
        {
            // Prepares a copy on the calling thread, then hands the rest to StartCopy. The source
            // project is locked first. The destination folder is then created, and NETWORK SERVICE
            // gets full control of it. Next the source server backs up srcDatabaseName into the
            // folder as dstDatabaseName, which CheckIfDestinationDatabaseExists must already have
            // set. Any failure unlocks the project and rethrows, and no thread is started.
            fsAccessor.LockTKSProject(this.srcTKSProjectDirectory + this.tksProjectName);

            SynchronizationController.FileCopyVerification = verify;

            //-----
            //Set Directories
            //-----            
            dstTKSProjectDirectory = dstTKSProjectAboveDirectory + folderName + "\\";

            try
            {
                //--------------
                //grant the SQL Express Server instance account access to the destination directory
                //--------------                

                FileSystemAccessor.CreateFolder(this.dstTKSProjectDirectory);
                // The SQL server writes the backup itself, so its account gets access to the new
                // folder first. The .bak file gets the same rights afterwards for the restore in
                // StartCopy.
                FileSystemAccessor.AddFileSecurity(this.dstTKSProjectDirectory, @"NT AUTHORITY\NETWORK SERVICE", FileSystemRights.FullControl, AccessControlType.Allow);

                dbAccessor.BackupDatabase(this.srcComputerName_SqlExpServer, dstTKSProjectDirectory, this.srcDatabaseName, this.dstDatabaseName);
                FileSystemAccessor.AddFileSecurity(dstTKSProjectDirectory + this.dstDatabaseName + ".bak", @"NT AUTHORITY\NETWORK SERVICE", FileSystemRights.FullControl, AccessControlType.Allow);
            }
            catch (Exception ex)
            {
                fsAccessor.UnLockTKSProject();
                throw(ex);
            }

            CreateCopyThread();                
        }

        public void ProcessMove(string folderName, bool verify)
        {
            // Creates the destination folder, then starts StartMove. The finally unlocks the
            // project whether or not the folder was created. A creation failure propagates, and no
            // thread starts.
            SynchronizationController.FileCopyVerification = verify;

            //-----
            //Set Directories
            //-----            
            dstTKSProjectDirectory = dstTKSProjectAboveDirectory + folderName + "\\";

            try
            {
                FileSystemAccessor.CreateFolder(this.dstTKSProjectDirectory);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                fsAccessor.UnLockTKSProject();
            }

            CreateMoveThread();
        }

        public void ProcessArchive(string folderName, bool verify)
        {
            // No preparation is needed; StartArchive derives every path from
            // srcTKSProjectDirectory itself.
            CreateArchiveThread();
        }

        public void ProcessBackup(string folderName, bool verify, OperationType opType)
        {
            // Prepares a backup on the calling thread. SetFolderName derives the backup folder
            // name from the source folder name for opType, the folder is created under
            // dstTKSProjectAboveDirectory, and the source database is backed up into it under its
            // own name. Only then does StartBackup copy the project files beside it. An exception
            // from any step propagates, and no thread starts.
            string backupFile = null;

            string resultFolderName = null;

            SynchronizationController.FileCopyVerification = verify;

            // Example: "D:\P\Proj\" gives "Proj", which SetFolderName turns into resultFolderName;
            // the backup folder is then parent + that name + "\".
            string srcFolderAboveName = srcTKSProjectDirectory.Substring(0, srcTKSProjectDirectory.Length - 1);
            int index = srcFolderAboveName.LastIndexOf(@"\");
            srcFolderAboveName = srcFolderAboveName.Substring(index + 1);
            try
            {
                //-- need to ensure the project is not run by others
                FileSystemAccessor.SetFolderName(srcFolderAboveName, ref resultFolderName, opType);
                this.dstArchivedDirectory = this.dstTKSProjectAboveDirectory + resultFolderName + "\\";
                FileSystemAccessor.CreateFolder(this.dstArchivedDirectory);

                BackupDatabase(this.srcComputerName_SqlExpServer, dstArchivedDirectory, srcDatabaseName, srcDatabaseName, ref backupFile);

            }
            catch (Exception ex)
            {
                throw ex;
            }

            CreateBackupThread();
        }

        public void ProcessDelete()
        {
                // Deletes synchronously. The source database is dropped first unless the project
                // is simple SSE, then the whole source folder is deleted. A failed drop leaves the
                // folder in place.
                try
                {
                    //we do not delete a SSE file, we only delete the database if it is saved to the disk.
                    if (!SSEOperations.IsSSESimpleProject(this.srcTKSProjectDirectory, this.tksProjectName))
                    {
                        dbAccessor.DeleteDatabase(this.srcComputerName_SqlExpServer, this.srcDatabaseName);
                    }
                    // An exception from the drop or the delete reaches the caller.
                    FileSystemAccessor.DeleteDirectory(srcTKSProjectDirectory, false);                    
                }
                catch (Exception)
                {
                    throw;
                }
        }

        public void ProcessAttach(string folderName)
        {
            // Attach never verifies. dstTKSProjectDirectory becomes parent + folderName + "\", and
            // StartAttach renames the source folder to it when the two differ.
            SynchronizationController.FileCopyVerification = false;

            //-----
            //Set Directories
            //-----            
            dstTKSProjectDirectory = dstTKSProjectAboveDirectory + folderName + "\\";

            CreateAttachDBThread();
        }

        public void ProcessRestore(string folderName, bool verify)
        {
            // The destination folder must exist before StartRestore copies into it. A creation
            // failure propagates, and no thread starts.
            SynchronizationController.FileCopyVerification = verify;

            //-----
            //Set Directories
            //-----            
            dstTKSProjectDirectory = dstTKSProjectAboveDirectory + folderName + "\\";

            try
            {
                FileSystemAccessor.CreateFolder(dstTKSProjectDirectory);                
            }
            catch (Exception ex)
            {
                throw ex;
            }

            CreateRestoreThread();
        }

        public void SetCopyVerification(bool verify)
        {
            // Sets the shared flag that the next worker thread reads and clears.
            SynchronizationController.FileCopyVerification = verify;
        }

        #endregion

        #region Backup Part

        /// <summary>
        /// The srcDatabaseName and dstDatabaseName parameters are separate from the controller
        /// fields of the same name.
        /// </summary>
        void BackupDatabase(string computerName, string directory, string srcDatabaseName, string dstDatabaseName, ref string backupFile)
        {
            // Always grant the process SQL Express is running under access to the archive directory
            // The permissions are removed after the backup operation
            FileSystemAccessor.AddFileSecurity(directory, @"NT AUTHORITY\NETWORK SERVICE", FileSystemRights.WriteData, AccessControlType.Allow);
            // Grants NETWORK SERVICE WriteData on directory while the backup runs, calls the
            // static DatabaseAccessor overload that reports the written file through backupFile,
            // and then removes the grant. Callers such as CheckPermissions pass backupFile on to
            // DeleteFile.
            DatabaseAccessor.BackupDatabase(computerName, directory, srcDatabaseName, dstDatabaseName, ref backupFile);
            FileSystemAccessor.RemoveFileSecurity(directory, @"NT AUTHORITY\NETWORK SERVICE", FileSystemRights.WriteData, AccessControlType.Allow);
        }

        /// <summary>
        /// This should only be called if the project is a simple ASSE project.
        /// we remove data in the project directory
        /// </summary>
        private void ClearAutoSSELeftoverDatabaseFiles(string projectPath, string projectName )
        {
            // Deletes the mdf and ldf files whose paths SqlCommandsCompose builds from the project
            // folder and name. Each is deleted only when it exists, and no other file is touched.
            string srcMDFFile = SqlCommandsCompose.ComposeMdfFileName(projectPath, projectName);
            string srcLDFFile = SqlCommandsCompose.ComposeLdfFileName(projectPath, projectName);

            //Delete Data
            if (System.IO.File.Exists(srcMDFFile))
            {
                System.IO.File.Delete(srcMDFFile);
            }

            if (System.IO.File.Exists(srcLDFFile))
            {
                System.IO.File.Delete(srcLDFFile);
            }
            

        }


        #endregion

        #region Variables

        public static List<String> corruptFileList = new List<String>();
        /// <summary>
        /// Shared by every controller; cleared in the constructor and filled by
        /// InitializeSpecialFileList.
        /// </summary>
        public static List<string> specialFileList = new List<string>();

        /// <summary>
        /// Host that holds the source project folder, set by GetSourceComputerName.
        /// </summary>
        string srcComputerName_Proj;
        /// <summary>
        /// Source SQL server host, read from the project and stripped of the instance suffix by
        /// CheckTKSProjectVersion.
        /// </summary>
        string srcComputerName_SqlExpServer;
        /// <summary>
        /// Host of the destination directory, set by GetDestinationComputerName.
        /// </summary>
        string dstComputerName;

        string srcDatabaseName;
        string dstDatabaseName;

        /// <summary>
        /// Source project folder, ending in a backslash and possibly in UNC form.
        /// </summary>
        string srcTKSProjectDirectory;
        string srcTKSProjectFolderName;
        /// <summary>
        /// Parent under which the destination folder is created, ending in a backslash.
        /// CheckDestinationDirSharing may rewrite it to UNC, and the attach checks and StartArchive
        /// may rewrite it to the source's parent.
        /// </summary>
        string dstTKSProjectAboveDirectory;
        /// <summary>
        /// Full destination folder path ending in a backslash, set by the Process methods.
        /// </summary>
        string dstTKSProjectDirectory;

        string srcDatabaseFilesDir;
        string dstDatabaseFilesDir;
        string tksProjectName;
        /// <summary>
        /// Logical data and log file names from the databaseinfo file or the source server, passed
        /// to RestoreDatabase.
        /// </summary>
        string dbDataName;
        string dbLogName;

        /// <summary>
        /// Backup or archive folder: set with a trailing backslash by ProcessBackup, without one by
        /// StartArchive.
        /// </summary>
        string dstArchivedDirectory;
        string dstTKSFolderName;

        private DatabaseAccessor dbAccessor;
        private FileSystemAccessor fsAccessor;

        private MainForm m_form;

        string tksPrjVersion;

        /// <summary>
        /// One ErrorReport reused by every check; each check sets result, and comments on failure,
        /// before storing it under its key.
        /// </summary>
        private ErrorReport errReport;

        /// <summary>
        /// Local file-system shares from ScoutShares, refreshed by each CheckAvailability call.
        /// </summary>
        List<DirectorySharing> dirList;

        private string messageString = "The application encountered a problem.  Click the technical details button below for additional information.";
        /// <summary>
        /// 2^20 = 1,048,576 bytes per megabyte, used by CheckFreeDisk.
        /// </summary>
        readonly double MB_FACTOR = Math.Pow(2, 20);
        #endregion

        #region Types
        /// <summary>
        /// Selects which checks CheckAvailability runs and which branch CheckFreeDisk and
        /// CheckPermissions take.
        /// </summary>
        public enum OperationType
        {
            PROJECT_ARCHIVE = 1,
            PROJECT_MAKE_PORT_PROJ_ALL = 2,
            PROJECT_BACKUP = 3,
            PROJECT_COPY = 4,
            PROJECT_DELETE=5,
            PROJECT_MOVE = 6,
            PROJECT_RESTORE = 7,
            PROJECT_ATTACH = 8
        }

        /// <summary>
        /// Compared against the operation type in CheckSQLEServerBackupToDstDir.
        /// </summary>
        private OperationType archive = OperationType.PROJECT_ARCHIVE;
        private OperationType copy = OperationType.PROJECT_COPY;

        #endregion

        #region Events and Delegates

        /// <summary>
        /// Static, so one event serves the progress thread of any controller; StartRestore resets
        /// it, and sets it to end UpdateProgress.
        /// </summary>
        private static AutoResetEvent _endUpdateProgressBarThreadEvent = new AutoResetEvent(false);

        #endregion
    }
}
