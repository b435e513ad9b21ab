using System;
using System.Collections.Concurrent;
using System.Net;
using DRAVEVIO.NordeNo;

namespace DataLinkBinding
{
    /// <summary>
    /// The programmer's connection to a PSTX over a DataLink: TFTP packets for the CB and the HMI go
    /// through the queues, PC-COM requests (get symbol, set parameter, reboot) are sent directly. The
    /// addresses only label the frames on the link. The frame exchange is not written yet; it comes
    /// with the PSTX firmware upgrade.
    /// </summary>
    public class DataLinkCom : IDisposable
    {
        public static readonly IPAddress CB_DUMMY_IP = IPAddress.Parse("192.168.12.99");
        public static readonly IPAddress HMI_DUMMY_IP = IPAddress.Parse("192.168.11.99");

        private readonly DataLink _data_link;

        public BlockingCollection<byte[]> QueueToPSTX { get; } = new BlockingCollection<byte[]>();
        public BlockingCollection<byte[]> QueueFromCB { get; } = new BlockingCollection<byte[]>();
        public BlockingCollection<byte[]> QueueFromHMI { get; } = new BlockingCollection<byte[]>();

        public DataLinkCom(DataLink data_link)
        {
            _data_link = data_link;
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
            throw new NotImplementedException();
        }

        public bool SetParameterValue(string parameter_name, int value)
        {
            throw new NotImplementedException();
        }

        public int SetParameterDefault()
        {
            throw new NotImplementedException();
        }

        public int Reboot(bool service_mode)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            QueueToPSTX.Dispose();
            QueueFromCB.Dispose();
            QueueFromHMI.Dispose();
        }
    }
}
