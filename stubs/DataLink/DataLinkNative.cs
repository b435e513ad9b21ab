// Stand-in for DataLink's native half: the C++ serial port (ISerial), token bus (TokenBus) and raw
// network interface (RawNetIf) that the managed DataLink class creates and wraps, and the calls that
// DataLink.Send, Recv and Dispose make. The raw network interface carries IPv4 frames; instead of a
// serial port, the frames written go to the simulated PSTX of SimulatedPstx.cs on the COM port that
// the config names, and reads return the frames it answers with.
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
        public IntPtr farEnd; // a GCHandle of the SimulatedPstx on the serial port
    }

    public partial class DataLink
    {
        static unsafe ISerial* NewSerial(byte portNr, uint baudrate, ushort interOctetTmoMs)
        {
            ISerial* serial = (ISerial*)Marshal.AllocHGlobal(sizeof(ISerial));
            *serial = new ISerial { portNr = portNr, baudrate = baudrate, interOctetTmoMs = interOctetTmoMs };
            return serial;
        }

        static unsafe TokenBus* NewTokenBus(ISerial* serial, uint slotTime, ushort tokenHoldTime, uint tokenPassDelay, ushort macAddress)
        {
            TokenBus* tokenBus = (TokenBus*)Marshal.AllocHGlobal(sizeof(TokenBus));
            *tokenBus = new TokenBus { serial = serial, slotTime = slotTime, tokenHoldTime = tokenHoldTime,
                tokenPassDelay = tokenPassDelay, macAddress = macAddress };
            return tokenBus;
        }

        static unsafe RawNetIf* NewRawNetIf(TokenBus* tokenBus)
        {
            RawNetIf* netIf = (RawNetIf*)Marshal.AllocHGlobal(sizeof(RawNetIf));
            netIf->tokenBus = tokenBus;
            netIf->farEnd = GCHandle.ToIntPtr(GCHandle.Alloc(new SimulatedPstx(tokenBus->serial->portNr)));
            return netIf;
        }

        static unsafe SimulatedPstx FarEnd(RawNetIf* netIf)
        {
            return (SimulatedPstx)GCHandle.FromIntPtr(netIf->farEnd).Target;
        }

        /// <summary>Sends one frame; returns the bytes sent.</summary>
        static unsafe int RawNetIfWrite(RawNetIf* netIf, byte* data, int bytes)
        {
            byte[] frame = new byte[bytes];
            Marshal.Copy((IntPtr)data, frame, 0, bytes);
            FarEnd(netIf).Take(frame);
            return bytes;
        }

        /// <summary>Reads one frame within tmoMs; returns its length, or 0 when none came.</summary>
        static unsafe int RawNetIfRead(RawNetIf* netIf, byte* data, int bytes, uint tmoMs)
        {
            byte[] frame;
            if (!FarEnd(netIf).Answers.TryTake(out frame, (int)tmoMs))
            {
                return 0;
            }
            int length = Math.Min(bytes, frame.Length);
            Marshal.Copy(frame, 0, (IntPtr)data, length);
            return length;
        }

        unsafe void _cleanup()
        {
            if (_disposed)
            {
                return;
            }
            GCHandle.FromIntPtr(_pRawNetIf->farEnd).Free();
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
