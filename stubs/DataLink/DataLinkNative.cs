// Stand-in for DataLink's native half: the C++ serial port (ISerial), token bus (TokenBus) and raw
// network interface (RawNetIf) that the managed DataLink class wraps, with the constructor that
// creates them and the calls that DataLink.Send, Recv and Dispose make. The simulated PSTX on the
// far end of the link (the frames that DataLinkCom sends, TFTP and PC-COM) comes with the PSTX
// firmware upgrade; until then sending and reading frames are not written.
using System;
using System.Runtime.InteropServices;

namespace DRAVEVIO.NordeNo
{
    struct ISerial
    {
        public byte portNr;
        public uint baudrate;
        public ushort interOctetTmoMs;
    }

    unsafe struct TokenBus
    {
        public ISerial* serial;
        public uint slotTime;
        public ushort tokenHoldTime;
        public uint tokenPassDelay;
        public ushort macAddress;
    }

    unsafe struct RawNetIf
    {
        public TokenBus* tokenBus;
    }

    public partial class DataLink
    {
        public unsafe DataLink(Config config)
        {
            _pSerial = (ISerial*)Marshal.AllocHGlobal(sizeof(ISerial));
            *_pSerial = new ISerial { portNr = config.portNr, baudrate = config.baudrate, interOctetTmoMs = config.interOctetTmoMs };
            _pTokenBus = (TokenBus*)Marshal.AllocHGlobal(sizeof(TokenBus));
            *_pTokenBus = new TokenBus { serial = _pSerial, slotTime = config.slotTime, tokenHoldTime = config.tokenHoldTime,
                tokenPassDelay = config.tokenPassDelay, macAddress = config.macAddress };
            _pRawNetIf = (RawNetIf*)Marshal.AllocHGlobal(sizeof(RawNetIf));
            _pRawNetIf->tokenBus = _pTokenBus;
        }

        ~DataLink()
        {
            Dispose(false);
        }

        static unsafe int RawNetIfWrite(RawNetIf* netIf, byte* data, int bytes)
        {
            throw new NotImplementedException("The simulated PSTX on the far end of the link is not written yet.");
        }

        static unsafe int RawNetIfRead(RawNetIf* netIf, byte* data, int bytes, uint tmoMs)
        {
            throw new NotImplementedException("The simulated PSTX on the far end of the link is not written yet.");
        }

        unsafe void _cleanup()
        {
            if (_disposed)
            {
                return;
            }
            Marshal.FreeHGlobal((IntPtr)_pRawNetIf);
            Marshal.FreeHGlobal((IntPtr)_pTokenBus);
            Marshal.FreeHGlobal((IntPtr)_pSerial);
            _pRawNetIf = null;
            _pTokenBus = null;
            _pSerial = null;
            _disposed = true;
        }
    }
}
