/*
 * Serves as the shared base for the programmer classes. It provides the dispose pattern, log4net
 * setup, a per-instance temp folder, cancellable sleeps, CAB verify-then-unpack, and best-effort
 * file deletion helpers. Derived classes supply the two cleanup hooks that Dispose calls. When
 * InitializeLogging is called without a log file name, CreateTempFolders must run first, because
 * the default log path is built from _temp_folder_path. The static logger and the per-instance
 * _cts token source are the state the members share.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

using Microsoft.Deployment.Compression;
using Microsoft.Deployment.Compression.Cab;

using log4net;
using log4net.Repository;
using log4net.Repository.Hierarchy;
using log4net.Appender;
using log4net.Layout;
using log4net.Core;
using log4net.Config;


namespace DRAVEVIO.NordeNo.ProgLib
{
    public abstract class ProgrammerBase : IDisposable
    {
        protected bool _disposed;
        protected string _temp_folder_path;

        /// <summary>
        /// Called on the first Dispose whether or not disposing is true, after the log repository
        /// is shut down.
        /// </summary>
        protected abstract void CleanUpNativeResources();
        /// <summary>
        /// Called only when disposing is true, meaning Dispose() was called explicitly rather than
        /// from a finalizer.
        /// </summary>
        protected abstract void CleanUpManagedResources();



        #region Properties

        public bool AllowUnsignedCABFiles { get; set; }

        protected bool _use_demo_certificate;

        #endregion

        #region log4Net

        static ILog _logger;
        /// <summary>
        /// Created lazily on first use. GetCurrentMethod().DeclaringType here is ProgrammerBase, so
        /// every subclass logs under the base class's logger name.
        /// </summary>
        protected static ILog Log
        {
            get {
                if (_logger == null)
                {
                    _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                }
                return _logger;
            }
        }
        #endregion

        protected CancellationTokenSource _cts = new CancellationTokenSource();

        protected  ProgrammerBase()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Any exception thrown by the cleanup hooks or by the repository shutdown is swallowed.
        /// _disposed is set even then, so a second Dispose call does nothing. Shutting down the
        /// log4net repository closes its appenders, which also stops logging for other code that
        /// uses the same repository.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                try
                {
                    if(disposing)
                    {                       
                        CleanUpManagedResources();                        
                    }

                    Log.Logger.Repository.Shutdown();  
                    CleanUpNativeResources();                 
                }
                catch { }
            }

            _disposed = true;
        }

        /// <summary>
        /// OK is 0 and failures are negative. ACTION_CANCELLED is the only positive value (15), so
        /// a check like result &lt; 0 does not count a cancellation as an error.
        /// </summary>
        public enum ResultCodeType
        {
			OK        = 0,            
            INVALID_ARGUMENT     = -1,
            ACTION_DENIED        = -2,
            FILE_NOT_FOUND       = -3,
            DEVICE_NOT_CONNECTED = -4,
            NOT_INITIALIZED      = -5,
            CAB_FILE_INVALID_SIGNATURE = -6,

            ERROR = -10,
            TIME_OUT = -11,            
            HMI_NOT_IN_BOOT_MODE = -12,
            HMI_FIRMWARE_UPDATE_ERROR = -13,
            CB_FIRMWARE_UPDATE_ERROR = -14,
            FIRMWARE_UPDATE_ERROR = -15, // Generic firmware update error
            HMI_UPLOAD_RESOURCE_FILES_ERROR = -16,
            HMI_REBOOT_ERROR = -17,
            HMI_ERROR = -18,
            CB_ERROR = -19,
            CB_NOT_CONNECTED = -20,
            CB_PARAMETER_FAILURE = -21,
            ACTION_CANCELLED = 15,
    }

        public static void MySleep(int delay_ms, CancellationToken ct, bool no_log = false)
        {
            MySleepIf(true, delay_ms, ct, no_log);
        }

        /// <summary>
        /// The wait ends early if the token is cancelled, and the caller is not told whether the
        /// full delay passed. The debug line is written even when condition is false:
        /// MySleepIf(false, 500, ct) logs "MySleepIf(False), 500" and returns at once.
        /// </summary>
        public static void MySleepIf(bool condition, int delay_ms, CancellationToken ct, bool no_log = false)
        {
            if (Log.IsDebugEnabled && !no_log)
            {
                Log.DebugFormat("MySleepIf({0}), {1}", condition, delay_ms);
            }

            // Don't sleep if it is not required.
            if (condition)
            {                
                ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(delay_ms));
            }
        }

        public string GetProgrammerVersion()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string location = assembly.Location;

            if (location == null)
                return "unknown";
            
            // Returns the file version of the assembly that contains this class, not of the
            // derived class's caller.
            return FileVersionInfo.GetVersionInfo(location).FileVersion;
        }

        /// <summary>
        /// proglib.config is looked up relative to the current working directory. If the repository
        /// is already configured, or the file is absent, control falls through to the programmatic
        /// setup, which returns early in the first case.
        /// </summary>
        protected void InitializeLogging(string log_file_name = null)
        {
            if (! LogManager.GetRepository().Configured)
            {                
                FileInfo fileInfo = new FileInfo("proglib.config");
                if (fileInfo.Exists)
                {
                    XmlConfigurator.Configure(fileInfo);
                    return;
                }
            }

            InitializeLoggingProgrammatically(log_file_name);
        }

        private void InitializeLoggingProgrammatically(string log_file_name = null)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            if (hierarchy.Configured)
            {
                // Already configured ... probably through the .config file.
                return;
            }

            // Setup the rolling file appender used by LOG4NET
            if (log_file_name == null)
            {
                // Depends on CreateTempFolders having set _temp_folder_path. Path.Combine throws
                // ArgumentNullException on a null part.
                log_file_name = Path.Combine(_temp_folder_path, @"ProgLib.log");
            }

            PatternLayout patternLayout = new PatternLayout();
            // Produces lines such as "2024Jan05 13:04:10 [Worker        ] WARN
            // ProgLib.ProgrammerBase - text". The thread name is left-aligned and padded to 14
            // characters.
            patternLayout.ConversionPattern = "%date{yyyyMMMdd HH:mm:ss} [%-14thread] %-5level %logger{2} - %message%newline";
            patternLayout.ActivateOptions();

            RollingFileAppender roller = new RollingFileAppender();
            // The log is overwritten at each start. Size-based rolling keeps the live file plus up
            // to 5 backups of 5MB each.
            roller.AppendToFile = false;
            roller.File = log_file_name;
            roller.Layout = patternLayout;
            roller.MaxSizeRollBackups = 5;
            roller.MaximumFileSize = "5MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ActivateOptions();
            hierarchy.Root.AddAppender(roller);


            // Setup the root logger.
            hierarchy.Root.Level = Level.Warn;
            // Marking the hierarchy configured makes later calls to InitializeLogging skip both
            // setup paths.
            hierarchy.Configured = true;
        }

        protected void CreateTempFolders(string tempFolderPath)
        {

            // A null path yields TEMP\DRAVEVIO\<random name>, for example
            // ...\Temp\DRAVEVIO\x3k1qz9a.abc, which is created if missing.
            if (tempFolderPath == null)
            {
                // A random subfolder under TEMP\DRAVEVIO keeps separate instances from sharing
                // files.
                tempFolderPath = Path.Combine(System.IO.Path.GetTempPath(), "DRAVEVIO");
                tempFolderPath = Path.Combine(tempFolderPath, System.IO.Path.GetRandomFileName());
            }

            _temp_folder_path = tempFolderPath;

            Log.InfoFormat("Temp Path: {0}", _temp_folder_path);

            if (!Directory.Exists(_temp_folder_path))
            {
                Directory.CreateDirectory(_temp_folder_path);
            }
        }

        /// <summary>
        /// Runs in this order: existence check, then signature check unless skip_verify is set,
        /// then unpack into a cleared target_folder. The first failing step's code is returned.
        /// "CAB file verified." is logged even when verification was skipped.
        /// </summary>
        protected static ResultCodeType VerifyAndUnpackCAB(string file_name, string target_folder, bool use_demo_cert,  bool skip_verify, CancellationToken ct)
        {
            ResultCodeType result = ResultCodeType.NOT_INITIALIZED;

            // First check to see if the file exists.
            if (!File.Exists(file_name))
            {
                Log.ErrorFormat("VerifyAndUnpackCAB file {0} not found.", file_name);
                return ResultCodeType.FILE_NOT_FOUND;
            }

            // Verify
            if (!skip_verify)
            {

                // Returns OK, CAB_FILE_INVALID_SIGNATURE, ERROR or ACTION_CANCELLED, and any
                // non-OK result stops before unpacking.
                result = VerifyCabFile(file_name, use_demo_cert, ct);

                if (result != ResultCodeType.OK)
                {
                    Log.Error("CAB file is invalid.");
                    return result;
                }
            }
            Log.Info("CAB file verified.");

            // Unpack
            result = UnpackCabFile(file_name, target_folder, ct);
            if (result != ResultCodeType.OK)
            {
                Log.Error("Failed to unpack CAB file.");
                return result;
            }
            Log.Info("CAB file unpacked.");

            return ResultCodeType.OK;
        }

        private static ResultCodeType VerifyCabFile(string file_name, bool use_demo_certificate, CancellationToken ct)
        {
            // Cancellation is checked here only before starting. After that, the token is handed
            // to VerifyCabinet.
            if (ct.IsCancellationRequested)
            {
                return  ResultCodeType.ACTION_CANCELLED;
            }

            try
            {
                SignableCabinet cab = new SignableCabinet(file_name);

                if(cab.VerifyCabinet(ct,use_demo_certificate) == true)
                {
                    return ResultCodeType.OK;
                }

                Log.ErrorFormat("VerfiyCabinet failed.");
                return ResultCodeType.CAB_FILE_INVALID_SIGNATURE;

            }
            catch(Exception e)
            {
                Log.Error("SignableCabinet threw exception:", e);
                return ResultCodeType.ERROR;
            }
        }

        private static ResultCodeType UnpackCabFile(string file_name, string destination, CancellationToken ct)
        {
            if (ct.IsCancellationRequested)
            {
                return ResultCodeType.ACTION_CANCELLED;
            }

            try
            {
                // The destination is emptied first so files from an earlier unpack do not mix with
                // the new content. Any exception from clearing or unpacking becomes ERROR and is
                // not logged.
                ClearFolder(destination);
                SignableCabinet cab = new SignableCabinet(file_name);
                cab.UnpackCabinet(destination);

                return ResultCodeType.OK;
            }
            catch
            {
                return ResultCodeType.ERROR;
            }
        }

        /// <summary>
        /// Errors are ignored. For example, a destination that does not exist makes
        /// GetFileSystemInfos throw, that exception is caught, and the unpack is still attempted.
        /// </summary>
        private static void ClearFolder(string path)
        {
            try
            {
                DirectoryInfo dir = new DirectoryInfo(path);

                foreach (FileSystemInfo fi in dir.GetFileSystemInfos())
                {
                    DeleteFileOrDirectory(fi.FullName);
                }
            }
            catch
            {
                // Something bad happened, however we don't really care.
            }
        }

        /// <summary>
        /// Dispatches on the directory attribute. Access and I/O errors, including a path that no
        /// longer exists (FileNotFoundException is an IOException), are ignored.
        /// </summary>
        protected static void DeleteFileOrDirectory(string path)
        {
            try
            {
                if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
                {
                    DeleteFileOrDirectory(new DirectoryInfo(path));
                }
                else
                {
                    DeleteFileOrDirectory(new FileInfo(path));
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Deletes depth first, children before the parent, because Delete on a DirectoryInfo
        /// without the recursive flag fails on a non-empty directory.
        /// </summary>
        protected static void DeleteFileOrDirectory(FileSystemInfo file_or_directory)
        {
            DirectoryInfo dir = file_or_directory as DirectoryInfo;

            if (dir != null)
            {
                foreach (FileSystemInfo fi in dir.GetFileSystemInfos())
                {
                    DeleteFileOrDirectory(fi);
                }
            }

            // Clearing attributes removes ReadOnly, which would otherwise make Delete throw
            // UnauthorizedAccessException.
            file_or_directory.Attributes = FileAttributes.Normal;

            try
            {
                file_or_directory.Delete();
            }
            catch(IOException)
            {
                // We can ignore ... file is in use.
            }
        }

        /// <summary>
        /// Sums the lengths of the files that match the pattern in the top folder only; subfolders
        /// are not searched. For example, "*.bin" matching files of 100 and 250 bytes returns 350.
        /// </summary>
        protected static int GetFilesSize(string path, string files)
        {
            string[] file_list = Directory.GetFiles(path, files);
            int total_size = 0;

            foreach (string s in file_list)
            {
                FileInfo fi = new FileInfo(s);
                total_size += (int) fi.Length;
            }

            return total_size;
        }

        /// <summary>
        /// Creates an empty file with a GUID-based name directly in the system temp folder, not in
        /// _temp_folder_path. The handle is closed so the path can be opened again, and the file is
        /// left in place for the caller.
        /// </summary>
        protected string GetDummyCmdPath()
        {            
            string path = System.IO.Path.GetTempPath() + "dummy_" + Guid.NewGuid().ToString();
            File.Create(path).Dispose();
            return path;
        }

    }
}
