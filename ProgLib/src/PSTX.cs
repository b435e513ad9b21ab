/*
 * Fixed endpoints and firmware file names for talking to a PSTX unit. TFTP_CB and TFTP_HMI use the
 * standard TFTP port 69, while UDP_TEST, PCCOM and DATALOG use three consecutive ports on the same
 * host as TFTP_CB.
 */
using System.Net;

namespace DRAVEVIO.NordeNo.ProgLib
{
	public static class PSTX
	{
		// Network configuration
        public static readonly IPEndPoint TFTP_CB = new IPEndPoint(IPAddress.Parse("192.168.12.207"), 69);
        public static readonly IPEndPoint UDP_TEST = new IPEndPoint(IPAddress.Parse("192.168.12.207"), 10254);
        public static readonly IPEndPoint PCCOM = new IPEndPoint(IPAddress.Parse("192.168.12.207"), 10255);
        public static readonly IPEndPoint DATALOG = new IPEndPoint(IPAddress.Parse("192.168.12.207"), 10256);
        public static readonly IPEndPoint TFTP_HMI = new IPEndPoint(IPAddress.Parse("192.168.11.205"), 69);

        public static readonly string CB_FIRMWARE_FILENAME = "PSTX.bootable.enc.bin";
        public static readonly string HMI_FIRMWARE_FILENAME = "pstx_hmi.bootable.enc.bin";
	}
}
