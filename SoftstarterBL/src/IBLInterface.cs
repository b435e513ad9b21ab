/*
 * Declares what a business-logic layer must provide: read-only access to the parameter, console
 * command, clock, event log, symbol and communication managers, mode flags that callers may set,
 * read-only connection state, and Connect and Disconnect by a device string.
 */
using ObsaRia;
using Common;

namespace SoftstarterBL
{
    public interface IBLInterface
    {

        ParameterManager ParameterMgr
        { get;}

        ConsoleCommandManager ConsoleCMDManager
        { get; }
        
        DeviceRtc DeviceRtc
        { get; }

        EventLogger EvntLogger
        { get; }

        EventLoggerPSTX EvntLoggerPSTX
        { get; }

        SymbolManager SymblManager
        { get; }

        ISSCommunicationProtocol CommunicationMgr
        { get; }
        string ControlBoardVersion
        { get; set; }

        bool handBagMode
        { get; set; }

        bool FirmwareInProgress
        { get; set; }

        bool IsConnected
        { get; }

        bool IsOnLine
        { get; }

        /// <summary>
        /// Unlike IsConnected and IsOnLine, boot mode can be set by callers.
        /// </summary>
        bool IsInBootMode
        { get; set; }

        string DeviceComunicationHandle { get; }

        bool Connect(string device);

        Result Disconnect();
    }
}
