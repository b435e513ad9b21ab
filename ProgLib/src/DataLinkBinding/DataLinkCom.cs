using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.NordeNo;
using DRAVEVIO.NordeNo.ProgLib;
using DRAVEVIO.NordeNo.ProgLib.PCCom;

namespace DataLinkBinding
{
    /// <summary>
    /// The programmer's connection to a PSTX over a DataLink, which carries IPv4 frames. The TFTP
    /// clients of the CB and the HMI put their UDP frames in QueueToPSTX and take the frames the link
    /// brings to CB_DUMMY_IP and HMI_DUMMY_IP from QueueFromCB and QueueFromHMI. PC-COM requests (get
    /// symbol, set parameter, console commands) go from CB_DUMMY_IP to PSTX.PCCOM, one at a time. The
    /// addresses only label the frames on the link.
    /// </summary>
    public class DataLinkCom : IDisposable
    {
        public static readonly IPAddress CB_DUMMY_IP = IPAddress.Parse("192.168.12.99");
        public static readonly IPAddress HMI_DUMMY_IP = IPAddress.Parse("192.168.11.99");

        /// <summary>
        /// The CB's console commands, by index: [index][arguments] in, [index][result code] out.
        /// </summary>
        private const ushort CONSOLE_SET_PARAMETER_DEFAULT = 0;
        private const ushort CONSOLE_REBOOT = 1;
        private const int RECEIVE_POLL_MS = 50;

        private readonly DataLink _data_link;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Task _sender;
        private readonly Task _receiver;
        private readonly BlockingCollection<byte[]> _pccom_answers = new BlockingCollection<byte[]>();
        private readonly object _pccom_lock = new object();
        private Dictionary<string, ExtendedSymbolListResponse.SymbolData> _symbols;
        private Dictionary<string, ExtendedParameterListResponse.ParameterData> _parameters;

        public BlockingCollection<byte[]> QueueToPSTX { get; } = new BlockingCollection<byte[]>();
        public BlockingCollection<byte[]> QueueFromCB { get; } = new BlockingCollection<byte[]>();
        public BlockingCollection<byte[]> QueueFromHMI { get; } = new BlockingCollection<byte[]>();

        public DataLinkCom(DataLink data_link)
        {
            _data_link = data_link;
            _sender = Task.Factory.StartNew(SendFrames, TaskCreationOptions.LongRunning);
            _receiver = Task.Factory.StartNew(ReceiveFrames, TaskCreationOptions.LongRunning);
        }

