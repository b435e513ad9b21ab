/*
 * Declares the contract for working with a connected device: connection control, access to its
 * collections of parameters, symbols, events, commands and datalog tasks, and calls that read or
 * change device state. Most operations report outcomes as Result or ResultCodeType values, and a
 * few return bool. A settable Action property lets callers attach a handler for a device that is
 * not responding.
 */
using Common;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ObsaRia
{
    public interface ISSCommunicationProtocol
    {
        Action DeviceNotRespondingEventHandler { get; set; }
        CommandCollection CommandCollection { get; }
        ConfigHelper DeviceConfigHelper { get; set; }
        DatalogTaskCollection DatalogTaskCollection { get; }
        string DeviceName { get; }
        EventCollection EventCollection { get; }
        EventCollectionPSTX EventCollectionPSTX { get; }
        LanguageSupportHandler LangSupportHandler { get; }
        ParameterCollection ParameterCollection { get; }
        SymbolCollection SymbolCollection { get; }
        VersionInfo VersionInformation { get; }
        List<Unit> UnitList { get; }
        DataLog DataLog { get; }

        Result Connect();
        Result Connect(string device_str);
        Result Disconnect();
        Result SendDatalogInfoResponse();
        bool ClearEventLog();
        bool FetchAllSymbols();
        /// <summary>
        /// Vendor and product identifiers come back through out parameters rather than as a return
        /// value.
        /// </summary>
        void GetDeviceInfo(out int VendorID, out int ProductID);
        Result GetUnreadEvent();
        bool IsConnected();
        bool NotifyDeviceStatus(IntPtr windowHandle);
        bool UnregisterDevice();
        Parameter GetParameter(string parameterName);
        bool UpdateAllParameters();
        int GetSoftstarterTime();
        ResultCodeType SetParameter(string paramName, ParameterSubElementNameId paramSubElemNameId, object newValue);
        ResultCodeType SetSoftStarterTime(int timestamp);
        Symbol GetSymbol(string symbolName);
        ResultCodeType InitiateFirmwareUpdate();
        /// <summary>
        /// Takes both the raw command line and a caller-supplied ArrayList of tokens.
        /// </summary>
        ConsoleCommandResponse ExecuteConsoleCommand(string commandLine, ArrayList tokenCollection);
        SystemMsgResponseFields ExecuteSystemMessageRequest();
    }
}
