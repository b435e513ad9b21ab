/*
 * Describes console commands and their responses, turns a response's result code into display
 * text, and streams datalog samples to a response handler. The datalog path works like this:
 * OnDatalogInfoChange takes a new sampling interval and marks the next sample as a fresh baseline.
 * AddSampleToBuffer then converts each device timestamp to DateTime ticks. It adds placeholder
 * samples for any gaps it detects and forwards everything as DATALOG_DATA_MESSAGE responses. Task
 * descriptions link task names to numeric rates, and a rate can be looked up to get a task name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using System.Globalization;

namespace ObsaRia
{
    /// <summary>
    /// Holds one command's name, index, return type and argument types, with the argument count
    /// kept next to the argument array.
    /// </summary>
    public class ConsoleCommand
    {
        string strCommand;
        short intIndex;
        ushort uintRetType;
        short  intNumOfArguments;
        ushort[] arrArguments;

        public ConsoleCommand() { }

        public ConsoleCommand(short nIndex,ushort RetType, short NumOfArguments,string strID, List<ushort> lstArg)
        {
            intIndex = nIndex;
            uintRetType = RetType;
            strCommand = strID;
            intNumOfArguments = NumOfArguments;
            // The array length comes from NumOfArguments, not from lstArg. CopyTo throws if lstArg
            // holds more items than that. If lstArg holds fewer, the trailing slots stay 0.
            arrArguments = new ushort[intNumOfArguments];
            lstArg.CopyTo(arrArguments, 0);
        }

        public string CommandString
        {
            get { return strCommand; }
            set { strCommand = value; }
        }
        public short Index
        {
            get { return intIndex; }
            set { intIndex = value; }
        }
        public ushort RetType
        {
            get { return uintRetType; }
            set { uintRetType = value; }
        }
        public short NumArguments
        {
            get { return intNumOfArguments; }
            set { intNumOfArguments = value; }
        }
        public ushort[] ArrayArguments
        {
            get { return arrArguments; }
            set { arrArguments = value; }
        }
    }
    /// <summary>
    /// Holds the known commands plus the command currently in progress and the last response.
    /// Enumerating walks whatever list CommandList currently holds.
    /// </summary>
    public class CommandCollection : System.Collections.IEnumerable
    {
        List<ConsoleCommand> lstCommands;

        public  System.Collections.IEnumerator GetEnumerator()
        {
            return lstCommands.GetEnumerator();
        }
        /// <summary>
        /// Starts as an empty command, so CmdUnderProgress is never null unless a caller sets it to
        /// null.
        /// </summary>
        private ConsoleCommand objCmdUnderProgress = new ConsoleCommand();
        public ConsoleCommandResponse CmdResponse
        {
            get { return objCmdResponse; }
            set { objCmdResponse = value; }
        }

        public ConsoleCommand CmdUnderProgress
        {
            get { return objCmdUnderProgress; }
            set { objCmdUnderProgress = value; }
        }

        private ConsoleCommandResponse objCmdResponse = new ConsoleCommandResponse();
        public CommandCollection()
        {
            lstCommands = new List<ConsoleCommand>();
        }

        public List<ConsoleCommand> CommandList
        {
            get { return lstCommands; }
            set { lstCommands = value; }
        }
    }

    /// <summary>
    /// Carries the outcome of one command line; ReturnValueString builds its text on each read from
    /// ResultCode, ReturnValueType, ReturnValue and CommandLine.
    /// </summary>
    public class ConsoleCommandResponse
    {
        string strCommandLine; 
        bool bSyntaxError;
        object objReturnValue;
        ushort usReturnValueType;
        Common.ResultCodeType nResultCode;

        public string CommandLine
        {
            get { return strCommandLine; }
            set { strCommandLine = value; }
        }

        public bool SyntaxError
        {
            get { return bSyntaxError; }
            set { bSyntaxError = value; }
        }

        public object ReturnValue
        {
            get { return objReturnValue; }
            set { objReturnValue = value; }
        }

        public ushort ReturnValueType
        {
            get { return usReturnValueType; }
            set { usReturnValueType = value; }
        }

        public Common.ResultCodeType ResultCode
        {
            get { return nResultCode; }
            set { nResultCode = value; }
        }
        public string ReturnValueString
        {
            get
            {
                return GetCommandResultMessageString();
            }
        }

        /// <summary>
        /// For success the return value's text is shown, or nothing for ReturnType.NO_RETURN_VALUE. Known error codes get
        /// fixed text; any other code falls back to the return value's text, or empty if it is
        /// null.
        /// </summary>
        string GetCommandResultMessageString()
        {
            string strRetMsg = string.Empty;

            // Sets the fallback text up front. Result codes that match no branch below, and
            // NOT_WRITABLE on a command that starts with neither "setp" nor "sets", end up
            // returning it.
            if (objReturnValue != null)
            {
                strRetMsg = objReturnValue.ToString();
            }

            if (ResultCode == ResultCodeType.OK)
            {
                if (ReturnValueType == (ushort)ReturnType.NO_RETURN_VALUE)
                    {
                        strRetMsg = string.Empty;
                    }
                    else
                    {
                        // With OK and any return type other than NO_RETURN_VALUE, ReturnValue must
                        // be non-null, since ToString is called on it directly.
                        strRetMsg = ReturnValue.ToString();
                    }

            }

            else if (ResultCode == ResultCodeType.ACTION_DENIED)
            {
                strRetMsg = "Error: Action Denied";
            }
            else if (ResultCode == ResultCodeType.DATALOG_FULL)
            {
                // The 8 in this text matches MAX_NUM_DATALOG_SIGNALS in DatalogInfo.
                strRetMsg = "Error: Allowed to connect maximum 8 datalog signals";
            }
            else if(ResultCode == ResultCodeType.ILLEGAL_TASK)
            {
                strRetMsg = "Invalid task name supplied";
            }else if (ResultCode == ResultCodeType.INDEX_OUT_OF_BOUNDS)
            {
                strRetMsg = "Error: Index Out of Bounds";
            }
            else if (ResultCode == ResultCodeType.LOGGING_ACTIVE)
            {
                strRetMsg = "This command is not allowed, when logging is running";
            }
            else if (ResultCode == ResultCodeType.LOGGING_INACTIVE)
            {
                strRetMsg = "This command is not allowed, when logging is stopped";
            }
            else if (ResultCode == ResultCodeType.NOT_WRITABLE)
            {
                // The prefix of CommandLine picks the message, so CommandLine must be non-null for
                // this result code.
                if (CommandLine.StartsWith("setp"))
                {
                    strRetMsg = "This parameter attribute is not writable";
                }
                else if (CommandLine.StartsWith("sets"))
                {
                    strRetMsg = "This signal is not writable";
                }
            }
            else if (ResultCode == ResultCodeType.SIGNAL_CONNECTED)
            {
                strRetMsg = "This signal is already connected to datalog";
            }
            else if (ResultCode == ResultCodeType.SIGNAL_NOT_CONNECTED)
            {
                strRetMsg = "Signal not connected to datalog";
            }
            else if (ResultCode == ResultCodeType.PARAMETER_BAD_VALUE)
            {
                strRetMsg = "Parameter value is invalid";
            }
            else if (ResultCode == ResultCodeType.PARAMETER_LOCKED)
            {
                strRetMsg = "Parameter is locked for editing";
            }
           
            return strRetMsg;
        }

    }

    /// <summary>
    /// Datalog setup that is shared through DataLog.DataLogInfo and sent to the handler on each
    /// OnDatalogInfoChange.
    /// </summary>
    public class DatalogInfo
    {
        const int  MAX_NUM_DATALOG_SIGNALS = 8;
        public short[] arrDatalogSignalIndexes;
        /// <summary>
        /// A count of -1 makes OnDatalogInfoChange skip the timing recalculation.
        /// </summary>
        public short numLoggedSignalCount = MAX_NUM_DATALOG_SIGNALS;
        /// <summary>
        /// Given in device timestamp units (microseconds, per the conversion in
        /// OnDatalogInfoChange); the default 500 gives 5000 ticks between samples.
        /// </summary>
        public uint samplingIntervalTime = 500;

        public DatalogInfo()
        {
            arrDatalogSignalIndexes = new short[MAX_NUM_DATALOG_SIGNALS];
        }
    }

    /// <summary>
    /// Turns the raw device sample stream into timestamped messages for the response handler. All
    /// calls go through objResponseHandler, and nothing is sent while it is null.
    /// </summary>
    public class DataLog
    {
        DatalogInfo objDataLogInfo;
        IResponseHandler objResponseHandler;
        public DatalogInfo DataLogInfo
        {
            set { objDataLogInfo = value; }
            get { return objDataLogInfo; }
        }
        public DatalogSample DataLogSample
        {
            get { return objDatalogSample; }
            set { objDatalogSample = value; }
        }
        int nDatalogStreamingBufferTime = 1;
        DatalogSample objDatalogSample = new DatalogSample();
        /// <summary>
        /// Makes the first AddSampleToBuffer call after construction drop its sample; after that
        /// the flag stays false.
        /// </summary>
        bool bFirstScanAfterAppInit = true;
        bool bShowMissingSamplesContinuousNegErrorOnce = true;
        /// <summary>
        /// Set by OnDatalogInfoChange. While true, the next sample resets startTick and skips gap
        /// detection; it then becomes the baseline for later gap checks.
        /// </summary>
        bool bFirstCall;
        object thisLock = new object();


        /// <summary>
        /// Expected spacing between consecutive samples, in DateTime ticks. While it is 0 (before
        /// any OnDatalogInfoChange), gap detection is off.
        /// </summary>
        long lSamplesTimestampDiffInTicks = 0;
        long startTick;

        public DataLog()
        {
            try
            {
                objDataLogInfo = new DatalogInfo();
                
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
        }

        public void OnDatalogInfoChange()
        {
            // A count of -1 still sends the info message below but keeps the previous timing and
            // baseline.
            if (objDataLogInfo.numLoggedSignalCount != -1)
            {
                SetDatalogDataCallbackAndBufferingTimes();

                //DotNeT Timestamp are in 100 Nano seconds resolution, PSE TIme Stamps are in 1 microsecond resolution
                lSamplesTimestampDiffInTicks = objDataLogInfo.samplingIntervalTime * 10;
                bFirstCall = true;
            }

            // The info message is sent on every call, whether or not the timing was updated.
            MsgResponse objMsgResponse = new MsgResponse();
            objMsgResponse.MsgID = MessageID.DATALOG_INFO_MSG;
            objMsgResponse.ReturnData = objDataLogInfo;

            if (objResponseHandler != null)
            {
                objResponseHandler.OnResponse(objMsgResponse);
            }
        }
        /// <summary>
        /// Intervals up to 100,000 µs give 500. Longer intervals give interval/1000; for example,
        /// 2,000,000 µs gives 2000.
        /// </summary>
        void SetDatalogDataCallbackAndBufferingTimes()
        {
            if (objDataLogInfo.samplingIntervalTime <= 1000)
            {
                nDatalogStreamingBufferTime = 500;
            }
            else if (objDataLogInfo.samplingIntervalTime <= 0.1 * 1000 * 1000)
            {
                nDatalogStreamingBufferTime = 500;
            }
            else
            {
                nDatalogStreamingBufferTime = (int)objDataLogInfo.samplingIntervalTime / 1000;
            }
        }

        /// <summary>
        /// Called by GUI to add datalog sample to datalog  Buffer
        /// </summary>
        /// <param name="sample"></param>
        public bool AddSampleToBuffer(DatalogSample sample)
        {
            bool status = true;
            try
            {
                MsgResponse objMsgResponse = new MsgResponse();
                objMsgResponse.MsgID = MessageID.DATALOG_DATA_MESSAGE;
                if (bFirstScanAfterAppInit)
                {
                    //Sometimes, there may be few samples, which may have been having time stamps before the current time 
                    //these are the old samples, which are left in the driver before close connect command received or application started.
                    //we need to discard these samples.
                    bFirstScanAfterAppInit = false;
                    return true;
                }

                // startTick is the Unix epoch in DateTime ticks. It stays 0 until a call made
                // after OnDatalogInfoChange sets bFirstCall.
                if (bFirstCall == true)
                {
                    Calendar calendar = new CultureInfo("en-US", false).Calendar;
                    startTick = new DateTime(1970, 1, 1, 0, 0, 0, 0, calendar).Ticks;
                }

                // The caller's sample is changed in place, even if it is rejected below. For
                // example, a device stamp of 1,000,000 µs becomes startTick + 10,000,000 ticks,
                // which is one second after the epoch.
                sample.TimeStamp = startTick + sample.TimeStamp * 10;
               
                int nNumOfMissingSamples = 0;

                //Check for missing samples
                if (bFirstCall == false)
                {
                    //If any missing sample found, add (fill) those samples in GUI buffers to equal the number of samples
                    //received from PSE device
                    if (lPreviousSampleTimeStamp > 0 && lSamplesTimestampDiffInTicks!=0)
                    {
                        // Counts the whole intervals that fit in the gap beyond the expected one.
                        // For example, with a spacing of 5000 and a previous stamp of 1000, a
                        // sample at 16000 gives (16000-1000-5000)/5000 = 2 missing samples, a
                        // sample at 6000 gives 0, and a sample at 3000 gives floor(-0.6) = -1.
                        nNumOfMissingSamples = (int)Math.Floor((double)(sample.TimeStamp - lPreviousSampleTimeStamp - lSamplesTimestampDiffInTicks) / lSamplesTimestampDiffInTicks);
                    }
                }

                // A sample that arrives earlier than one spacing after the previous one is
                // rejected. The log entry is written only once per run of such samples, until an
                // accepted sample re-arms it.
                if (nNumOfMissingSamples < 0)
                {

                    if (bShowMissingSamplesContinuousNegErrorOnce == true)
                    {
                        Logger.WriteMessage(LogType.Error, string.Format("Sample Timestamp: {0}, Previous Sample Timestamp: {1}, Num of missing samples are: {2}",
                            sample.TimeStamp, lPreviousSampleTimeStamp, nNumOfMissingSamples));
                        bShowMissingSamplesContinuousNegErrorOnce = false;
                    }

                    //This sample will be discarded...do not increment previous timestamp
                    return false;
                }

                // Each placeholder sample is one spacing after the last one sent; in the example
                // above, the placeholders fall at 6000 and 11000. Each one has an empty value list
                // and is marked as missing.
                if (nNumOfMissingSamples > 0)
                {
                    for (int count = 0; count < nNumOfMissingSamples; count++)
                    {
                        DatalogSample missingSample = new DatalogSample();
                        missingSample.TimeStamp = lPreviousSampleTimeStamp + lSamplesTimestampDiffInTicks;
                        missingSample.bSampleMissing = true;
                        missingSample.lstSignalValues.Clear();
                        // The same MsgResponse instance is reused for every send, so ReturnData
                        // changes once each OnResponse call returns.
                        objMsgResponse.ReturnData = missingSample;
                        if (objResponseHandler != null)
                            objResponseHandler.OnResponse(objMsgResponse);
                        lPreviousSampleTimeStamp = missingSample.TimeStamp;

                    }
                }


                // An accepted sample re-arms the one-time log for negative gaps.
                bShowMissingSamplesContinuousNegErrorOnce = true;

                objMsgResponse.ReturnData = sample;
                if (objResponseHandler != null)
                    objResponseHandler.OnResponse(objMsgResponse);

                lPreviousSampleTimeStamp = sample.TimeStamp;
                // Gap detection starts from the sample that follows this one.
                bFirstCall = false;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as false; in that case,
                // lPreviousSampleTimeStamp may or may not have advanced.
                status = false;
                ErrorHandler.LogError(ex, false);
            }
            return status;
        }


        private bool bDisposed = false;

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the first call with disposing true releases the info and sample references. Every
        /// call marks the object as disposed, including calls with false.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if (!this.bDisposed)
            {
                if (disposing)
                {
                    // Insert code to free managed resources.
                    try
                    {
                        objDataLogInfo = null;
                        objDatalogSample = null;
                    }
                    catch (Exception ex)
                    {
                        ErrorHandler.LogError(ex, false);
                    }

                }

            }
            this.bDisposed = true;
        }
        /// <summary>
        /// Timestamp, in ticks, of the last sample sent (either real or a placeholder). It stays 0
        /// until the first accepted sample, and gap checks are skipped while it is 0.
        /// </summary>
        long lPreviousSampleTimeStamp = 0;
    }

    public class DatalogSample
    {
        public long TimeStamp;
        public List<Object> lstSignalValues;
        public bool bSampleMissing = false;
        /// <summary>
        /// Each new sample starts with an empty value list and is not marked as missing.
        /// </summary>
        public DatalogSample()
        {
            if (lstSignalValues == null)
            {
                lstSignalValues = new List<object>();
            }
        }
    }

    public class DatalogTask
    {
        short nTaskIndex;
        string strTaskName;
        double dblSampleRate;
        public DatalogTask(short nIndex, char[] TaskName)
        {
            nTaskIndex = nIndex;
            // The name stops at the first NUL character, so a fixed-size buffer such as "ADC\0\0"
            // gives "ADC". This constructor leaves SampleRate at 0.
            strTaskName = new string(TaskName.TakeWhile(c => c != '\0').ToArray());
        }
        public DatalogTask(short index, string taskName)
        {
            nTaskIndex = index;
            strTaskName = taskName;

            // Only these four exact names set a rate ("1Hz" 1000, "10Hz" 100, "100Hz" 10, "ADC"
            // 0.5); any other name leaves SampleRate at 0.
            if (strTaskName == "1Hz")
            {
                dblSampleRate = 1000;
            }
            else if (strTaskName == "10Hz")
            {
                dblSampleRate = 100;
            }
            else if (strTaskName == "100Hz")
            {
                dblSampleRate = 10;
            }
            else if (strTaskName == "ADC")
            {
                dblSampleRate = 0.5;
            }
        }
        public short TaskIndex
        {
            get { return nTaskIndex; }
            set { nTaskIndex = value; }
        }
        public string TaskName
        {
            get { return strTaskName; }
            set { strTaskName = value; }
        }
        public double SampleRate
        {
            get { return dblSampleRate; }
            set { dblSampleRate = value; }
        }


        public DatalogTask()
        {
        }
    }

    public class DatalogTaskCollection : System.Collections.IEnumerable
    {
        List<DatalogTask> lstDatalogTask = null;

        public DatalogTaskCollection()
        {
            lstDatalogTask = new List<DatalogTask>();
        }
        public List<DatalogTask> TaskList
        {
            get { return lstDatalogTask; }
            set { lstDatalogTask = value; }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            return lstDatalogTask.GetEnumerator();
        }

        public string GetTaskNameFromSampleRate(double dblSamplingRate)
        {
            // Uses exact double equality and returns the first match, or null when no task
            // matches. For example, 100 returns "10Hz" if such a task is present.
            var task = lstDatalogTask.FirstOrDefault(t => t.SampleRate == dblSamplingRate);
            return task?.TaskName;
        }
    }
}
