using System;
using System.Runtime.InteropServices;

namespace DRAVEVIO.NordeNo.PseHidDevices
{

  public class PseHidDevice
  {
    #region Variables
    private byte[] obuf;      //report to be send
    private byte[] tmpdata;

    private readonly string _devicePath;

    /// <summary> The capabilities of the HID device. </summary>
    private readonly HidDeviceCapabilities _deviceCapabilities;

    public IntPtr ReadHandle { get; private set; }

    public IntPtr WriteHandle { get; private set; }

    /// <summary> True if this device is opened. </summary>
    public bool IsOpen { get; private set; }

    #endregion

    #region Properties

    public uint ReportByteLength
    {
      get
      {
        return (uint)_deviceCapabilities.FeatureReportByteLength;
      }
    }

    public uint SendPackLength
    {
      get
      {
        uint reportLength = (uint)(_deviceCapabilities.FeatureReportByteLength);
        // Payload per packet: the report minus report number and length byte, rounded down to a
        // multiple of 4. Example: 65 gives 65 - 2 = 63, and 63 - 3 = 60.
        return reportLength - 2 - ((reportLength - 2) % 4);
      }
    }
    #endregion
    #region Functions

    public PseHidDevice(string devicePath)
    {
      _devicePath = devicePath;
      try
      {
        // Access 0 opens the device only to query it, without read or write rights.
        IntPtr hidHandle = OpenDeviceIO(_devicePath, 0);
        _deviceCapabilities = GetDeviceCapabilities(hidHandle);
        CloseDeviceIO(hidHandle);
      }
      catch (Exception exception)
      {
        throw new Exception(String.Format("Error querying HID device '{0}'.", devicePath), exception);
      }

      // Both buffers span one full feature report, so every packet is sent at the report's full
      // length.
      obuf = new byte[ReportByteLength];
      tmpdata = new byte[ReportByteLength];
    }

    /// <summary> Gets the device capabilities. </summary>
    /// <param name="hidHandle"> Handle to the hid. </param>
    /// <returns> The device capabilities. </returns>
    private static HidDeviceCapabilities GetDeviceCapabilities(IntPtr hidHandle)
    {
      var caps = new HIDdll.HIDP_CAPS();
      var pdata = new IntPtr();
      var getDataSuccess = HIDdll.HidD_GetPreparsedData(hidHandle, ref pdata);
      if (getDataSuccess)
      {
        // If no preparsed data is available, the capabilities stay zeroed, and the report length
        // is then 0.
        HIDdll.HidP_GetCaps(pdata, ref caps);
        HIDdll.HidD_FreePreparsedData(pdata);
      }
      return new HidDeviceCapabilities(caps);
    }

    ///
    /// Open Handle to a PseHidDevice
    ///
    public void Open()
    {
      if (IsOpen) return;

      // Open device I/O.
      try
      {
        // Separate handles are kept for reading and writing.
        ReadHandle = OpenDeviceIO(_devicePath, 0x80000000);  // GENERIC_READ
        WriteHandle = OpenDeviceIO(_devicePath, 0x40000000); // GENERIC_WRITE
      }
      catch (Exception exception)
      {
        IsOpen = false;
        throw new Exception("Error opening HID device.", exception);
      }

      // A handle of -1 is INVALID_HANDLE_VALUE; the device counts as open only when both handles
      // are valid.
      IsOpen = (ReadHandle.ToInt32() == -1 || WriteHandle.ToInt32() == -1) ? false : true;
    }

    /// <summary> Opens a device I/O. </summary>
    /// <param name="devicePath">   Full pathname of the device file. </param>
    /// <param name="deviceAccess"> The device access. </param>
    /// <returns> System.IntPtr. </returns>
    private static IntPtr OpenDeviceIO(string devicePath, uint deviceAccess)
    {
      var security = new HIDdll.SECURITY_ATTRIBUTES();
      const int deviceFlags = 0;
      security.lpSecurityDescriptor = IntPtr.Zero;
      security.bInheritHandle = true;
      security.nLength = Marshal.SizeOf(security);

      return HIDdll.CreateFile(
          devicePath,
          deviceAccess,
          3, // FILE_SHARE_READ | FILE_SHARE_WRITE
          ref security,
          3, // OPEN_EXISTING
          deviceFlags,
          IntPtr.Zero);
    }
    /// <summary> Closes a device i/o. </summary>
    /// <param name="handle"> Handle. </param>
    private static void CloseDeviceIO(IntPtr handle)
    {
      var os = Environment.OSVersion;
      // CancelIoEx is available only from Windows Vista on (major version 6), so older systems
      // just close the handle.
      if (os.Version.Major > 5)
      {
        HIDdll.CancelIoEx(handle, IntPtr.Zero);
      }
      HIDdll.CloseHandle(handle);
    }
    /// <summary> Closes this object. </summary>
    public void Close()
    {
      CloseDeviceIO(ReadHandle);
      CloseDeviceIO(WriteHandle);
      IsOpen = false;
    }

