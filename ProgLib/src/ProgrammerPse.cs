/*
 * Flashes a firmware image to a device reached through the HID interface. A .cab file is verified
 * and unpacked into a PSE subfolder of the temp folder, or a .bin file is taken as is when
 * unsigned files are allowed. After setting the start address, the image is streamed in
 * send-packet-sized chunks and the device is told to start the application. The index-based
 * overload opens the device and creates a new cancellation source before delegating, and each
 * return of the worker closes the device. Native cleanup deletes the unpack folder.
 */
using DRAVEVIO.NordeNo.PseHidDevices;
using System;
using System.Security;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Deployment.Compression.Cab;
using Microsoft.Deployment.Compression;
using System.Reflection;

namespace DRAVEVIO.NordeNo.ProgLib
{
    public class ProgrammerPse : ProgrammerBase
    {
        /// <summary>
        /// Load address handed to HIDSet_Addr before any image data is written.
        /// </summary>
        private const int nStartAddress = 0x08003100;
        private PseHidDevicesInterface hidDevices;
        private String _pse_root_folder_path;

        public ProgrammerPse(Boolean useDemoCert = false, String temp_folder = null)
        {
            _use_demo_certificate = useDemoCert;
            CreateTempFolders(temp_folder);
            _pse_root_folder_path = Path.Combine(_temp_folder_path, "PSE"); //default PSE folder, so new copy will overwrite on first run. 
            if (!Directory.Exists(_pse_root_folder_path))
            {
                Directory.CreateDirectory(_pse_root_folder_path);
            }
            // Logging must be set up before the Log calls below write the banner.
            InitializeLogging(null);
            hidDevices = new PseHidDevicesInterface();

            Log.Info("-------------------------------------------------");
            Log.InfoFormat("{0} {1}", typeof(ProgrammerPse).Assembly.GetName().Name, typeof(ProgrammerPse).Assembly.GetName().Version);
            Log.Info(DateTime.Now.ToString());
            Log.Info("-------------------------------------------------");
        }

        /// <summary>
        /// Get the number of connected PSE
        /// </summary>
        /// <returns>
        /// returns number of connected PSE
        /// </returns>
        public int GetNumberOfConnectedPSE()
        { 
            return hidDevices.GetNumberOfConnectedPSE();
        }
        public IProgress<ProgressInfo> ProgressCallBack(Action<int, String> callback)
        {
            // The returned Progress instance runs the callback on the synchronization context
            // captured when it is constructed here.
            return new Progress<ProgressInfo>(info => { callback(info.Value, info.Message); });
        }

        public ProgrammerBase.ResultCodeType DownloadFile(PseHidDevice hidDevice,String filePath, IProgress<ProgressInfo> total_progress,CancellationToken ct)
        {
             UInt32 appAddr = Convert.ToUInt32(nStartAddress);
             // With a null path the existence check is skipped and the extension test rejects it.
             if (filePath != null)
             {
                 if (!File.Exists(filePath))
                 {
                     total_progress.Report(new ProgressInfo(-1, "Firmware CAB does not exist."));
                     hidDevice.Close();
                     return ResultCodeType.FILE_NOT_FOUND;
                 }
             }
            // When filePath is null the existence check is skipped, and GetExtension returns null,
            // which no extension below matches.
            String extension = System.IO.Path.GetExtension(filePath) ?? String.Empty;
            // The comparison is case-sensitive, so an extension such as .CAB takes the rejection
            // branch.
            if (extension.Equals(".cab"))
            {
                var result = VerifyAndUnpackCAB(filePath, _pse_root_folder_path,_use_demo_certificate, AllowUnsignedCABFiles, ct);
                if (result != ResultCodeType.OK)
                {
                    hidDevice.Close();
                    return result;
                }
                // Fixed name of the image expected in the unpacked folder; if the archive lacked
                // it, File.OpenRead below throws instead of returning a result code.
                filePath = _pse_root_folder_path+ "\\PSE.bootable.enc_mem.bin";
            }
            else if (extension.Equals(".bin") && AllowUnsignedCABFiles)
            {
                //for unsigned bootable bin's start right away. 
            }
            else
            {
                hidDevice.Close();
                // Reached for any other extension, and for .bin when AllowUnsignedCABFiles is
                // false.
                return ResultCodeType.CAB_FILE_INVALID_SIGNATURE;    
            }
             hidDevice.HIDSet_Addr(appAddr);

             // One buffer is reused for every chunk; numBytesRead tells HIDWrite how much of it is
             // valid on the last, shorter chunk.
             byte[] out_packet_byte_Buf = new byte[hidDevice.SendPackLength];

             uint numBytesRead = 0;
        
            using (FileStream fs = File.OpenRead(filePath))
            {
                var total_size = fs.Length;
                long current_count = 0;
                int current_progress_percentage = 0;
                int last_progress_percentage = 0;
                while ( (numBytesRead = (UInt32)fs.Read(out_packet_byte_Buf, 0, out_packet_byte_Buf.Length)) != 0)
                {
                    if (!hidDevice.HIDWrite(out_packet_byte_Buf, numBytesRead))
                    {
                        // A failed write stops the loop, and the byte-count check below then turns
                        // it into CB_ERROR.
                        break;
                    }
                    current_count = current_count + numBytesRead;
                    // Example: 3000 of 12000 bytes gives 25; a report is sent only when this whole
                    // percentage changes.
                    current_progress_percentage = (int)((((float)current_count / total_size) * 100));
                    if (last_progress_percentage != current_progress_percentage)
                    {
                        last_progress_percentage = current_progress_percentage;
                        total_progress.Report(new ProgressInfo(current_progress_percentage,""));
                    }
                }
                 // An empty file is also rejected; the loop never runs for it, so no division by
                 // zero occurs.
                 if ((current_count != total_size) || (total_size ==0))
                {
                 
                    hidDevice.Close();
                    return ResultCodeType.CB_ERROR;
                }
            }
            // The application is started only after every byte was written.
            hidDevice.HIDStart_App();
            total_progress.Report(new ProgressInfo(-1, "Download complete.Started program."));
            // 1000 is sent after the text message as the completion value, distinct from the 0 to
            // 100 range.
            total_progress.Report(new ProgressInfo(1000,""));
            hidDevice.Close();
            return ResultCodeType.OK;
        }

        public  ResultCodeType DownloadFile(String filePath, IProgress<ProgressInfo> total_progress,int device =0)
        {
            // A fresh source per call; its token reaches only VerifyAndUnpackCAB, as the write
            // loop does not check it.
            _cts = new CancellationTokenSource();
            PseHidDevice pseDevice = hidDevices.Open(device);
             if (pseDevice == null)
            {

                total_progress.Report(new ProgressInfo(-1, "Could not able to open the device connection"));
                return ResultCodeType.DEVICE_NOT_CONNECTED;
            }
             return DownloadFile(pseDevice,filePath, total_progress, _cts.Token);
        }
        protected override void CleanUpNativeResources()
        {
            // Removes the unpacked CAB contents together with their folder.
            DeleteFileOrDirectory(new DirectoryInfo(_pse_root_folder_path));
        }

        protected override void CleanUpManagedResources()
        {
            ;
        }
    }

}
