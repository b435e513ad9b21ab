namespace DRAVEVIO.NordeNo.PseHidDevices
{
  /// <summary> The capabilities of a HID device that PseHidDevice uses. </summary>
  public class HidDeviceCapabilities
  {
    public HidDeviceCapabilities(HIDdll.HIDP_CAPS capabilities)
    {
      FeatureReportByteLength = capabilities.FeatureReportByteLength;
    }

    public short FeatureReportByteLength { get; private set; }
  }
}