    /// <summary> Hid send. </summary>
    /// <param name="data">    The data. </param>
    /// <param name="dlength"> The length. </param>
    /// <returns> True if it succeeds, false if it fails. </returns>
    public bool HIDSend(byte[] data, uint dlength)
    {
      // The payload must fit after the report number and length byte, e.g. at most 63 bytes for a
      // 65-byte report.
      if (dlength > ReportByteLength - 2)
      {
        return false;
      }

      // Report layout: byte 0 report number, byte 1 payload length, payload from byte 2; the full
      // report length is always sent.
      obuf[0] = 0;//Report Number
      obuf[1] = (byte)dlength;
      Array.Copy(data, 0, obuf, 2, dlength);

      if (!myHidD_SetFeature(WriteHandle.ToInt32(), obuf, ReportByteLength))
      {
        return false;
      }

      return true;
    }

    /// <summary> PC_HIDSet_Addr. </summary>
    /// <param name="addr"> The address. </param>
    public void HIDSet_Addr(uint addr)
    {
      // The command sits in obuf itself; sending with length 0 copies nothing, so bytes 2 to 8 go
      // out as set here, with the address most significant byte first.
      obuf[2] = 0x00;
      obuf[3] = 0x00;
      obuf[4] = 0x00;
      obuf[5] = (byte)(addr >> 24);
      obuf[6] = (byte)(addr >> 16);
      obuf[7] = (byte)(addr >> 8);
      obuf[8] = (byte)(addr >> 0);
      HIDSend(obuf, 0x00);
    }

    /// <summary> Hid start application. </summary>
    public void HIDStart_App()
    {
      // Same layout as HIDSet_Addr with length 0, but byte 2 is 1 instead of 0.
      obuf[2] = 0x01;
      HIDSend(obuf, 0x00);
    }

    /// <summary> Hid write. </summary>
    /// <param name="data">   The data. </param>
    /// <param name="length"> The length. </param>
    /// <returns> True if it succeeds, false if it fails. </returns>
    public bool HIDWrite(byte[] data, uint length)
    {
      uint totallen = 0;

      uint packsize = SendPackLength;
      while (length > 0)
      {
        // Each chunk is at most SendPackLength bytes; a 130-byte block with a 60-byte pack length
        // goes out as 60, 60 and 10.
        byte maxsize = (byte)((length < packsize) ? length : packsize);
        // A pack length that truncates to 0 in the byte cast (256, or 0) sends nothing.
        if (maxsize == 0)
        {
          return false;
        }
        Array.Copy(data, totallen, tmpdata, 0, maxsize);
        if (HIDSend(tmpdata, maxsize) != true)
        {
          return false;
        }

        length -= maxsize;
        totallen += maxsize;
      }
      return true;
    }


    /// <summary> Hid read. </summary>
    /// <param name="data">   The data. </param>
    /// <param name="length"> The length. </param>
    /// <returns> True if it succeeds, false if it fails. </returns>
    public bool HIDRead(byte[] data, uint length)
    {
      uint totallen = 0;
      obuf[0] = 0;

      while (length > 0)
      {

        // Each report carries data from byte 1 on, so one report yields up to ReportByteLength - 1
        // bytes, e.g. 64 for a 65-byte report.
        if (!myHidD_GetFeature(ReadHandle.ToInt32(), obuf, ReportByteLength))
        {
          return false;
        }
        uint min_bytes = (ReportByteLength - 1 > length) ? length : ReportByteLength - 1;


        Array.Copy(obuf, 1, data, totallen,min_bytes);

        totallen += min_bytes;
        length -= min_bytes;
      }
      return true;
    }


    public static bool myHidD_SetFeature(int hWrite, byte[] data, uint dlength)
    {
      // The native call takes a reference to the first byte, so data must hold at least one byte
      // and at least dlength bytes.
      return HIDdll.HidD_SetFeature(hWrite, ref data[0], (int)dlength);
    }

    public static bool myHidD_GetFeature(int hRead, byte[] data, uint dlength)
    {
      return HIDdll.HidD_GetFeature(hRead, ref data[0], (int)dlength);
    }

    #endregion
  }
}
