// Stand-in for the TFTP client (CodePlex.JPMikkers.TFTP.Client) as ProgrammerPstx calls it: RFC 1350
// downloads and uploads whose packets go out through ToTokenBusQueue and come back through
// FromTokenBusQueue, which DataLinkCom joins to the DataLink. Only the members that ProgrammerPstx
// uses are here. The transfers are not written yet: they come with the PSTX firmware upgrade and its
// simulated far end.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;

namespace CodePlex.JPMikkers.TFTP.Client
{
    public class TFTPException : Exception
    {
        public TFTPException(string message)
            : base(message)
        {
        }
    }

    public static class TFTPClient
    {
        public class TraceEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        public class ProgressEventArgs : EventArgs
        {
            public long Transferred { get; set; }
        }

        public class Settings
        {
            public TimeSpan ResponseTimeout { get; set; } = TimeSpan.FromSeconds(2);
            public int Retries { get; set; } = 5;
            public EventHandler<TraceEventArgs> OnTrace { get; set; }
            public EventHandler<ProgressEventArgs> OnProgress { get; set; }
            public BlockingCollection<byte[]> ToTokenBusQueue { get; set; }
            public BlockingCollection<byte[]> FromTokenBusQueue { get; set; }
            public IPAddress LocalIP { get; set; }
            public CancellationToken CancelToken { get; set; }
        }

        public static void Download(IPEndPoint endPoint, string localFile, string remoteFile, Settings settings)
        {
            throw new NotImplementedException("TFTP transfers over the token bus come with the simulated PSTX.");
        }

        public static void Upload(IPEndPoint endPoint, string localFile, string remoteFile, Settings settings)
        {
            throw new NotImplementedException("TFTP transfers over the token bus come with the simulated PSTX.");
        }
    }
}
