using System;
using System.Threading;
using System.Runtime.InteropServices;


namespace ObsaRia.USBInterface
{
    /// <summary>
    /// Class to abstract the IAsyncResult interface, so that the hidden I/O methods may be built to provide the
    /// the IAsyncResult interface to the base stream.
    /// </summary>
    public class USBAsyncResult : IAsyncResult, IDisposable
    {

        public unsafe System.Threading.NativeOverlapped* NativeOverlappedData
        {
            get { return pNativeOverlapped; }
            set { pNativeOverlapped = value; }
        }

        public UInt32 ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public UInt32 NumOfBytes
        {
            get { return _numOfBytes; }
            set { _numOfBytes = value; }
        }


        unsafe System.Threading.NativeOverlapped* pNativeOverlapped = null;

        System.AsyncCallback _userCallBack;
        System.Runtime.InteropServices.GCHandle gcHandle;
        object _userStateObject;
        ManualResetEvent _manualResetEvent;
        private UInt32 _errorCode;
        private UInt32 _numOfBytes;
        bool bBufferPinned;
        private bool _IsDisposed;

        /// <summary>
        /// The event starts unsignalled. Completion code must Set it before AsyncWaitHandle waits
        /// return or IsCompleted becomes true.
        /// </summary>
        public unsafe USBAsyncResult(System.AsyncCallback usrCallBack, object stateObject)
        {
            _userCallBack = usrCallBack;
            _userStateObject = stateObject;
            _manualResetEvent = new System.Threading.ManualResetEvent(false);

        }

        // This property returns caller-defined object containing additional information about asynchronous operation.
        public object AsyncState
        {
            get { return _userStateObject; }
        }

        // This property returns a ManuelResetEvent object used to signal I/O completion from another thread.
        public WaitHandle AsyncWaitHandle
        {
            get { return _manualResetEvent; }
        }

        /// <summary>
        /// This is always false, so callbacks never need to handle a synchronous completion.
        /// </summary>
        public bool CompletedSynchronously
        {
            get { return false; }
        }

        //returns a Boolean value that indicates whether the asynchronous operation has completed. 
        public bool IsCompleted
        {
            // This polls with a zero timeout. It must not be read after Dispose, which nulls the
            // event.
            get { return _manualResetEvent.WaitOne(0, false); }
        }

        private event EventHandler _Disposed;
        public bool IsDisposed
        {
            get { return _IsDisposed; }
        }
        public event EventHandler Disposed
        {
            add { _Disposed += value; }
            remove { _Disposed -= value; }
        }

        /// <summary>
        /// To dispose all the objects created
        /// </summary>
        public void Dispose()
        {
            if (!_IsDisposed)
            {
                Dispose(true);
                _IsDisposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        ///To dispose all the objects created, in case of exception this method gets called
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual unsafe void Dispose(bool disposing)
        {
            // Each step can throw, and the catch skips everything after the throw. The wait handle
            // is closed before Disposed is raised, so handlers cannot use AsyncWaitHandle.
            try
            {
                if (disposing)
                {
                    _manualResetEvent.Close();
                    _manualResetEvent = null;
                    _userStateObject = null;
                    _userCallBack = null;


                    EventHandler handler = _Disposed;
                    if (handler != null)
                    {
                        handler(this, EventArgs.Empty);
                        handler = null;
                    }

                    if (pNativeOverlapped != null)
                    {
                        // Overlapped.Free expects a pointer produced by Overlapped.Pack, so
                        // whoever sets NativeOverlappedData must supply one.
                        System.Threading.Overlapped.Unpack(pNativeOverlapped);
                        System.Threading.Overlapped.Free(pNativeOverlapped);
                    }

                    //Free bytearray
                    UnpinBuffer();

                } //end if
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex.Message);
            }
        }

        public System.AsyncCallback UserCallBack
        {
            get { return _userCallBack; }
            set { _userCallBack = value; }
        }

        public void PinBuffer(byte[] byteArray)
        {
            // The buffer stays pinned at a fixed address, so native I/O can write into it, until
            // UnpinBuffer or Dispose frees the handle.
            gcHandle = GCHandle.Alloc(byteArray, System.Runtime.InteropServices.GCHandleType.Pinned);
            bBufferPinned = true;
        }

        public void UnpinBuffer()
        {
            //Free the bytearray only if pinned.
            if (bBufferPinned)
            {
                //Free bytearray
                gcHandle.Free();
                bBufferPinned = false;
            }
        }
    }
}
