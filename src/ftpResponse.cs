/*
 * Wraps the Windows WinINet FTP API in one stateful client class. ConnectToServer opens an
 * internet handle and then an FTP session handle, and the session handle is what every transfer,
 * rename, delete, directory and listing call passes on. CloseConnection releases both handles and
 * clears the cached listing. Changing directory reads the server's actual current path back into
 * WorkingDir and refills ListOfDirectories and ListOfFiles by enumerating entries. After most
 * operations, the server's last response text is fetched and raised through OnInternetResponse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace ftpResponse
{
    /// <summary>
    /// Receives the server's last response text, raised from GetLastInternetResponse only when that
    /// text is non-empty.
    /// </summary>
    public delegate void InternetResponse(string message);
    public class ftp
    {
        #region From Win32
        private const int INTERNET_OPEN_TYPE_DIRECT = 1;
        private const int INTERNET_SERVICE_FTP = 1;
        /// <summary>
        /// Passed as the InternetConnect flags when ConnectionModes.Passive is chosen; Active
        /// passes 0 instead.
        /// </summary>
        private const int INTERNET_FLAG_PASSIVE = 134217728;
        internal static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        internal const int MAX_PATH = 260;
        #endregion
        #region Dlls
        /// <summary>
        /// The entry points ending in A are the ANSI variants, so strings are marshalled as
        /// single-byte text. SetLastError lets a failure code be read with
        /// Marshal.GetLastWin32Error after a call returns false or a zero handle.
        /// </summary>
        [DllImportAttribute("wininet.dll", EntryPoint = "InternetOpenA", SetLastError = true)]
        static extern IntPtr InternetOpen(string sAgent, int lAccessType, string sProxyName, string sProxyBypass, int lFlags);
        [DllImportAttribute("wininet.dll", EntryPoint = "InternetConnectA", SetLastError = true)]
        static extern IntPtr InternetConnect(IntPtr hInternetSession, string sServerName, int nServerPort, string sUserName, string sPassword, int lService, int lFlags, int lContext);
        [DllImportAttribute("wininet.dll", EntryPoint = "InternetCloseHandle", SetLastError = true)]
        static extern int InternetCloseHandle(IntPtr hInet);
        [DllImportAttribute("wininet.dll", EntryPoint = "InternetGetLastResponseInfoA", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern bool InternetGetLastResponseInfo(out int lpdwError, StringBuilder lpszBuffer, ref int lpdwBufferLength);
        [DllImport("wininet.dll", EntryPoint = "FtpSetCurrentDirectoryA", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool FtpSetCurrentDirectory(IntPtr hFtpSession, string lpszDirectory);
        [DllImport("wininet.dll", EntryPoint = "FtpGetCurrentDirectoryA", SetLastError = true, CharSet = CharSet.Ansi)]
        static extern bool FtpGetCurrentDirectory(IntPtr hFtpSession, StringBuilder lpszCurrentDirectory, ref int lpdwCurrentDirectory);
        [DllImport("wininet.dll", EntryPoint = "FtpCreateDirectoryA", SetLastError = true)]
        static extern bool FtpCreateDirectory(IntPtr hFtpSession, string lpszDirectory);
        [DllImport("wininet.dll", EntryPoint = "FtpRemoveDirectoryA", SetLastError = true)]
        static extern bool FtpRemoveDirectory(IntPtr hFtpSession, string lpszDirectory);
        [DllImport("wininet.dll", EntryPoint = "FtpDeleteFileA", SetLastError = true)]
        static extern bool FtpDeleteFile(IntPtr hFtpSession, string lpszFileName);
        [DllImport("wininet.dll", EntryPoint = "FtpRenameFileA", SetLastError = true)]
        static extern bool FtpRenameFile(IntPtr hFtpSession, string lpszExisting, string lpszNew);
        [DllImport("wininet.dll", EntryPoint = "FtpPutFileA", SetLastError = true)]
        static extern bool FtpPutFile(IntPtr hFtpSession, string lpszLocalFile, string lpszRemoteFile, int dwFlags, int dwContext);
        [DllImport("wininet.dll", EntryPoint = "FtpGetFileA", SetLastError = true)]
        static extern bool FtpGetFile(IntPtr hConnect, string lpszRemoteFile, string lpszNewFile, int fFailIfExists, int dwFlagsAndAttributes, int dwFlags, ref int dwContext);
        [DllImport("wininet.dll", EntryPoint = "FtpFindFirstFileA", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr FtpFindFirstFile(IntPtr hFtpSession, string lpszSearchFile, out WIN32_FIND_DATA lpFindFileData, int dwFlags, int dwContext);
        [DllImport("wininet.dll", EntryPoint = "InternetFindNextFileA", CharSet = CharSet.Auto, SetLastError = true)]
        static extern IntPtr InternetFindNextFile(IntPtr hFind, out WIN32_FIND_DATA lpvFindData);
        #endregion
        #region Enumerators
        /// <summary>
        /// Cast to int and passed as the WinINet transfer flags, so ftpUnknown, ftpAscii and
        /// ftpBinary become 0, 1 and 2.
        /// </summary>
        public enum FileTransferType
        {
            ftpUnknown,
            ftpAscii,
            ftpBinary
        }
        public enum ConnectionModes
        {
            Active = 0,
            Passive = INTERNET_FLAG_PASSIVE
        }
        /// <summary>
        /// Splits a 64-bit count of 100-nanosecond intervals into two 32-bit halves;
        /// FileTimeToDateTime joins them again.
        /// </summary>
        [ComVisibleAttribute(false)]
        internal struct FILETIME
        {
            internal uint dwLowDateTime;
            internal uint dwHighDateTime;
        }

        /// <summary>
        /// Mirrors the Windows file attribute bits; in this class only Directory is tested, to
        /// split listing entries into directories and files.
        /// </summary>
        [Flags]
        enum FileAttributes : uint
        {
            Readonly = 0x00000001,
            Hidden = 0x00000002,
            System = 0x00000004,
            Directory = 0x00000010,
            Archive = 0x00000020,
            Device = 0x00000040,
            Normal = 0x00000080,
            Temporary = 0x00000100,
            SparseFile = 0x00000200,
            ReparsePoint = 0x00000400,
            Compressed = 0x00000800,
            Offline = 0x00001000,
            NotContentIndexed = 0x00002000,
            Encrypted = 0x00004000,
            Write_Through = 0x80000000,
            Overlapped = 0x40000000,
            NoBuffering = 0x20000000,
            RandomAccess = 0x10000000,
            SequentialScan = 0x08000000,
            DeleteOnClose = 0x04000000,
            BackupSemantics = 0x02000000,
            PosixSemantics = 0x01000000,
            OpenReparsePoint = 0x00200000,
            OpenNoRecall = 0x00100000,
            FirstPipeInstance = 0x00080000
        }
        #endregion
        #region Structs
        /// <summary>
        /// Field order and sizes must match the native find-data layout, because the find calls
        /// fill it by marshalling; cFileName holds up to MAX_PATH characters and cAlternate holds
        /// the 14-character short name.
        /// </summary>
        struct WIN32_FIND_DATA
        {
            internal FileAttributes dwFileAttributes;
            internal FILETIME ftCreationTime;
            internal FILETIME ftLastAccessTime;
            internal FILETIME ftLastWriteTime;
            internal int nFileSizeHigh;
            internal int nFileSizeLow;
            internal int dwReserved0;
            internal int dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            internal string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            internal string cAlternate;
        }
        #endregion
        #region Private Variables
        /// <summary>
        /// Both stay IntPtr.Zero until ConnectToServer succeeds, and are reset to zero by
        /// CloseConnection.
        /// </summary>
        private IntPtr Internetsession = IntPtr.Zero;
        private IntPtr FTPsession = IntPtr.Zero;
        /// <summary>
        /// Holds the local file name that checkFile chose for the latest download; checkFile writes
        /// it and the GetFile overloads overwrite it with the same value.
        /// </summary>
        private string LocalDownLoadFile = "";
        private FileTransferType mTransferType = FileTransferType.ftpBinary;
        InternetResponse responseHandler;
        #endregion
        #region Public Variables
        /// <summary>
        /// Refilled by each successful SetWorkingDir and emptied by CloseConnection; the entries
        /// describe only the current remote directory.
        /// </summary>
        public List<ftp.FTPDirectory> ListOfDirectories = new List<ftp.FTPDirectory>();
        public List<ftp.FTPFile> ListOfFiles = new List<ftp.FTPFile>();
        #endregion

        #region Structs
        /// <summary>
        /// Holds one listed file: Path is the directory it was listed in, with a trailing slash,
        /// and Size combines the two 32-bit halves from the find data.
        /// </summary>
        public class FTPFile
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public long Size { get; set; }
            public DateTime Date { get; set; }

            public FTPFile(string Path, string Name, long Size, DateTime Date)
            {
                this.Path = Path;
                this.Name = Name;
                this.Size = Size;
                this.Date = Date;
            }
        }

        /// <summary>
        /// Holds one listed subdirectory; the synthetic ".." entry added for non-root directories
        /// also uses this type.
        /// </summary>
        public class FTPDirectory
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public DateTime Date { get; set; }

            public FTPDirectory(string Path, string Name, DateTime Date)
            {
                this.Path = Path;
                this.Name = Name;
                this.Date = Date;
            }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Adding and removing handlers lock on the instance, so concurrent subscribers don't lose
        /// each other's delegates.
        /// </summary>
        public event InternetResponse OnInternetResponse
        {
            add { lock (this) { responseHandler += value; } }
            remove { lock (this) { responseHandler -= value; } }
        }
        /// <summary>
        /// Defaults to binary; its numeric value is handed straight to FtpGetFile and FtpPutFile as
        /// the transfer flags.
        /// </summary>
        public FileTransferType TransferType
        {
            get
            {
                return mTransferType;
            }
            set
            {
                mTransferType = value;
            }
        }

        /// <summary>
        /// Only holds the path text: assigning it does not change the server's directory.
        /// SetWorkingDir and the listing update it, and the listing adds a trailing slash.
        /// </summary>
        public string WorkingDir { get; set; }

        /// <summary>
        /// Any earlier connection is closed first, so calling this again replaces the session
        /// rather than stacking handles. An empty or null user becomes "Anonymous" and port 0
        /// becomes 21.
        /// </summary>
        public bool ConnectToServer(string Server, int Port, ConnectionModes ConnectionMode, string Username, string Password)
        {
            try
            {
                CloseConnection();

                if (Username == null || Username == "")
                    Username = "Anonymous";

                if (Port == 0)
                    Port = 21;

                // Opens a direct connection with no proxy; a zero handle here makes the method
                // return false without trying to connect.
                Internetsession = InternetOpen("FTPPUT", INTERNET_OPEN_TYPE_DIRECT, null, null, 0);
                if (Internetsession != IntPtr.Zero)
                {
                    FTPsession = InternetConnect(Internetsession, Server, Port,
                        Username, Password, INTERNET_SERVICE_FTP, (int)ConnectionMode, 0);

                    GetLastInternetResponse();

                    // On success the server is moved to "/", which also fills the listing and
                    // WorkingDir before true is returned.
                    if (FTPsession != IntPtr.Zero)
                    {
                        SetWorkingDir("/");

                        return true;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                GetLastInternetResponse();
            }
        }

        /// <summary>
        /// The session handle is closed before the internet handle it was opened from.
        /// </summary>
        public void CloseConnection()
        {
            if (FTPsession != IntPtr.Zero)
                InternetCloseHandle(FTPsession);

            if (Internetsession != IntPtr.Zero)
                InternetCloseHandle(Internetsession);

            // Zeroed so that a second close, or a call made after closing, doesn't reuse them.
            FTPsession = IntPtr.Zero;
            Internetsession = IntPtr.Zero;

            ListOfDirectories.Clear();
            ListOfFiles.Clear();
        }

        /// <summary>
        /// Only when the server accepts the change is the listing rebuilt; on refusal the old lists
        /// and WorkingDir are kept and false is returned.
        /// </summary>
        public bool SetWorkingDir(string path)
        {
            try
            {
                if (FtpSetCurrentDirectory(FTPsession, path))
                {
                    GetLastInternetResponse();

                    StringBuilder currentFTPDir = new StringBuilder(MAX_PATH);
                    int len = MAX_PATH;

                    // Reads the directory the server actually reports, up to MAX_PATH characters;
                    // if this read fails, WorkingDir keeps its previous value but the listing is
                    // still reloaded.
                    if (FtpGetCurrentDirectory(FTPsession, currentFTPDir, ref len))
                    {
                        GetLastInternetResponse();

                        WorkingDir = currentFTPDir.ToString();
                    }

                    ListOfDirectories.Clear();
                    ListOfFiles.Clear();

                    GetFilesAndDirectories();

                    return true;
                }
                else
                {
                    GetLastInternetResponse();
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        /// <summary>
        /// Downloads RemoteFilename from the server's current directory into LocalFilePath under a
        /// name that doesn't overwrite an existing local file. A null LocalFilePath makes EndsWith
        /// throw. The response text is fetched in finally, even when the method returns false
        /// early.
        /// </summary>
        public bool GetFile(string LocalFilePath, string RemoteFilename)
        {
            try
            {
                if (!LocalFilePath.EndsWith("\\"))
                {
                    LocalFilePath = LocalFilePath + "\\";
                }

                int ctx = 0;
                LocalDownLoadFile = checkFile(LocalFilePath, RemoteFilename);
                // If the combined path resolves outside LocalFilePath, no transfer is attempted
                // and false is returned.
                if (!IsInsideFolder(LocalFilePath, LocalFilePath + LocalDownLoadFile))
                    return false;
                // The 0 after the local path allows an existing target file to be replaced, though
                // checkFile has already picked a free name.
                return FtpGetFile(FTPsession, RemoteFilename, LocalFilePath + LocalDownLoadFile, 0, 0, (int)TransferType, ref ctx);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                GetLastInternetResponse();
            }
        }

        /// <summary>
        /// Returns the remote name unchanged when no local file has that name; otherwise it inserts
        /// a counter before the last dot and tries counters from 0 upward. Example: if log.txt and
        /// log(0).txt both exist, it tries log(0).txt and then picks log(1).txt. For "readme" with
        /// no dot the counter is appended, giving readme(0); for ".cfg" the name part is empty,
        /// giving (0).cfg.
        /// </summary>
        private string checkFile(string _LocalFilePath, string _RemoteFilename)
        {
            LocalDownLoadFile = _RemoteFilename;
            if (File.Exists(_LocalFilePath + LocalDownLoadFile))
            {
                //add '(n)' to the file name
                int dot = _RemoteFilename.LastIndexOf('.');
                if (dot < 0)
                    dot = _RemoteFilename.Length;
                string filename = _RemoteFilename.Substring(0, dot); //e.g. log
                string ext = _RemoteFilename.Substring(dot); //e.g. .txt
                for (int i = 0; true; i++) //e.g. log(0).txt
                {
                    LocalDownLoadFile = filename + "(" + i + ")" + ext;
                    if (!File.Exists(_LocalFilePath + LocalDownLoadFile))
                        break;
                }
                return LocalDownLoadFile;
            }
            else
                return LocalDownLoadFile;
        }

        /// <summary>
        /// Same as the two-argument download, but the remote path is built from RemoteDirectory and
        /// the file name, while the local name is chosen from the file name alone.
        /// </summary>
        public bool GetFile(string LocalFilePath, string RemoteFilename, string RemoteDirectory)
        {
            try
            {
                if (!LocalFilePath.EndsWith("\\"))
                    LocalFilePath = LocalFilePath + "\\";

                // Adds a separator only when a directory is given: "pub" with "a.txt" becomes
                // "pub/a.txt". A null or empty directory leaves just the file name.
                if ((RemoteDirectory ?? "") != "" && !RemoteDirectory.EndsWith("/"))
                    RemoteDirectory = RemoteDirectory + "/";

                RemoteDirectory = RemoteDirectory + RemoteFilename;
                LocalDownLoadFile = checkFile(LocalFilePath, RemoteFilename);
                if (!IsInsideFolder(LocalFilePath, LocalFilePath + LocalDownLoadFile))
                    return false;
                int ctx = 0;
                return FtpGetFile(FTPsession, RemoteDirectory, LocalFilePath + LocalDownLoadFile, 0, 0, (int)TransferType, ref ctx);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                GetLastInternetResponse();
            }
        }

        /// <summary>
        /// Uploads a local file under the same name on the server, so the local source is
        /// LocalFilePath plus RemoteFilename.
        /// </summary>
        public bool PutFile(string LocalFilePath, string RemoteFilename)
        {
            try
            {
                if (!LocalFilePath.EndsWith("\\"))
                    LocalFilePath = LocalFilePath + "\\";

                return FtpPutFile(FTPsession, LocalFilePath + RemoteFilename, RemoteFilename, (int)TransferType, 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                GetLastInternetResponse();
            }
        }

        /// <summary>
        /// Uploads into RemoteDirectory, building the remote path the same way the matching GetFile
        /// overload does; the local source still uses only RemoteFilename.
        /// </summary>
        public bool PutFile(string LocalFilePath, string RemoteFilename, string RemoteDirectory)
        {
            try
            {
                if (!LocalFilePath.EndsWith("\\"))
                    LocalFilePath = LocalFilePath + "\\";

                if ((RemoteDirectory ?? "") != "" && !RemoteDirectory.EndsWith("/"))
                    RemoteDirectory = RemoteDirectory + "/";

                RemoteDirectory = RemoteDirectory + RemoteFilename;

                return FtpPutFile(FTPsession, LocalFilePath + RemoteFilename, RemoteDirectory, (int)TransferType, 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                GetLastInternetResponse();
            }
        }

        /// <summary>
        /// These four wrappers return WinINet's success flag as-is and always publish the server's
        /// response afterwards.
        /// </summary>
        public bool DeleteFile(string RemoteFilename)
        {
            try { return FtpDeleteFile(FTPsession, RemoteFilename); }
            catch (Exception ex) { throw ex; }
            finally { GetLastInternetResponse(); }
        }

        public bool RenameFile(string RemoteFilename, string NewFilename)
        {
            try { return FtpRenameFile(FTPsession, RemoteFilename, NewFilename); }
            catch (Exception ex) { throw ex; }
            finally { GetLastInternetResponse(); }
        }

        public bool CreateDirectory(string RemoteDirectory)
        {
            try { return FtpCreateDirectory(FTPsession, RemoteDirectory); }
            catch (Exception ex) { throw ex; }
            finally { GetLastInternetResponse(); }
        }

        public bool RemoveDirectory(string RemoteDirectory)
        {
            try { return FtpRemoveDirectory(FTPsession, RemoteDirectory); }
            catch (Exception ex) { throw ex; }
            finally { GetLastInternetResponse(); }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Reads up to 2048 characters of the last WinINet response for this thread; the call's own
        /// success result is not checked, so an empty string is returned when nothing was read. The
        /// handler is copied into a local first so a handler removed in between is not invoked
        /// after the null check.
        /// </summary>
        public string GetLastInternetResponse()
        {
            int InternetCodeRet = 0;
            int lenBuf = 2048;
            string retVal = "";

            StringBuilder sbBuf = new StringBuilder(lenBuf);
            InternetGetLastResponseInfo(out InternetCodeRet, sbBuf, ref lenBuf);

            retVal = sbBuf.ToString();
            InternetResponse handler = responseHandler;
            if (retVal != "" && handler != null)
            {
                handler(retVal);
            }

            return retVal;
        }

        /// <summary>
        /// Lists the server's current directory with "*.*", adding entries to the lists that
        /// SetWorkingDir has just cleared. If the first find call returns no handle, only the ".."
        /// entry, if any, remains.
        /// </summary>
        private void GetFilesAndDirectories()
        {
            WIN32_FIND_DATA findData = new WIN32_FIND_DATA();
            try
            {
                IntPtr findHandle;

                string _Dir = WorkingDir;

                // Normalises WorkingDir to end in "/", e.g. "/pub" becomes "/pub/", and stores it
                // back, so every entry's Path ends with a slash.
                if (_Dir == "" || _Dir == null)
                    _Dir = "/";

                if (!_Dir.EndsWith("/"))
                    _Dir = _Dir + "/";

                WorkingDir = _Dir;

                // Gives non-root directories a ".." entry for navigating up; its date is the local
                // time now, not a server time.
                if (_Dir != "/")
                    ListOfDirectories.Add(new FTPDirectory(_Dir, "..", DateTime.Now));

                findData.cFileName = new String('\0', MAX_PATH);

                findHandle = FtpFindFirstFile(FTPsession, "*.*", out findData, 0, 0);

                if (findHandle != IntPtr.Zero)
                {
                    if ((findData.dwFileAttributes & FileAttributes.Directory) != 0)
                    {
                        String name = findData.cFileName;
                        // Server-reported ".." and two system folder names are skipped; "." is not
                        // filtered.
                        if (name != "System Volume Information" && name != "RECYCLER" && name != "..")
                        {
                            ListOfDirectories.Add(new FTPDirectory(_Dir, name, FileTimeToDateTime(findData.ftLastWriteTime)));
                        }
                    }
                    else
                    {
                        // The low half is cast to uint so it isn't sign-extended. Example: high 1
                        // and low -1 (0xFFFFFFFF) give 4294967296 + 4294967295 = 8589934591 bytes.
                        ListOfFiles.Add(new FTPFile(_Dir, findData.cFileName, ((long)findData.nFileSizeHigh << 32) | (uint)findData.nFileSizeLow,
                            FileTimeToDateTime(findData.ftLastWriteTime)));
                    }

                    // The first entry comes from the FtpFindFirstFile call; this loop takes the
                    // rest until the next-file call returns zero.
                    while (InternetFindNextFile(findHandle, out findData) != IntPtr.Zero)
                    {
                        if ((findData.dwFileAttributes & FileAttributes.Directory) != 0)
                        {
                            String name = findData.cFileName;
                            if (name != "System Volume Information" && name != "RECYCLER" && name != "..")
                            {
                                ListOfDirectories.Add(new FTPDirectory(_Dir, name, FileTimeToDateTime(findData.ftLastWriteTime)));
                            }
                        }
                        else
                        {
                            ListOfFiles.Add(new FTPFile(_Dir, findData.cFileName, ((long)findData.nFileSizeHigh << 32) | (uint)findData.nFileSizeLow,
                                FileTimeToDateTime(findData.ftLastWriteTime)));
                        }
                    }
                    // The find handle is closed only if one was opened, and it must be closed
                    // before another find can start on the same session.
                    InternetCloseHandle(findHandle);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                GetLastInternetResponse();
            }
        }

        /// <summary>
        /// Both paths are resolved to absolute form, so ".." segments are applied before comparing.
        /// The file must be strictly longer than the folder and start with it, ignoring case.
        /// Example: folder C:\dl\ and file C:\dl\..\x.txt resolve to C:\dl\ and C:\x.txt, so the
        /// result is false.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            string basePath = Path.GetFullPath(folder);
            string fullPath = Path.GetFullPath(file);
            return fullPath.Length > basePath.Length
                && fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins the halves into a 64-bit tick count from 1601 in UTC. Example: high 1 and low 0
        /// give 4294967296 ticks of 100 ns, about 429 seconds after the start of 1601. The result
        /// is a UTC DateTime.
        /// </summary>
        private DateTime FileTimeToDateTime(FILETIME filetime)
        {
            long highBits = filetime.dwHighDateTime;
            highBits = highBits << 32;
            return DateTime.FromFileTimeUtc(highBits | filetime.dwLowDateTime);
        }
        #endregion
    }
}
