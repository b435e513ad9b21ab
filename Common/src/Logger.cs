using System;
using System.IO;

namespace Common
{
    /// <summary>
    /// This class provides the capability to log trace messages to a log file.
    /// </summary>
    public class Logger
    {
        #region Public Member Functions
        // Name of the log file.
        private static string strFileName = "TraceLog";
        public static string FileName
        {
            get { return strFileName; }
            set { strFileName = value; }
        }

        public Logger()
        {
        }

        /// <summary>
        /// Must be called before Start, since Start builds the file path from this directory.
        /// </summary>
        public static void SetPath(string path)
        {
            strLogFileDirectory = path;
        }

        // Public Function to StartLog and LogFile this function also Initializes the LogFile with a user defined name and path
        public static bool Start()
        {
            if (bLogEnabled)
            {
                return false;
            }

            try
            {
                strLogFilePath = strLogFileDirectory + "\\" + strFileName + LOG_FILE_TYPE;

                if (CreateFile())
                {
                    // Make Logging Enabled
                    bLogEnabled = true;
                    WriteMessage("=== Logging Started ===");
                }

                //Delete the log file with the number appended to file name.
                String strFileWithNum = strFileName + ".0";
                String strFilePathWithNum = strLogFileDirectory + "\\" + strFileWithNum + LOG_FILE_TYPE;
                
                // Removes the previous run's rolled-over file so each run starts with at most one
                // backup.
                if (File.Exists(strFilePathWithNum))
                {
                    File.Delete(strFilePathWithNum);
                }
            }
            catch (Exception ex)
            {
                bLogEnabled = false;
                throw ex;
            }

            return bLogEnabled;
        }

        // Public Function to stop logging and close the LogFile
        public static bool Stop()
        {
            if (!bLogEnabled)
            {
                return false;
            }

            // Close the file writing and the file
            WriteMessage("=== Logging Stopped ===");

            // Under the writers' lock, so no message is written to a closed file
            lock (thisLock)
            {
                if (swLog != null)
                {
                    swLog.Close();
                }

                if (fsLog != null)
                {
                    fsLog.Close();
                }

                // Log Message disabled
                bLogEnabled = false;
            }
            return true;
        }

        // Implementing Overloaded WriteMessage Functions to Log Messages in the LogFile
        public static void WriteMessage(LogType logType, string message)
        {
            string strLog = "";

            // Check if Log has been started
            lock (thisLock)
            {
                if (!bLogEnabled)
                {
                    return;
                }

                // Write Time Stamp to Log File.
                strLog = strLog + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss  ") + "\t";

                switch (logType)
                {
                    case LogType.Info:
                        {
                            strLog += "Information  : ";
                            break;
                        }
                    case LogType.Warning:
                        {
                            strLog += "Warning      : ";
                            break;
                        }
                    case LogType.Error:
                        {
                            strLog += "Error        : ";
                            break;
                        }

                    case LogType.None:
                        {
                            break;
                        }
                }

                // Append the message to log file
                strLog += message;

                // Check if file size is greater than the max specified
                // size, then close the current file and start with new.
                if (CheckLogFileSizeAndManageFiles() == false)
                {
                    // Something went wrong while copying back and forth file
                    // so lets dump this poor Logging thingy.
                    bLogEnabled = false;

                    return;
                }

                swLog.WriteLine(strLog);
                swLog.Flush();
            }
        }

        // Overloading WriteMessage Function to support Normal Log message 
        public static void WriteMessage(string message)
        {
            // This check is made outside the lock and is repeated inside the overload.
            if (!bLogEnabled)
            {
                return;
            }

            // if log has been started then call the public function to log general message
            WriteMessage(LogType.None, message);
        }
        #endregion

        #region Priveate static functions and ctor
        // Private Constants
        private const string LOG_FILE_TYPE = ".log";
        /// <summary>
        /// The size limit in bytes, about 2 MB. Past it, the file is renamed to the ".0" backup and
        /// a fresh file is started.
        /// </summary>
        private const long LOG_FILE_MAX_SIZE = 2048576;

        // Private Static Member Variables
        //FileStream is used to create/open a file
        //StreamWriter is used to write to the file. 
        static FileStream fsLog = null;
        static StreamWriter swLog = null;
        static int nNumOfLogFiles = 0;
        static string strLogFileDirectory = "";
        static string strLogFilePath = "";
        static bool bLogEnabled = false;
        static object thisLock = new object();

        // Private Static functions
        private static bool CheckLogFileSizeAndManageFiles()
        {
            bool bRetVal = true;
            try
            {
                if ((fsLog != null) && (fsLog.Length > LOG_FILE_MAX_SIZE))
                {
                    // The current file size has reached the max size.
                    // Close the file and copy it to a file with index.
                    swLog.Close();
                    fsLog.Close();

                    // Copy and Delete the existing Files.
                    if (nNumOfLogFiles >= 2)
                    {
                        // If the log file after maximum number of files created is deleted before calling copy paste function
                        // then copy paste fails.Which disables the logger thereafter.
                        String strFileWithNum = strFileName + ".0";
                        String strFilePathWithNum = strLogFileDirectory + "\\" + strFileWithNum + LOG_FILE_TYPE;

                        if (File.Exists(strFilePathWithNum))
                        {
                            File.Delete(strFilePathWithNum);
                        }

                        // Wrap around the file num.
                        nNumOfLogFiles = 1;
                    }

                    if (File.Exists(strLogFilePath))
                    {
                        String strFileWithNum = strFileName + ".0";
                        String strFilePathWithNum = strLogFileDirectory + "\\" + strFileWithNum + LOG_FILE_TYPE;

                        File.Move(strLogFilePath, strFilePathWithNum);

                        // Create a new file previously was closed.
                        bRetVal = CreateFile();
                    }
                    else
                    {
                        bRetVal = false;
                    }
                }
            }
            catch (Exception)
            {
                bRetVal = false;
            }

            return bRetVal;
        }

        /// <summary>
        /// Any existing file at the path is deleted, so restarting the logger discards the earlier
        /// log. Each success increments the file counter used for rollover.
        /// </summary>
        private static bool CreateFile()
        {
            bool bRetVal = true;
            try
            {
                //Create the log file. (If file exists, then delete and create a new)
                if (File.Exists(strLogFilePath))
                {
                    File.Delete(strLogFilePath);
                }

                // Create the log file.
                fsLog = new FileStream(strLogFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                swLog = new StreamWriter(fsLog);
                nNumOfLogFiles++;
            }
            catch (Exception)
            {
                bRetVal = false;
                if (swLog != null)
                {
                    swLog.Close();
                }
                if (fsLog != null)
                {
                    fsLog.Close();
                }
            }

            return bRetVal;
        }
        #endregion

    }
}
