/*
 * Finds all connected USB devices with one fixed vendor/product ID pair whose enumerator is HID,
 * wraps each in a PseHidDevice (which reads its report capabilities when built), and hands them
 * out by index, opening their read and write handles on request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using DRAVEVIO.NordeNo.DevicesDbIf;

namespace DRAVEVIO.NordeNo.PseHidDevices
{
  public class PseHidDevicesInterface
  {
    #region Variables

    private readonly int TheVendID;
    private readonly int TheProdID;

    List<PseHidDevice> Devices;

    #endregion


    #region Functions

    ///
    /// Gets the HID class guid.
    ///
    public static string GetHidGuid()
    {
      Guid hidguid = new Guid();
      HIDdll.HidD_GetHidGuid(ref hidguid);
      return hidguid.ToString();
    }

    /// <summary>
    /// Constructor, collects all connected HID devices with the expected vendor and product id.
    /// </summary>
    public PseHidDevicesInterface()
    {
      TheVendID = 8610;
      TheProdID = 256;
      Guid hidguid = new Guid();
      HIDdll.HidD_GetHidGuid(ref hidguid);
      Devices = new List<PseHidDevice>();
      DevicesDbIf.DevicesDbIf ddb = new DevicesDbIf.DevicesDbIf(hidguid.ToString(), null, true);
      foreach(DeviceListItem di in ddb.GetUsbDevicesByVidPid((uint) TheVendID,(uint) TheProdID))
      {
        // Entries listed under any enumerator other than HID are skipped, as are those without a
        // device path.
        if (ddb.GetProperty(di, DevicesDbIf.DevicesDbIf.SPDRP.SPDRP_ENUMERATOR_NAME) == "HID")
        {
          string path = ddb.GetDeviceDetailDevicePath(di);
          if (path != null)
          {
            Console.WriteLine(path);
            // If the capability query fails, the constructor throws and the exception leaves this
            // constructor.
            PseHidDevice dev = new PseHidDevice(path);
            Devices.Add(dev);
          }
        }
      }
    }

    public int GetNumberOfConnectedPSE()
    {
      if(Devices != null) return Devices.Count();
      else return 0;
    }

    public PseHidDevice Open(int index)
    {
      // An index at or above the device count returns null instead of throwing.
      if(Devices != null  &&  Devices.Count() > index)
      {
        PseHidDevice dev = Devices[index];
        // Open returns at once if the device is already open, so repeated calls hand back the same
        // open device.
        dev.Open();
        return dev;
      }
      return null;
    }

    #endregion
  }
}
