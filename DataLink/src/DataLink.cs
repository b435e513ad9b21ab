/*
 * Wraps a native stack built from a Config in the constructor: a serial port, a token bus on that
 * port and a raw network interface on the bus. Send and Recv pass bytes to and from that interface
 * through a temporary unmanaged buffer. Explicit disposal and the finalizer both reach _cleanup
 * through _dispose.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace DRAVEVIO.NordeNo
{

    public partial class DataLink : IDisposable
    {
        /// <summary>
        /// Native objects held by this instance. Each layer is built from the one above it, so they
        /// are created in this order.
        /// </summary>
        unsafe ISerial* _pSerial;
        unsafe TokenBus* _pTokenBus;
        unsafe RawNetIf* _pRawNetIf;
        Boolean _disposed = false;

        #region Constructor
        public unsafe DataLink(Config config)
        {
            // The native serial port, the token bus over it and the raw network interface over the
            // bus; _cleanup releases them.
            _pSerial = NewSerial(config.portNr, config.baudrate, config.interOctetTmoMs);
            _pTokenBus = NewTokenBus(_pSerial, config.slotTime, config.tokenHoldTime, config.tokenPassDelay, config.macAddress);
            _pRawNetIf = NewRawNetIf(_pTokenBus);
        }

        ~DataLink()
        {
            Dispose(false);
        }
        #endregion Constructor

        #region Dispose
        private void _dispose()
        {
            unsafe
            {
                _cleanup();
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public Boolean isDisposed()
        {
            return _disposed;
        }

        /// <summary>
        /// Copies the first bytes elements of data into unmanaged memory and returns the native
        /// write result. The buffer is freed only after the write returns.
        /// </summary>
        public unsafe Int32 Send(byte[] data, Int32 bytes)
        {
            if (_disposed)
            {
                return -1;
            }
            IntPtr handle = Marshal.AllocHGlobal(bytes);
            Marshal.Copy(data, 0, handle, bytes);
            int res = RawNetIfWrite(_pRawNetIf, (byte*)handle, bytes);
            Marshal.FreeHGlobal(handle);
            return res;
        }
        public unsafe Int32 Recv(byte[] data, Int32 bytes, UInt32 tmoMs)
        {
            if (_disposed)
            {
                return -1;
            }
            IntPtr handle = Marshal.AllocHGlobal(bytes);
            int res = RawNetIfRead(_pRawNetIf, (byte*)handle, bytes, tmoMs);
            // Copies the whole buffer back whatever res is, so data needs at least bytes elements.
            Marshal.Copy(handle, data, 0, bytes);
            Marshal.FreeHGlobal(handle);
            return res;
        }

        [HandleProcessCorruptedStateExceptions()]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Both branches call _dispose, so the finalizer's Dispose(false) also frees the native
            // objects.
            if (disposing)
            {
                _dispose();
            }
            else
            {
                _dispose();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running Dispose(false) again after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
        #endregion Dispose

#region Config
        public class Config
        {
            public Byte portNr;
            public UInt32 baudrate;
            public UInt16 interOctetTmoMs;
            public UInt32 slotTime;
            public UInt16 tokenHoldTime;
            public UInt32 tokenPassDelay;
            public UInt16 macAddress;
        };
#endregion Config
    }
}