        private void SendFrames()
        {
            try
            {
                foreach (byte[] frame in QueueToPSTX.GetConsumingEnumerable(_stop.Token))
                {
                    _data_link.Send(frame, frame.Length);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Hands each frame on by its destination address; PC-COM answers are those from PSTX.PCCOM.
        /// </summary>
        private void ReceiveFrames()
        {
            byte[] buffer = new byte[Constants.PSTX_PACKET_LEN];
            while (!_stop.IsCancellationRequested)
            {
                int length = _data_link.Recv(buffer, buffer.Length, RECEIVE_POLL_MS);
                if (length < 0)
                {
                    return;
                }
                if (length < 28)
                {
                    continue;
                }
                byte[] frame = buffer.Take(length).ToArray();
                int udp = (frame[0] & 0x0F) * 4;
                var destination = new IPAddress(frame.Skip(16).Take(4).ToArray());
                var source = new IPEndPoint(new IPAddress(frame.Skip(12).Take(4).ToArray()), frame[udp] << 8 | frame[udp + 1]);
                if (destination.Equals(HMI_DUMMY_IP))
                {
                    QueueFromHMI.Add(frame);
                }
                else if (destination.Equals(CB_DUMMY_IP) && source.Equals(PSTX.PCCOM))
                {
                    _pccom_answers.Add(frame.Skip(udp + 8).ToArray());
                }
                else if (destination.Equals(CB_DUMMY_IP))
                {
                    QueueFromCB.Add(frame);
                }
            }
        }

        /// <summary>
        /// Sends a PC-COM request as a UDP frame to PSTX.PCCOM and returns the CB's answer, or null
        /// when none came within Constants.RECEIVE_TIMEOUT_MS.
        /// </summary>
        private Message Request(byte message_id, byte[] payload)
        {
            lock (_pccom_lock)
            {
                byte[] answer;
                while (_pccom_answers.TryTake(out answer))
                {
                    // A late answer to an earlier request.
                }

                byte[] request = Factory.CreateRequestMessage((byte)(payload.Length + 3), message_id, (byte)payload.Length, payload);
                var frame = new List<byte> { 0x45, 0, 0, 0, 0, 0, 0x40, 0, 64, 17, 0, 0 }; // IPv4, don't fragment, UDP
                frame.AddRange(CB_DUMMY_IP.GetAddressBytes());
                frame.AddRange(PSTX.PCCOM.Address.GetAddressBytes());
                foreach (int field in new[] { PSTX.PCCOM.Port, PSTX.PCCOM.Port, 8 + request.Length })
                {
                    frame.AddRange(new[] { (byte)(field >> 8), (byte)field });
                }
                frame.AddRange(new byte[2]);
                frame.AddRange(request);
                frame[2] = (byte)(frame.Count >> 8);
                frame[3] = (byte)frame.Count;
                QueueToPSTX.Add(frame.ToArray());

                if (!_pccom_answers.TryTake(out answer, Constants.RECEIVE_TIMEOUT_MS))
                {
                    return null;
                }
                return Factory.GetMessage(answer);
            }
        }

        /// <summary>
        /// Finds an item of a list of the CB by its name. The list is read once, one answer after
        /// another from the next index until an empty one; a missing or failed answer leaves it
        /// unread.
        /// </summary>
        private bool Find<TResponse, T>(ref Dictionary<string, T> items, byte message_id, Func<TResponse, List<T>> list,
            Func<T, string> name, string wanted, out T item) where TResponse : ListResponse
        {
            var read = new List<T>();
            while (items == null)
            {
                var answer = Request(message_id, BitConverter.GetBytes((ushort)read.Count)) as TResponse;
                if (answer == null || answer.result_code != Constants.ResCodeTypes.RESCODE_OK)
                {
                    break;
                }
                if (list(answer).Count == 0)
                {
                    items = read.ToDictionary(name);
                }
                read.AddRange(list(answer));
            }
            item = default(T);
            return items != null && items.TryGetValue(wanted, out item);
        }

        public void ClearQueues()
        {
            byte[] frame;
            while (QueueToPSTX.TryTake(out frame)) { }
            while (QueueFromCB.TryTake(out frame)) { }
            while (QueueFromHMI.TryTake(out frame)) { }
        }

        public bool GetSymbolValue(string symbol_name, out double value)
        {
            value = 0;
            ExtendedSymbolListResponse.SymbolData symbol;
            if (!Find(ref _symbols, Constants.MessageIDs.ID_PSTX_SYMBOL_LIST_REQ, (ExtendedSymbolListResponse list) => list.symbols,
                item => item.string_id, symbol_name, out symbol))
            {
                return false;
            }

            var answer = Request(Constants.MessageIDs.ID_GET_SYMBOL_REQ, BitConverter.GetBytes((ushort)symbol.index)) as GetSymbolResponse;
            if (answer == null || answer.result_code != Constants.ResCodeTypes.RESCODE_OK)
            {
                return false;
            }
            value = Utils.ConvertToDouble(answer.integer_value, (Constants.CTypes)symbol.c_type);
            return true;
        }

        public bool SetParameterValue(string parameter_name, int value)
        {
            ExtendedParameterListResponse.ParameterData parameter;
            if (!Find(ref _parameters, Constants.MessageIDs.ID_PSTX_PARAM_LIST_REQ, (ExtendedParameterListResponse list) => list.parameters,
                item => item.string_id, parameter_name, out parameter))
            {
                return false;
            }

            byte[] payload = BitConverter.GetBytes((ushort)parameter.index)
                .Concat(BitConverter.GetBytes(Utils.ConvertToUint(value, (Constants.CTypes)parameter.c_type))).ToArray();
            var answer = Request(Constants.MessageIDs.ID_SET_PARAM_REQ, payload) as SetParameterResponse;
            return answer != null && answer.result_code == Constants.ResCodeTypes.RESCODE_OK;
        }

        /// <summary>Every parameter takes its default value; returns the result code, 0 on success.</summary>
        public int SetParameterDefault()
        {
            return RunConsoleCommand(CONSOLE_SET_PARAMETER_DEFAULT);
        }

        /// <summary>
        /// The PSTX restarts its applications, the HMI in service mode when service_mode is set;
        /// returns the result code, 0 on success.
        /// </summary>
        public int Reboot(bool service_mode)
        {
            return RunConsoleCommand(CONSOLE_REBOOT, (byte)(service_mode ? 1 : 0));
        }

        /// <summary>The command's result code, or -1 when the CB did not answer.</summary>
        private int RunConsoleCommand(ushort command_index, params byte[] arguments)
        {
            var answer = Request(Constants.MessageIDs.ID_CONSOLE_REQ, BitConverter.GetBytes(command_index).Concat(arguments).ToArray()) as ConsoleResponse;
            return answer == null ? -1 : answer.result_code;
        }

        public void Dispose()
        {
            _stop.Cancel();
            Task.WaitAll(_sender, _receiver);
            QueueToPSTX.Dispose();
            QueueFromCB.Dispose();
            QueueFromHMI.Dispose();
            _pccom_answers.Dispose();
        }
    }
}
