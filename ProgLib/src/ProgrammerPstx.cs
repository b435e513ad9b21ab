/*
 * Programs the two boards of a device, a CB and an HMI, over a DataLink serial connection, moving
 * every file and command by TFTP through the token-bus queues of a DataLinkCom. ProgramSoftstarter
 * runs three phases in a fixed order. UpdateFirmware checks each board's mode, unpacks the CAB
 * files into per-board temp folders and flashes the boards in worker tasks. UploadResorceFiles
 * restarts the HMI into service mode, formats it and uploads its resource files.
 * RebootIntoApplicationMode restarts the boards, waits for HMI indexation and can set parameters.
 * Each phase replaces the shared cancellation source _cts and arms a one-shot timer that cancels
 * the phase if no upload has moved any bytes; Connect must succeed before any phase runs, and
 * Reconnect rebuilds the link under a write lock while firmware transfers hold read locks.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using CodePlex.JPMikkers.TFTP.Client;
using log4net;
using System.Timers;
using DataLinkBinding;
using System.Linq;

namespace DRAVEVIO.NordeNo.ProgLib
{
	/// <summary>
	/// Shared members used here, such as _cts, Log, MySleep, MySleepIf, VerifyAndUnpackCAB,
	/// GetFilesSize, GetDummyCmdPath and AllowUnsignedCABFiles, come from ProgrammerBase.
	/// </summary>
	public class ProgrammerPstx : ProgrammerBase
	{
		/// <summary>
		/// Selects the board for every per-device lookup: receive queue, dummy local IP, TFTP
		/// server endpoint, firmware file name and temp folder.
		/// </summary>
		public enum Device
		{
			HMI_DEVICE = 0,
			CB_DEVICE = 1
		}

		/// <summary>
		/// GetExecutionMode maps the first line of the board's /boot_mode file to one of these
		/// values; UNKNOWN_MODE also stands for a failed read, which the precondition and
		/// boot-loader logic take as a sign of an old boot loader.
		/// </summary>
		public enum ExecutionMode
		{
			APPLICATION_MODE = 0,
			BOOTLOADER_MODE = 1,
			SERVICE_MODE = 2,
			UNKNOWN_MODE = 3
		}

		/// <summary>
		/// Signature of the private OnConnected event, which has no arguments.
		/// </summary>
		private delegate void ConnectionStatusChanged();

		/// <summary>
		/// Periods of the one-shot watchdog timers that each public phase arms; when one fires and
		/// no upload has reported bytes yet, that phase's cancellation source is cancelled.
		/// </summary>
		private const int FIRMWARE_UPGRADE_PROGRESS_TIMEOUT_MS = 120000;//2 minutes
		private const int UPLOAD_RESORCEFILES_PROGRESS_TIMEOUT_MS = 300000;//5 minutes
		private const int REBOOT_INTO_APPLICATION_MODE_PROGRESS_TIMEOUT_MS = 120000;//2 minutes
		/// <summary>
		/// RunTasks also uses this value as the length of each wait slice while polling a task
		/// group, so faults are seen within about 100 ms.
		/// </summary>
		private const int SHUTDOWN_DELAY_MS = 100;// Delay between shutdown of device and start to check startup
		/// <summary>
		/// Group timeouts passed to RunTasks; the flash and resource phases both use the 12-minute
		/// value, the CB and HMI reboots use 1 minute and the indexation wait uses 5 minutes.
		/// </summary>
		private const int PROGRAM_SOFTSTARTER_TIMEOUT_IN_MINUTES = 12;// CB(3) + HMI(6) + Indexation(2) + 1 = 12 minutes
		private const int REBOOT_SOFTSTARTER_TIMEOUT_IN_MINUTES = 1;// 1 minute
		private const int INDEX_SOFTSTARTER_TIMEOUT_IN_MINUTES = 5;// A normal Index will take up to 3 minutes + margin
		
		/// <summary>
		/// SendCBReboot and SendHMIReboot wait this long after every reboot command, whether or not
		/// the command upload succeeded.
		/// </summary>
		private const int DELAY_AFTER_REBOOT_MS = 1500;
		
		public const string VERSION_FILE_NAME = "version.txt";

		/// <summary>
		/// Port chosen by the last Connect, kept so Reconnect can reopen the same port instead of
		/// scanning again.
		/// </summary>
		private byte _com_port;

		/// <summary>
		/// Unpack targets under the base temp folder, set by CreateTempFoldersPSTX; ProgramDevice
		/// reads the firmware from them and TransferResourceFiles reads the HMI resource files from
		/// the HMI folder.
		/// </summary>
		private string _hmi_root_folder_path;
		private string _cb_root_folder_path;

		/// <summary>
		/// The serial link; Connect creates it, and Disconnect and CleanUpNativeResources dispose
		/// it.
		/// </summary>
		private DataLink _data_link;
		/// <summary>
		/// Built on _data_link by the OnConnected handler and supplies the TFTP queues and
		/// symbol/parameter access; it is null between Disconnect and the next successful Connect.
		/// </summary>
		private DataLinkCom _data_link_com;
		/// <summary>
		/// Guards Connect so that an existing link is left alone; the public phases refuse to start
		/// while it is false.
		/// </summary>
		private bool _is_connected;

		/// <summary>
		/// Set through SetUsesOldBootloader; each flag picks the wait after a reboot (8 s or 1 s
		/// for the HMI, 7 s or 1 s for the CB) and lets ConfirmExecutionMode accept any mode when
		/// the target is boot-loader mode.
		/// </summary>
		private bool _hmi_uses_old_boot_loader;
		private bool _cb_uses_old_boot_loader;
		/// <summary>
		/// Last HMI percentage computed by the progress handlers in ProgramDevice and
		/// TransferResourceFiles.
		/// </summary>
		private int _last_hmi_progress;

		/// <summary>
		/// Set to false at the start of each public phase and to true by Upload once bytes move or
		/// an upload completes; the watchdog timers read it on a timer thread.
		/// </summary>
		private bool _upload_is_working;

		/// <summary>
		/// Firmware uploads take the read lock so the CB and HMI transfers can overlap; Reconnect
		/// takes the write lock, so the link is never torn down under a running firmware transfer.
		/// </summary>
		private readonly ReaderWriterLockSlim _link_lock = new ReaderWriterLockSlim();

		/// <summary>
		/// When true, the TFTP response timeout rises from 2 s to 8 s and the upload retry count
		/// from 5 to 18.
		/// </summary>
		public bool UseExtraSafeTimeouts { get; set; }

		/// <summary>
		/// Raised by Connect after a link is set up; its only subscriber creates _data_link_com.
		/// </summary>
		private event ConnectionStatusChanged OnConnected;

		/// <summary>
		/// Order matters: Winsock is initialized before any socket use, the temp folders exist
		/// before anything is unpacked, and the OnConnected subscription is in place before the
		/// first Connect.
		/// </summary>
		public ProgrammerPstx(bool useDemoCert, string temp_folder = null)
		{
			HostTargetLib.InitializeWinsock();

			_use_demo_certificate = useDemoCert;

			// Derives the HMI and CB folder paths from the base temp folder, so it must follow the
			// base's folder creation and precede any unpacking.
			CreateTempFoldersPSTX(temp_folder);

			InitializeLogging(null);

			OnConnected += Programmer_OnConnected;

			Log.Info("-------------------------------------------------");
			Log.InfoFormat("{0} {1}", typeof(ProgrammerPstx).Assembly.GetName().Name, typeof(ProgrammerPstx).Assembly.GetName().Version);
			Log.Info(DateTime.Now.ToString());
			Log.Info("-------------------------------------------------");
		}

		/// <summary>
		/// Finalizer pairs the constructor's Winsock initialization with deinitialization after
		/// releasing the link and deleting the temp folder.
		/// </summary>
		~ProgrammerPstx()
		{
			CleanUpNativeResources();
			HostTargetLib.DeinitializeWinsock();
		}

		/// <summary>
		/// Written from TFTP progress callbacks on worker threads and read by timer callbacks,
		/// without locking.
		/// </summary>
		private bool UploadIsWorking
		{
			get { return _upload_is_working; }
			set { _upload_is_working = value; }
		}

		private ResultCodeType Reconnect()
		{
			// Disconnect disposes both link objects, so Connect builds new ones; the existing
			// cancellation token is kept. A firmware transfer of the other board, which uses the
			// link, ends first.
			_link_lock.EnterWriteLock();
			try
			{
				Disconnect();
				MySleep(500, _cts.Token);
				// Disconnect cleared _is_connected, so this Connect builds a new DataLink and
				// raises OnConnected, which replaces _data_link_com; with a stored port it skips
				// the scan.
				return Connect(_com_port);
			}
			finally
			{
				_link_lock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Maps the DataLinkCom boolean to OK or ERROR; value is whatever the callee wrote to the
		/// out parameter.
		/// </summary>
		private ResultCodeType GetSymbolValue(string symbol_name, out double value)
		{
			if (_data_link_com.GetSymbolValue(symbol_name, out value))
			{
				return ResultCodeType.OK;
			}

			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Same boolean-to-code mapping for writing one integer parameter by name; Parameterize
		/// uses it for ID and SYSTEM_MODE.
		/// </summary>
		ResultCodeType SetParameterValue(string parameter_name, int value)
		{
			if (_data_link_com.SetParameterValue(parameter_name, value))
			{
				return ResultCodeType.OK;
			}

			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Any PCCom result code other than RESCODE_OK becomes ERROR, so the exact device code is
		/// lost here.
		/// </summary>
		ResultCodeType SetParameterDefault()
		{
			if (_data_link_com.SetParameterDefault() == PCCom.Constants.ResCodeTypes.RESCODE_OK)
			{
				return ResultCodeType.OK;
			}

			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Reboots through the data link rather than through a TFTP command file; any code other
		/// than RESCODE_OK becomes ERROR.
		/// </summary>
		ResultCodeType Reboot()
		{
			if (_data_link_com.Reboot(false) == PCCom.Constants.ResCodeTypes.RESCODE_OK)
			{
				return ResultCodeType.OK;
			}

			return ResultCodeType.ERROR;            
		}

		/// <summary>
		/// When already connected this returns OK and changes nothing, so a different port argument
		/// has no effect until Disconnect. Any exception inside the setup is turned into ERROR.
		/// </summary>
		public ResultCodeType Connect(byte com_port = 0)
		{
			if (!_is_connected)
			{
				try
				{
					var config = new DataLink.Config();

					// The UdpRelay config takes config by reference so ScanPort can write the
					// found port number into it.
					var udprConfig = new UdpRelay.Config(ref config, null);

					// Use explicitly specified port number if provided by the caller
					if (com_port != 0)
					{
						config.portNr = com_port;
						_com_port = com_port;
					}
					else
					{
						// Otherwise, ask UDPR to scan all devices users may have and find whats needed for programming
						udprConfig.ScanPort(ref config);
						_com_port = config.portNr;
					}

					// Port number 255 means no usable port, whether passed in or returned by the
					// scan; the method then reports DEVICE_NOT_CONNECTED.
					if (config.portNr != 255)
					{
						Log.Debug("Using COM" + config.portNr);

						// An existing DataLink is reused, which happens only if Disconnect did not
						// run since the last connect.
						if (null == _data_link)
						{
							_data_link = new DataLink(config);
						}
					}
					else
					{
						_is_connected = false;
						return ResultCodeType.DEVICE_NOT_CONNECTED;
					}

					Log.Info("Connected");
					_is_connected = true;

					// Waits 200 ms on the shared token before the event handler builds DataLinkCom
					// on top of the new link.
					MySleep(200, _cts.Token, true);
					
					// Without this handler run, _data_link_com would stay null and every TFTP
					// transfer and symbol read would fail.
					if (OnConnected != null)
						OnConnected();

					return ResultCodeType.OK;
				}
				catch
				{
					return ResultCodeType.ERROR;
				}
			}

			return ResultCodeType.OK;
		}

		/// <summary>
		/// DataLinkCom is emptied and disposed before the DataLink it was built on; resetting
		/// _is_connected makes the next Connect rebuild both.
		/// </summary>
		public void Disconnect()
		{
			if (_data_link_com != null)
			{
				// Queued packets are dropped first so nothing stale is sent or read by a later
				// connection.
				_data_link_com.ClearQueues();
				_data_link_com.Dispose();
				_data_link_com = null;
			}

			if (_data_link != null)
			{
				_data_link.Dispose();
				_data_link = null;
			}

			_is_connected = false;
		}

		/// <summary>
		/// Affects only the source of the phase now running; each public phase creates a new source
		/// at its start, so a Cancel before a phase, or between the phases of ProgramSoftstarter,
		/// does not stop the next one.
		/// </summary>
		public void Cancel()
		{
			if (!_cts.IsCancellationRequested)
			{
				_cts.Cancel();
			}
		}

		/// <summary>
		/// Adapts a plain (value, message) callback; Progress&lt;T&gt; captures the synchronization
		/// context current at this call and invokes the callback through it.
		/// </summary>
		public IProgress<ProgressInfo> ProgressCallBack(Action<int, string> callback)
		{
			return new Progress<ProgressInfo>(info => callback(info.Value, info.Message));
		}

		/// <summary>
		/// Total progress is the weighted sum of three 0 to 100 values divided by 100. With both
		/// CABs the weights are 48/48/4, so after preconditions, CB at 50 and HMI at 0 the total is
		/// (48*50 + 48*0 + 4*100)/100 = 28. Reports with Value -1 carry only a message and are
		/// passed on unchanged.
		/// </summary>
		public ResultCodeType UpdateFirmware(string cb_cab_name, string hmi_cab_name, IProgress<ProgressInfo> total_progress)
		{
			int cb_progress_value = 0;
			int hmi_progress_value = 0;
			int preconditions_progress_value = 0;

			// Set sensible defaults
			int cb_progress_weight = 0;
			int hmi_progress_weight = 0;
			int preconditions_progress_weight = 0;

			// A null progress throws, while every other bad input returns a result code.
			if (total_progress == null)
			{
				throw new ArgumentNullException("total_progress");
			}

			Log.DebugFormat("ProgramSoftstarter({0}, {1})", cb_cab_name ?? "null", hmi_cab_name ?? "null");

			// At least one CAB is required; each given path must exist before anything touches the
			// device.
			if (cb_cab_name == null && hmi_cab_name == null)
			{
				Log.Error("Invalid argument.");
				return ResultCodeType.INVALID_ARGUMENT;
			}

			if (!_is_connected)
			{
				Log.Error("No device connected.");
				return ResultCodeType.DEVICE_NOT_CONNECTED;
			}

			if (cb_cab_name != null)
			{
				if (!File.Exists(cb_cab_name))
				{
					Log.Error("CB CAB does not exist.");
					return ResultCodeType.FILE_NOT_FOUND;
				}
			}
			if (hmi_cab_name != null)
			{
				if (!File.Exists(hmi_cab_name))
				{
					Log.Error("HMI CAB does not exist.");
					return ResultCodeType.FILE_NOT_FOUND;
				}
			}
				
			// Each operation gets its own source, so a cancellation left from an earlier phase
			// does not carry over.
			_cts = new CancellationTokenSource();
			UploadIsWorking = false;

			// Forward progress info to parent
			var cb_progress = new Progress<ProgressInfo>(info => 
			{
				// Both lambdas capture the weight and value locals by reference; the flash tasks
				// start only after the weights are set, so their reports use the final weights.
				if (-1 == info.Value)
				{
					total_progress.Report(info);
				}
				else
				{
					cb_progress_value = info.Value;
					total_progress.Report(new ProgressInfo((cb_progress_weight * cb_progress_value + hmi_progress_weight * hmi_progress_value + preconditions_progress_weight * preconditions_progress_value) / 100, ""));
				}
			});

			var hmi_progress = new Progress<ProgressInfo>(info =>
			{
				if (-1 == info.Value)
				{
					total_progress.Report(info);
				}
				else
				{
					hmi_progress_value = info.Value;
					total_progress.Report(new ProgressInfo((cb_progress_weight * cb_progress_value + hmi_progress_weight * hmi_progress_value + preconditions_progress_weight * preconditions_progress_value) / 100, ""));
				}
			});

			// The tasks are created unstarted; RunTasks starts the flash tasks, while the
			// precondition task is started and awaited directly below.
			var preconditions_task = new Task<ResultCodeType>(() => TestPreconditionsTask(cb_cab_name, hmi_cab_name, total_progress, _cts.Token));
			var flash_cb_task = new Task<ResultCodeType>(() => ProgramCBTask(cb_progress, _cts.Token));
			var flash_hmi_task = new Task<ResultCodeType>(() => ProgramHMITask(hmi_progress, _cts.Token));
			Task<ResultCodeType>[] flash_cb_tasks = null;
			Task<ResultCodeType>[] flash_hmi_tasks = null;
			Task<ResultCodeType>[] flash_tasks = null;

			// Wait with the token throws OperationCanceledException on cancel; the watchdog timer
			// is not armed yet, so preconditions have no progress timeout.
			preconditions_task.Start();
			preconditions_task.Wait(_cts.Token);

			if (ResultCodeType.OK != preconditions_task.Result)
			{
				return preconditions_task.Result;
			}

			preconditions_progress_value = 100;
			total_progress.Report(new ProgressInfo((cb_progress_weight * cb_progress_value + hmi_progress_weight * hmi_progress_value + preconditions_progress_weight * preconditions_progress_value) / 100, ""));

			// With both CABs the HMI and CB are flashed concurrently in one group unless the HMI
			// was found with an old boot loader, in which case the HMI group runs to completion
			// before the CB group.
			if (cb_cab_name != null &&
				hmi_cab_name != null)
			{
				hmi_progress_weight = 48;
				cb_progress_weight = 48;
				preconditions_progress_weight = 4;

				// TestPreconditionsTask sets this flag when the HMI mode could not be read.
				if (!_hmi_uses_old_boot_loader)
				{
					flash_tasks = new Task<ResultCodeType>[] { flash_cb_task, flash_hmi_task };
				}
				else
				{
					flash_hmi_tasks = new Task<ResultCodeType>[] { flash_hmi_task };
					flash_cb_tasks = new Task<ResultCodeType>[] { flash_cb_task };
				}
			}
			else if (hmi_cab_name != null)
			{
				hmi_progress_weight = 96;
				preconditions_progress_weight = 4;

				// A single CAB gives its board 96 of the 100 points; preconditions always keep 4.
				flash_tasks = new Task<ResultCodeType>[] { flash_hmi_task };
			}
			else
			{
				cb_progress_weight = 96;
				preconditions_progress_weight = 4;

				flash_tasks = new Task<ResultCodeType>[] { flash_cb_task };
			}

			//Start stop upload timer, TIMEOUT_MS available for upload to start or 
			//Cancel the process to avoid stuck at the connected state
			// The timer cancels only this operation's source, and is stopped when it returns.
			var upload_cts = _cts;
			// AutoReset false makes this a single check two minutes in; once any upload has moved
			// bytes by then, the phase runs to the group timeout without further watchdog checks.
			var upload_timer = new System.Timers.Timer(FIRMWARE_UPGRADE_PROGRESS_TIMEOUT_MS) { AutoReset = false, Enabled = true };
			upload_timer.Elapsed += delegate (Object source, ElapsedEventArgs e)
			{
				if (UploadIsWorking)
				{
					Log.Info("Upload channel verified, continuing.");
				}
				else
				{
					Log.Info("No upload within limit, cancelling.");
					if (!upload_cts.IsCancellationRequested)
					{
						upload_cts.Cancel();
					}
				}
			};

			// Either flash_tasks or the pair flash_hmi_tasks and flash_cb_tasks is set, and
			// RunTasks returns OK for a null group, so the three calls below run one combined
			// group or HMI then CB.
			var result = ResultCodeType.NOT_INITIALIZED;

			// TFTPClient.Download()'s timeout doesn't work. We have to start the task before we call it, so we can abort it if needed.
			if ((result = RunTasks(
										flash_tasks,
										new TimeSpan(0, PROGRAM_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
										_cts.Token,
										"update_firmware")) != ResultCodeType.OK)
			{
				Log.Error("Update firmware failed.");
				// ACTION_CANCELLED, and failures after a cancel, skip the extra log line; RunTasks
				// can also throw instead of returning.
				if (ResultCodeType.ACTION_CANCELLED != result)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Update firmware failed, cancelling.");
					}
				}

				// The timer is disposed on every returned path so it cannot cancel a later phase's
				// work.
				upload_timer.Dispose();
				return result;
			}

			if ((result = RunTasks(
										flash_hmi_tasks,
										new TimeSpan(0, PROGRAM_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
										_cts.Token,
										"update_firmware")) != ResultCodeType.OK)
			{
				Log.Error("Update HMI firmware failed.");
				if (ResultCodeType.ACTION_CANCELLED != result)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Update HMI firmware failed, cancelling.");
					}
				}

				upload_timer.Dispose();
				return result;
			}

			if ((result = RunTasks(
										flash_cb_tasks,
										new TimeSpan(0, PROGRAM_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
										_cts.Token,
										"update_firmware")) != ResultCodeType.OK)
			{
				Log.Error("Update CB firmware failed.");
				if (ResultCodeType.ACTION_CANCELLED != result)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Update CB firmware failed, cancelling.");
					}
				}

				upload_timer.Dispose();
				return result;
			}

			upload_timer.Dispose();
			return ResultCodeType.OK;
		}
        
		/// <summary>
		/// Reads the HMI resource files from the HMI temp folder filled by an earlier
		/// UpdateFirmware with an HMI CAB; this method does no unpacking of its own.
		/// </summary>
		public ResultCodeType UploadResorceFiles(IProgress<ProgressInfo> total_progress)
		{
			if (total_progress == null)
			{
				throw new ArgumentNullException("total_progress");
			}

			if (!_is_connected)
			{
				Log.Error("No device connected.");
				return ResultCodeType.DEVICE_NOT_CONNECTED;
			}

			_cts = new CancellationTokenSource();
			UploadIsWorking = false;

			// One HMI task; the watchdog allows 5 minutes for bytes to start moving, and the group
			// timeout is the 12-minute programming value.
			var hmi_files_task = new Task<ResultCodeType>(() => TransferHMIResourcesTask(total_progress, _cts.Token));

			var hmi_files_tasks = new Task<ResultCodeType>[] { hmi_files_task };

			//Start stop upload timer UPLOAD_RESORCEFILES_PROGRESS_TIMEOUT_MS, UPLOAD_RESORCEFILES_PROGRESS_TIMEOUT_MS available for upload to start or 
			//Cancel the process to avoid stuck at the connected state
			// The timer cancels only this operation's source, and is stopped when it returns.
			var upload_cts = _cts;
			var upload_timer = new System.Timers.Timer(UPLOAD_RESORCEFILES_PROGRESS_TIMEOUT_MS) { AutoReset = false, Enabled = true };
			upload_timer.Elapsed += delegate (Object source, ElapsedEventArgs e)
			{
				if (UploadIsWorking)
				{
					Log.Info("Upload channel verified, continuing.");
				}
				else
				{
					Log.Info("No upload within limit, cancelling.");
					if (!upload_cts.IsCancellationRequested)
					{
						upload_cts.Cancel();
					}
				}
			};

			var result = ResultCodeType.NOT_INITIALIZED;
			// A timeout inside RunTasks returns TIME_OUT after cancelling the shared source;
			// faults and cancellations surface as exceptions.
			if ((result = RunTasks(
										hmi_files_tasks,
										new TimeSpan(0, PROGRAM_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
										_cts.Token,
										"transfer_resources")) != ResultCodeType.OK)
			{
				Log.Error("Transfer_resources failed.");
				if (ResultCodeType.ACTION_CANCELLED != result)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Transfer_resources failed, cancelling.");
					}
				}

				upload_timer.Dispose();
				return result;
			}

			upload_timer.Dispose();
			return ResultCodeType.OK;
		}
        
		/// <summary>
		/// Runs in order: CB reboot, HMI reboot, then the indexation wait. cb_present false skips
		/// both the CB reboot and the indexation wait, and with it any parameter setting.
		/// </summary>
		public ResultCodeType RebootIntoApplicationMode(IProgress<ProgressInfo> total_progress, int id = 0, bool is_demo = false, bool cb_present = true)
		{
			if (total_progress == null)
			{
				throw new ArgumentNullException("total_progress");
			}
					
			if (!_is_connected)
			{
				Log.Error("No device connected.");
				return ResultCodeType.DEVICE_NOT_CONNECTED;
			}            
			
			_cts = new CancellationTokenSource();
			UploadIsWorking = false;

			// Tasks are started by RunTasks one group at a time, so the CB restart completes
			// before the HMI restart begins.
			var reboot_cb_task = new Task<ResultCodeType>(() => RebootCBTask(total_progress, _cts.Token));
			var reboot_hmi_task = new Task<ResultCodeType>(() => RebootHMITask(true, total_progress, _cts.Token));
			// id and is_demo reach WaitForIndexation; an id of 0 skips Parameterize.
			var wait_for_indexation_task = new Task<ResultCodeType>(() => WaitForIndexationTask(id, is_demo, total_progress, _cts.Token));

			// Order of tasks are important here
			var reboot_cb_tasks = new Task<ResultCodeType>[] { reboot_cb_task };
			var reboot_hmi_tasks = new Task<ResultCodeType>[] { reboot_hmi_task };
			var reboot_wait_tasks = new Task<ResultCodeType>[] { wait_for_indexation_task };

			//Start stop upload timer, TIMEOUT_MS available for upload to start or 
			//Cancel the process to avoid stuck at the connected state
			// The timer cancels only this operation's source, and is stopped when it returns.
			var upload_cts = _cts;
			var upload_timer = new System.Timers.Timer(REBOOT_INTO_APPLICATION_MODE_PROGRESS_TIMEOUT_MS) { AutoReset = false, Enabled = true };
			upload_timer.Elapsed += delegate (Object source, ElapsedEventArgs e)
			{
				if (UploadIsWorking)
				{
					Log.Info("Upload channel verified, continuing.");
				}
				else
				{
					Log.Info("No upload within limit, cancelling.");
					if (!upload_cts.IsCancellationRequested)
					{
						upload_cts.Cancel();
					}
				}
			};

			var result = ResultCodeType.NOT_INITIALIZED;
			// Every group must return OK for the next to run; the first failure stops the phase
			// and is returned.
			if (cb_present)
			{
				if ((result = RunTasks(
										reboot_cb_tasks,
										new TimeSpan(0, REBOOT_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
										_cts.Token,
										"reboot_cb")) != ResultCodeType.OK)
				{
					Log.Error("Reboot cb failed.");
					if (ResultCodeType.ACTION_CANCELLED != result)
					{
						if (!_cts.IsCancellationRequested)
						{
							Log.Info("Reboot cb failed, cancelling.");
						}
					}

					upload_timer.Dispose();
					return result;
				}
			}

			// The HMI reboot always runs, whether or not a CB is present.
			if ((result = RunTasks(
									reboot_hmi_tasks,
									new TimeSpan(0, REBOOT_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
									_cts.Token,
									"reboot_hmi")) != ResultCodeType.OK)
			{
				Log.Error("Reboot hmi failed.");
				if (ResultCodeType.ACTION_CANCELLED != result)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Reboot hmi failed, cancelling.");
					}
				}

				upload_timer.Dispose();
				return result;
			}

			// Indexation is waited for only when a CB is present; its timeout is 5 minutes.
			if (cb_present)
			{
				if ((result = RunTasks(
										reboot_wait_tasks,
										new TimeSpan(0, INDEX_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
										_cts.Token,
										"wait_for_indexation")) != ResultCodeType.OK)
				{
					Log.Error("Wait for indexation failed.");
					if (ResultCodeType.ACTION_CANCELLED != result)
					{
						if (!_cts.IsCancellationRequested)
						{
							Log.Info("Wait for indexation failed, cancelling.");
						}
					}

					upload_timer.Dispose();
					return result;
				}
			}

			upload_timer.Dispose();
			return ResultCodeType.OK;
		}

		/// <summary>
		/// Always runs all three phases in order, even after a failure, and returns the first
		/// non-OK result in the order firmware, resources, reboot. incrementally_progress selects
		/// between delta reports and absolute percentages.
		/// </summary>
		public ResultCodeType ProgramSoftstarter(
			string cb_cab_name,
			string hmi_cab_name,
			IProgress<ProgressInfo> total_progress,
			int id = 0,
			bool is_demo = false, 
			bool incrementally_progress = true)
		{

			// Set sensible defaults, these will affect how we setup progress reporting
			int firmware_update_progress_weight = 0;
			// The weights of each case add up to 100; with only a CB the resource phase gets 0 and
			// is not run.
			int upload_resorce_files_weight = 0;
			int reboot_into_application_mode_weight = 0;

			// Shared by all three handlers and kept in hundredths of a percent, so delta reports
			// continue seamlessly across phase boundaries.
			int last_progress = 0;

			// Assign progress weights based on user selection
			if (cb_cab_name != null && hmi_cab_name != null)
			{
				// Example with both CABs: firmware at 50% gives 30*50 = 1500, reported as 15;
				// resources at 50% give 3000 + 2500 = 5500, reported as 55.
				firmware_update_progress_weight = 30;
				upload_resorce_files_weight = 50;
				reboot_into_application_mode_weight = 20;
			}
			else if (cb_cab_name != null)
			{
				firmware_update_progress_weight = 70;
				upload_resorce_files_weight = 0;
				reboot_into_application_mode_weight = 30;
			}
			else
			{
				firmware_update_progress_weight = 20;
				upload_resorce_files_weight = 60;
				reboot_into_application_mode_weight = 20;
			}

			// Define progress report tasks
			var update_firmware_progress = new Progress<ProgressInfo>(info => 
			{
				if (-1 == info.Value)
				{
					total_progress.Report(info);
				}
				else
				{
					// Value is a 0 to 100 percentage, so progress runs from 0 to weight*100 in
					// hundredths of a percent.
					int progress = firmware_update_progress_weight * info.Value;
					// Incremental mode reports the raw difference, still in hundredths: firmware
					// going from 40% to 50% with weight 30 reports 300.
					if (incrementally_progress)
						total_progress.Report(new ProgressInfo(progress - last_progress, info.Message));
					else
						total_progress.Report(new ProgressInfo(progress / 100, info.Message));
					// Updated after each report so the next delta starts from here.
					last_progress = progress;
				}
			});
			
			// UpdateFirmware performs the argument and connection checks, so with no CAB at all
			// this returns INVALID_ARGUMENT and the later phases still run.
			var firmware_status = UpdateFirmware(cb_cab_name, hmi_cab_name, update_firmware_progress);
			
			var upload_resorce_files_progress = new Progress<ProgressInfo>(info => 
			{
				if (-1 == info.Value)
				{
					total_progress.Report(info);
				}
				else
				{
					// Offset by the full firmware weight so resource progress starts where
					// firmware ended.
					int progress = firmware_update_progress_weight * 100 + upload_resorce_files_weight * info.Value; ;
					if (incrementally_progress)
						total_progress.Report(new ProgressInfo(progress - last_progress, info.Message));
					else
						total_progress.Report(new ProgressInfo(progress / 100, info.Message));
					last_progress = progress;
				}
			});

			ResultCodeType upload_resorce_files_status;
			if (hmi_cab_name != null && // The upload resource files function is the same as the update firmware function apart from that it is also needed to upload hmi resource files
				firmware_status == ResultCodeType.OK)// No need to run the upload resource files function if update firmware failed
			{
				// Only runs after a successful firmware phase; it needs the HMI files that
				// UpdateFirmware unpacked.
				upload_resorce_files_status = UploadResorceFiles(upload_resorce_files_progress);
			}
			else // if only the cb firmware are going to be upgraded it is not needed to run the upload resource files function
			{
				upload_resorce_files_status = ResultCodeType.OK;

			}
			

			var reboot_to_application_mode_progress = new Progress<ProgressInfo>(info => 
			{
				if (-1 == info.Value)
				{
					total_progress.Report(info);
				}
				else
				{                    
                    // Offset by both earlier weights; with both CABs, reboot at 50% gives 3000 +
                    // 5000 + 1000 = 9000, reported as 90.
                    int progress = firmware_update_progress_weight * 100 + upload_resorce_files_weight * 100 + reboot_into_application_mode_weight * info.Value;
					if (incrementally_progress)
						total_progress.Report(new ProgressInfo(progress - last_progress, info.Message));
					else
						total_progress.Report(new ProgressInfo(progress / 100, info.Message));
					last_progress = progress;
				}
            });

			// Derived from the CB CAB argument: without one, RebootIntoApplicationMode skips the
			// CB reboot and the indexation wait.
			bool cb_present = true;

            if (null == cb_cab_name)
            {
                cb_present = false;
            }

            // Runs even when firmware or resource upload failed, so the boards are still sent
            // toward application mode.
            var reboot_status = RebootIntoApplicationMode(reboot_to_application_mode_progress, id, is_demo, cb_present);

			// Only one code is returned, so a later failure is hidden by an earlier one.
			if (firmware_status != ResultCodeType.OK)
			{
				return firmware_status;
			}
            
			if (upload_resorce_files_status != ResultCodeType.OK)
			{
				return upload_resorce_files_status;
			}

			if (reboot_status != ResultCodeType.OK)
			{
				return reboot_status;
			}

			return ResultCodeType.OK;
		}
		
		/// <summary>
		/// Cancels the running operation first so workers stop their TFTP transfers before
		/// DataLinkCom is disposed; _data_link is left for CleanUpNativeResources.
		/// </summary>
		protected override void CleanUpManagedResources()
		{
			// We don't want the workers to keep on with tfit downloads now
			if (!_cts.IsCancellationRequested)
			{
				// Exceptions from Cancel, such as those thrown by registered callbacks, are
				// swallowed.
				try
				{
					_cts.Cancel();
					Log.Info("Cancelling from CleanUpManagedResources");
				}
				catch
				{
					// Quietly ignore
				}
			}

			// Not cleared or drained here, unlike in Disconnect.
			if (_data_link_com != null)
			{
				_data_link_com.Dispose();
				_data_link_com = null;
			}
		}

		/// <summary>
		/// Also runs from the finalizer, which is why it avoids touching _data_link_com.
		/// </summary>
		protected override void CleanUpNativeResources()
		{
			if (_data_link != null)
			{
				_data_link.Dispose();
			}

			_data_link = null;

			// Deletes the whole temp tree, including the unpacked CAB contents in the HMI and CB
			// folders.
			DeleteFileOrDirectory(new DirectoryInfo(_temp_folder_path));
		}

		/// <summary>
		/// Returns the first non-OK result in array order, or OK for null or all-OK; RunTasks calls
		/// it only after every task has finished.
		/// </summary>
		private static ResultCodeType AnyTaskFailed(Task<ResultCodeType>[] tasks)
		{
			if (tasks != null)
			{
				foreach (Task<ResultCodeType> task in tasks)
				{
					// Result on a faulted task throws, so RunTasks checks for faults before it
					// gets here.
					if (ResultCodeType.OK != task.Result)
					{
						return task.Result;
					}
				}
			}

			return ResultCodeType.OK;
		}

		/// <summary>
		/// Any value other than CB_DEVICE yields the HMI file name.
		/// </summary>
		private static string GetFirmwareFileName(Device device)
		{
			if (Device.CB_DEVICE == device)
			{
				return PSTX.CB_FIRMWARE_FILENAME;
			}
			
			return PSTX.HMI_FIRMWARE_FILENAME;
		}

		/// <summary>
		/// Runs inside Connect after the link is open, so DataLinkCom is always built on the
		/// current DataLink.
		/// </summary>
		private void Programmer_OnConnected()
		{
			_data_link_com = new DataLinkCom(_data_link);
		}

		/// <summary>
		/// Polls every SHUTDOWN_DELAY_MS so faults surface early. A faulted task or cancellation
		/// cancels the shared source and rethrows, so callers see an exception rather than a result
		/// code. When the timeout passes first, the shared source is cancelled and TIME_OUT returned.
		/// A null array means there is nothing to run and returns OK.
		/// </summary>
		private ResultCodeType RunTasks(Task<ResultCodeType>[] tasks, TimeSpan timeout, CancellationToken ct, string group_name = "unnamed")
		{

			// A null group is how UpdateFirmware skips a stage, so it counts as success.
			if (null == tasks)
			{
				return ResultCodeType.OK;
			}

			// When cancellation came first the tasks are never started and stay in the Created
			// state.
			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			// The tasks run on the thread pool; each reads the shared token captured in its
			// lambda.
			foreach (var task in tasks)
			{
				task.Start();
			}

			Log.DebugFormat("Waiting for {0} tasks, timeout is {1}ms.", group_name, timeout.TotalMilliseconds);

			// Elapsed time is measured with wall-clock DateTime.Now, so a system clock change
			// shifts the deadline.
			var start = DateTime.Now;
			var finished = false;

			try
			{
				// Each pass waits at most SHUTDOWN_DELAY_MS, so a 12-minute timeout allows up to
				// 7200 passes.
				while (DateTime.Now - start < timeout)
				{
					// Rethrow any exceptions caught in threads
					foreach (var task in tasks)
					{
						if (task.IsFaulted)
						{
							// Rethrows the task's AggregateException, whose inner exceptions hold
							// the actual failure.
							throw task.Exception;
						}
					}

					// WaitAll with the token throws OperationCanceledException once the token is
					// cancelled and throws AggregateException if a finished task faulted; both
					// land in the catch below.
					if (Task.WaitAll(tasks, SHUTDOWN_DELAY_MS, ct))
					{
						finished = true;
						break;
					}
				}
			}
			catch (Exception)
			{
				// Cancels the field source, which is the same source as ct in every caller here,
				// so sibling tasks stop too.
				_cts.Cancel();
				throw;
			}

			// The tasks still running are cancelled and not waited for.
			if (!finished)
			{
				// With more than one task in the group, a finished sibling's result is not
				// inspected on timeout.
				Log.ErrorFormat("{0} tasks timed out.", group_name);
				_cts.Cancel();
				return ResultCodeType.TIME_OUT;
			}

			// When all tasks completed but the token was cancelled meanwhile, this throws
			// OperationCanceledException rather than returning a result code.
			ct.ThrowIfCancellationRequested();

			Log.DebugFormat("{0} tasks finished.", group_name);

			// Only runs when all tasks finished and no cancel was requested.
			return AnyTaskFailed(tasks);
		}

		/// <summary>
		/// Order: HMI mode check, cancellation check, CB presence check and CB unpack, then HMI
		/// unpack. The first failure ends the method.
		/// </summary>
		private ResultCodeType TestPreconditionsTask(string cb_cab_name, string hmi_cab_name, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (progress == null)
			{
				throw new ArgumentNullException("progress");
			}

			var result = ResultCodeType.OK;
            // Avoid getting execution mode if not necessary. HMI needs to be in boot-loader mode to download execution mode. 
            if (hmi_cab_name != null)
            {
                // An HMI in application or service mode fails the check; only boot-loader mode or
                // an unreadable mode passes.
                var hmi_mode = GetExecutionMode(Device.HMI_DEVICE, progress, ct);
                // The HMI flag is only ever set to true, here; nothing in this class sets it back
                // to false, so it persists for the instance.
                if (hmi_mode == ExecutionMode.UNKNOWN_MODE)
                {
                    // Trying to flash hmi in appmode for OLD boot-loader, flashing will fail.
                    // Set flag that indicates OLD boot loader.
                    SetUsesOldBootloader(Device.HMI_DEVICE, true);
                    result = ResultCodeType.OK;
                } else if (hmi_mode != ExecutionMode.BOOTLOADER_MODE)
                {
                    // Returned before any CAB is unpacked.
                    return ResultCodeType.HMI_NOT_IN_BOOT_MODE;
                }
            }
			// Any earlier assignment is overwritten; the later steps decide the result.
			result = ResultCodeType.OK;

			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			// The CB is checked only when a CB CAB is given.
			if (cb_cab_name != null)
			{
				// IsCBConnected returns false only when the TFTP error says the remote side didn't
				// respond.
				if (!IsCBConnected())
				{
					return ResultCodeType.CB_NOT_CONNECTED;
				}				

				// String.Equals is ordinal and case-sensitive, so "FW.CAB" or "FW.BIN" goes to the
				// rejection branch.
				string extension = Path.GetExtension(cb_cab_name);
				if (extension.Equals(".cab"))
				{
					result = VerifyAndUnpackPstxCbCabFile(cb_cab_name, ct);
				}
				else
				{
					// A raw .bin is accepted only when unsigned files are allowed; it is copied
					// straight in as the CB firmware file.
					if (extension.Equals(".bin") && AllowUnsignedCABFiles)
					{
						// Overwrites any earlier copy so the latest binary is always the one
						// flashed.
						File.Copy(cb_cab_name, _cb_root_folder_path + "\\" + GetFirmwareFileName(Device.CB_DEVICE), true);
					}
					else
					{
						return ResultCodeType.CAB_FILE_INVALID_SIGNATURE;
					}
				}
				if (result != ResultCodeType.OK)
				{
					return result;
				}
			}

			if (hmi_cab_name != null)
			{
				// The HMI unpack runs last, and its result is the method's result.
				result = VerifyAndUnpackPstxHmiCabFile(hmi_cab_name, ct);
				return result;
			}
			
			return result;
		}

		/// <summary>
		/// Unpacks into the CB folder with the demo-certificate and unsigned-file settings; a null
		/// name returns FILE_NOT_FOUND without unpacking.
		/// </summary>
		public ResultCodeType VerifyAndUnpackPstxCbCabFile(string cb_cab_name, CancellationToken ct)
		{
			var result = ResultCodeType.FILE_NOT_FOUND;
			if (null != cb_cab_name)
			{
				result = VerifyAndUnpackCAB(cb_cab_name, _cb_root_folder_path, _use_demo_certificate, AllowUnsignedCABFiles, ct);
				return result;
			}
			return result;
		}

		/// <summary>
		/// Same as the CB variant but unpacks into the HMI folder.
		/// </summary>
		public ResultCodeType VerifyAndUnpackPstxHmiCabFile(string hmi_cab_name, CancellationToken ct)
		{
			var result = ResultCodeType.FILE_NOT_FOUND;
			if (null != hmi_cab_name)
			{
				result = VerifyAndUnpackCAB(hmi_cab_name, _hmi_root_folder_path, _use_demo_certificate, AllowUnsignedCABFiles, ct);
				return result;
			}
			return result;
		}

		/// <summary>
		/// Runs as the single task of the indexation group; it cancels the shared source on failure
		/// so the phase ends at once.
		/// </summary>
		private ResultCodeType WaitForIndexationTask(int id, bool is_demo, IProgress<ProgressInfo> progress, CancellationToken ct)
		{            
			// Set name of thread to simplify debugging
			if (Thread.CurrentThread.Name == null)
			{
				// Only unnamed threads are named, so a reused pool thread keeps the name set by an
				// earlier task.
				Thread.CurrentThread.Name = "IdxHMI";
			}

			Log.Info("Waiting for HMI indexation");

			// WaitForIndexation reconnects first, polls the supervisor symbol and may then set
			// parameters.
			var result = WaitForIndexation(id, is_demo, progress, ct);
			if (result != ResultCodeType.OK)
			{
				Log.Error("HMI indexation failed.");
				// A cancellation result is passed on without another cancel or log entry.
				if (ResultCodeType.ACTION_CANCELLED != result)
				{
					if (!_cts.IsCancellationRequested)
					{
						_cts.Cancel();
						Log.Info("HMI indexation failed, cancelling programming.");
					}
				}
			}
			else
			{
				Log.Info("HMI indexation completed.");
			}
			return result;
		}

		/// <summary>
		/// Does nothing when the CB already reports application mode. Otherwise it makes up to two
		/// attempts, each sending the restart command once and checking the mode after a 2 s wait
		/// and a reconnect.
		/// </summary>
		private ResultCodeType RebootCBTask(IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			// Set name of thread to simplify debugging
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "RebootCB";
			}

			// An unreadable mode is not application mode, so it leads to the reboot attempts.
			var device_mode = GetExecutionMode(Device.CB_DEVICE, progress, ct);

			if (device_mode == ExecutionMode.APPLICATION_MODE)
			{
				return ResultCodeType.OK;
			}

			Log.Info("Rebooting CB into application mode.");

			// AttemptN pauses 200 ms on the shared token after each failed attempt, including the
			// last.
			var result = AttemptN((int)MaxAttempts.REBOOT_CB, delegate
			{
				var local_result = RebootCB(ExecutionMode.APPLICATION_MODE, progress, ct);
				if (local_result != ResultCodeType.OK)
				{
					// The reboot command can drop the link, so the mode check comes only after a
					// pause and a reconnect.
					MySleep(2000, ct);
					Reconnect();
					if (GetExecutionMode(Device.CB_DEVICE, progress, ct) == ExecutionMode.APPLICATION_MODE)
					{
						local_result = ResultCodeType.OK;
					}
					else
					{
						Log.WarnFormat("Attempt to reboot CB into application mode failed: {0}.", local_result.ToString());
					}
				}

				return local_result;
			});

			// When AttemptN fails the mode is checked once more, and application mode turns the
			// failure into OK.
			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot {0} into application mode.", Device.CB_DEVICE);
				if (ct.IsCancellationRequested)
				{
					return ResultCodeType.ACTION_CANCELLED;
				}

				// This check is skipped when cancelled, so a cancel always reports
				// ACTION_CANCELLED.
				if (GetExecutionMode(Device.CB_DEVICE, progress, ct) == ExecutionMode.APPLICATION_MODE)
				{
					Log.Warn("Reboot says it failed but CB is in app mode.");
					result = ResultCodeType.OK;
				}
			}
			else
			{
				Log.Info("CB rebooted into application mode.");
			}

			return result;
		}
        
		/// <summary>
		/// An unreadable mode is treated as boot-loader mode. Service mode restarts through the
		/// service restart command and any other mode through /restart. A reported success still
		/// fails with HMI_REBOOT_ERROR unless a fresh read shows application mode.
		/// </summary>
		private ResultCodeType RebootHMITask(bool is_service_mode, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			// Set name of thread to simplify debugging
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "RebootHMI";
			}

			// The mode is read once before the reboot and again afterwards for confirmation.
			var device_mode = GetExecutionMode(Device.HMI_DEVICE, progress, ct);

			// If previous execution mode could not be read, assume that HMI is in boot-loader mode
			if (ExecutionMode.UNKNOWN_MODE == device_mode)
			{
				device_mode = ExecutionMode.BOOTLOADER_MODE;
			}

			// Nothing to do if hmi is already running application
			if (device_mode == ExecutionMode.APPLICATION_MODE)
			{
				return ResultCodeType.OK;
			}

			var result = ResultCodeType.HMI_REBOOT_ERROR;

			Log.Info("Rebooting HMI into application mode.");

			// Calls the four-argument RebootHMI, which sends no timing message of its own.
			if (ExecutionMode.SERVICE_MODE == device_mode)
			{
				result = RebootHMI(ExecutionMode.APPLICATION_MODE, progress, ct, true);
			}
			else
			{
				result = RebootHMI(ExecutionMode.APPLICATION_MODE, progress, ct, false);
			}

			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot {0} into application mode.", Device.HMI_DEVICE);
				if (ResultCodeType.ACTION_CANCELLED != result)
				{
					if (!_cts.IsCancellationRequested)
					{
						_cts.Cancel();
						Log.Info("Reboot HMI failed, cancelling programming.");
					}
				}
			}
			else
			{
				// The restart's own confirmation is repeated here with a new read.
				device_mode = GetExecutionMode(Device.HMI_DEVICE, progress, ct);
				if (device_mode != ExecutionMode.APPLICATION_MODE)
				{
					Log.ErrorFormat("Failed to reboot {0} into application mode.", Device.HMI_DEVICE);
					return ResultCodeType.HMI_REBOOT_ERROR;
				}
				Log.Info("HMI rebooted into application mode.");
			}

			return result;
		}

		/// <summary>
		/// The CB is first sent to boot-loader mode; a failure there does not stop flashing and
		/// only tells the caller to assume an old boot loader. Cancellation during flashing becomes
		/// an OperationCanceledException, which RunTasks rethrows.
		/// </summary>
		private ResultCodeType ProgramCBTask(IProgress<ProgressInfo> progress, CancellationToken ct)
		{                        
			// Set name of thread to simplify debugging
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "CBWorker";
			}

			// Firmware-update fails after GetExecutionMode. Probably not enough delay from previous action.
			MySleep(1000, ct);

			// Item1 is the result code and Item2 is true when the CB should be treated as having
			// an old boot loader.
			var reboot_result = RebootToBootloader(Device.CB_DEVICE, progress, ct);

			if (ResultCodeType.ACTION_CANCELLED == reboot_result.Item1)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			// On failure Item2 is true, so the old-boot-loader timing is used from here on.
			if (reboot_result.Item1 != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot cb to boot-loader mode.");
				progress.Report(new ProgressInfo(-1, "Assuming old boot-loader"));
			}

			// Sets the flag that RebootCB and ConfirmCBExecutionMode read later in this run.
			SetUsesOldBootloader(Device.CB_DEVICE, reboot_result.Item2);

			var program_result = ProgramDevice(Device.CB_DEVICE, progress, ct);
			// Any cancellation ends the task by exception, even when flashing itself returned OK.
			ct.ThrowIfCancellationRequested();

			if (program_result != ResultCodeType.OK)
			{
				Log.Error("Failed to program CB.");
				// Board-specific codes let the caller tell which board failed.
				program_result = ResultCodeType.FIRMWARE_UPDATE_ERROR == program_result 
					? ResultCodeType.CB_FIRMWARE_UPDATE_ERROR 
					: ResultCodeType.CB_ERROR;
				Log.Info("Program CB failed, cancelling programming.");
			}
			else
			{
				Log.Info("CB programmed.");
			}

			return program_result;
		}

		/// <summary>
		/// Flashes the HMI without a reboot into boot-loader mode; TestPreconditionsTask has
		/// already required boot-loader or unknown mode.
		/// </summary>
		private ResultCodeType ProgramHMITask(IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (progress == null)
			{
				throw new ArgumentNullException("progress");
			}
            
			// Set name of thread to simplify debugging
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "HMIWorker";
			}

            // ProgramDevice reports byte-based percentages through progress, which UpdateFirmware
            // weights.
            var result = ProgramDevice(Device.HMI_DEVICE, progress, ct);
			// A cancellation turns into an exception here, so the result mapping below is skipped.
			ct.ThrowIfCancellationRequested();

			if (result != ResultCodeType.OK)
			{
				Log.Error("Failed to program HMI.");
				if (ResultCodeType.FIRMWARE_UPDATE_ERROR == result)
				{
					result = ResultCodeType.HMI_FIRMWARE_UPDATE_ERROR;
				}
				else if (ResultCodeType.HMI_REBOOT_ERROR == result)
				{
					result = ResultCodeType.HMI_REBOOT_ERROR;
				}
				else if (ResultCodeType.HMI_UPLOAD_RESOURCE_FILES_ERROR == result)
				{
					result = ResultCodeType.HMI_UPLOAD_RESOURCE_FILES_ERROR;
				}
				else
				{
					result = ResultCodeType.HMI_ERROR;
				}
				Log.Info("Program HMI failed, cancelling programming.");
			}
			else
			{
				Log.Info("HMI programmed.");
			}

			return result;
		}
        
		/// <summary>
		/// Sequence: wait 10 s, send a restart to application mode, wait 8 s or 1 s depending on
		/// the boot loader, reconnect, reboot into service mode with confirmation, then format and
		/// upload the resources.
		/// </summary>
		private ResultCodeType TransferHMIResourcesTask(IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (progress == null)
			{
				throw new ArgumentNullException("progress");
			}

			// Set name of thread to simplify debugging
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "HMIWorker";
			}

            var result = ResultCodeType.OK;

            //SW-84993: Showing a confusing error message when HMI cab file
            //is programmed and Resource files is transferred directly without removing Softstarter
            //Need to reboot to application mode in order to reach service mode
            MySleep(10000, ct);
            // Only sends the command; no mode check follows this step.
            if ((result = SendHMIReboot(ExecutionMode.APPLICATION_MODE, false, ct)) != ResultCodeType.OK)
            {
                Log.ErrorFormat("Failed to reboot HMI to application mode.");
                return ResultCodeType.HMI_REBOOT_ERROR;
            }
            //SW-84993: End

			MySleepIf(_hmi_uses_old_boot_loader, 8000, ct);

			// The same flag chooses 8 s for an old boot loader and 1 s otherwise, so exactly one
			// of these two waits runs.
			MySleepIf(!_hmi_uses_old_boot_loader, 1000, ct);

			// The restart drops the link, so it is reopened before the next command.
			Reconnect();

            // The three-argument RebootHMI confirms service mode through /boot_mode and reports
            // the reboot time.
            if ((result = RebootHMI(ExecutionMode.SERVICE_MODE, progress, ct)) != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot HMI to service mode.");
				return ResultCodeType.HMI_REBOOT_ERROR;
			}

			Log.InfoFormat("Rebooted HMI into service mode.");

			// Format hmi
            if ((result = TransferResourceFiles(progress, ct)) != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to upload HMI resource files.");
				return ResultCodeType.HMI_UPLOAD_RESOURCE_FILES_ERROR;
			}
			Log.InfoFormat("HMI resources files uploaded successfully.");

			// Closes the HMI progress at 100 on success only; failures return earlier.
			progress.Report(new ProgressInfo(100, ""));

			return result;
		}
		
		/// <summary>
		/// Reuses existing folders and creates only the absent ones, so files left from an earlier
		/// run stay until cleanup.
		/// </summary>
		private void CreateTempFoldersPSTX(string tempFolderPath)
		{
			CreateTempFolders(tempFolderPath);

			// These paths are also the unpack targets passed to VerifyAndUnpackCAB.
			_hmi_root_folder_path = Path.Combine(_temp_folder_path, "HMI");
			_cb_root_folder_path = Path.Combine(_temp_folder_path, "CB");

			if (!Directory.Exists(_hmi_root_folder_path))
			{
				Directory.CreateDirectory(_hmi_root_folder_path);
			}

			if (!Directory.Exists(_cb_root_folder_path))
			{
				Directory.CreateDirectory(_cb_root_folder_path);
			}
		}

		/**
         * Tries to perform an action N times. If the action (delegate) succeeds
         * the function will return directly. Otherwise the delegate will be called
         * until it succeeds or N attempts are made. If N times is reached, the current error code
         * will be returned.
         */
		private delegate ResultCodeType AttemptAction(int attempt);

		/// <summary>
		/// Returns INVALID_ARGUMENT for a null action or name, or for n below 1. Attempts are
		/// numbered from 1 and passed to the action. With n = 2 and two ERROR results it logs two
		/// warnings and an error, sleeps 200 ms twice and returns ERROR.
		/// </summary>
		private ResultCodeType AttemptN(int n, AttemptAction action, string action_name = "Action")
		{
			if ((null == action) ||
				(null == action_name) ||
				(n < 1))
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			var error_code = ResultCodeType.NOT_INITIALIZED;

			if (n < 1 || action == null)
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			// Stops at the first OK; otherwise the last attempt's code is returned.
			for (int i = 1; i <= n; i++)
			{
				error_code = action(i);

				if (ResultCodeType.OK == error_code)
				{
					Log.DebugFormat("{0} performed successfully.", action_name);
					return ResultCodeType.OK;
				}

				Log.WarnFormat("{2} attempt {0}/{1} failed.", i, n, action_name);
				// Uses the shared source's token rather than a caller's token.
				MySleep(200, _cts.Token);
			}

			Log.ErrorFormat("{0} failed.", action_name);
			// With n = 1 this is just the single attempt's code.
			return error_code;
		}

		/// <summary>
		/// Attempt counts fed to AttemptN; every value except REBOOT_CB is 1, so those actions run
		/// once.
		/// </summary>
		private enum MaxAttempts : int
		{
			UPLOAD = 1,
			DOWNLOAD = 1,
			REBOOT = 1,
			REBOOT_CB = 2,
			FORMATTING = 1    // Formatting and parameter setup destroy the connection to the deice, so cannot be repeated.
		}

		/// <summary>
		/// Passed by reference so the caller's settings struct is the one changed.
		/// </summary>
		private void ConfigureTftpTimeout(ref TFTPClient.Settings settings)
		{
			// May first uploads timeout in TFTPClient but device seems to accept them anyway?
			// For now, keep short and retry to get around them.
			settings.ResponseTimeout = TimeSpan.FromSeconds(UseExtraSafeTimeouts ? 8 : 2);
		}

		/// <summary>
		/// A TFTP get whose packets go out through QueueToPSTX and come back through the board's
		/// receive queue, with a per-board dummy local IP. It waits one second after success, and
		/// exceptions reach the caller.
		/// </summary>
		private void Download(Device device, string local_path, string remote_path)
		{
			var settings = new TFTPClient.Settings
			{
				OnTrace = delegate (object obj, TFTPClient.TraceEventArgs tea)
				{
					Log.DebugFormat("tftpDowntrace({0}): {1}", device, tea.Message);
				},
				ToTokenBusQueue = _data_link_com.QueueToPSTX,
				FromTokenBusQueue = GetReceiveQueue(device),
				LocalIP = GetLocalIP(device),
				CancelToken = _cts.Token,
				Retries = 10
			};
			// Applied after the initializer so the shared timeout rule sets ResponseTimeout.
			ConfigureTftpTimeout(ref settings);

			Log.InfoFormat("Downloading server:{0} to {1}", remote_path, local_path);
			// Uses the shared source's token set in the initializer, not the caller's token.
			TFTPClient.Download(GetServerEndPoint(device), local_path, remote_path, settings);
			// The one-second pause is skipped when the download throws.
			MySleep(1000, _cts.Token);
		}

		/// <summary>
		/// Both Device values are covered; null is returned only for an out-of-range enum value.
		/// </summary>
		private BlockingCollection<byte[]> GetReceiveQueue(Device device)
		{
			if (Device.HMI_DEVICE == device)
			{
				return _data_link_com.QueueFromHMI;
			}
			else if (Device.CB_DEVICE == device)
			{
				return _data_link_com.QueueFromCB;
			}

			return null;
		}

		/// <summary>
		/// Any value other than CB_DEVICE gets the HMI dummy address.
		/// </summary>
		private IPAddress GetLocalIP(Device device)
		{
			if (Device.CB_DEVICE == device)
			{
				return DataLinkCom.CB_DUMMY_IP;
			}
			else
			{
				return DataLinkCom.HMI_DUMMY_IP;
			}
		}

		/// <summary>
		/// Without progress, no byte counts are reported; UploadIsWorking is still set once the
		/// upload completes.
		/// </summary>
		private void Upload(Device device, string local_path, string remote_path)
		{
			Upload(device, local_path, remote_path, progress: null);
		}

		/// <summary>
		/// Builds the same queue-routed TFTP settings as Download but with 5 or 18 retries, and
		/// adds a progress hook when a reporter is given.
		/// </summary>
		private void Upload(Device device, string localPath, string remotePath, IProgress<ProgressInfo> progress)
		{
			var settings = new TFTPClient.Settings
			{
				OnTrace = delegate (object obj, TFTPClient.TraceEventArgs tea) 
				{
					Log.DebugFormat("tftpUptrace({0}): {1}", device, tea.Message);
				},
				ToTokenBusQueue = _data_link_com.QueueToPSTX,
				FromTokenBusQueue = GetReceiveQueue(device),
				LocalIP = GetLocalIP(device),
				Retries = UseExtraSafeTimeouts ? 18 : 5,
				CancelToken = _cts.Token,
			};
			ConfigureTftpTimeout(ref settings);

			// The hook marks the channel as working on the first non-zero byte count, which keeps
			// the watchdog timer from cancelling.
			if (progress != null)
			{
				// TFTPClient.Progress callback actually appears to receive number of bytes transferred, not percent
				settings.OnProgress = (sender, args) =>
				{
					if (args.Transferred > 0)
					{
						UploadIsWorking = true;
					}
					// Reports the transferred count as Value; ProgramDevice turns these counts
					// into percentages.
					progress.Report(new ProgressInfo((int)args.Transferred, ""));
					Log.Fine($"reporting {args.Transferred}.");
				};
			}
			Log.DebugFormat("Uploading " + localPath + " to server:" + remotePath);

			// Exceptions propagate; every caller in this class catches them and turns them into a
			// result code.
			TFTPClient.Upload(GetServerEndPoint(device), localPath, remotePath, settings);
			// Any upload that completes shows the channel works, also those without progress.
			UploadIsWorking = true;
		}

		/// <summary>
		/// Null path throws and an absent file returns FILE_NOT_FOUND before any transfer. One
		/// attempt is made under the read lock. Cancellation maps to ACTION_CANCELLED and other
		/// exceptions leave ERROR; success reports a message with the elapsed mm:ss.
		/// </summary>
		private ResultCodeType TransferFirmware(Device device, string firmware_path, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			var result = ResultCodeType.ERROR;

			if (firmware_path == null)
			{
				throw new ArgumentNullException("firmware_path");
			}
            
			if (!File.Exists(firmware_path))
			{
				Log.ErrorFormat("Could not find firmware file: {0}.", firmware_path);
				return ResultCodeType.FILE_NOT_FOUND;
			}

			var start_time = DateTime.Now;

			Log.Info("Transferring firmware.");

			// result lives outside the delegate, so a code set in one attempt carries into the
			// next.
			return AttemptN((int)MaxAttempts.UPLOAD, delegate (int attempt)
			{
				var tftp_success = false;

				// CB and HMI may transfer at once; a reconnect waits for both.
				_link_lock.EnterReadLock();
				// The read lock is released in finally even when Upload throws, so a waiting
				// Reconnect is never blocked for good.
				try
				{
					Upload(device, firmware_path, "/firmware", progress);
					tftp_success = true;
				}
				catch (Exception exception)
				{
					// OperationCanceledException includes TaskCanceledException.
					if (exception is OperationCanceledException)
					{
						result = ResultCodeType.ACTION_CANCELLED;
					}
					Log.DebugFormat("Tftp Put failed with {0}.", exception.Message);
					Log.Error("TFTPClient exception", exception);
				}
				finally
				{
					_link_lock.ExitReadLock();
				}

				// The elapsed time covers all attempts and starts before the first one.
				if (tftp_success)
				{
					var total_time = DateTime.Now - start_time;
					progress.Report(new ProgressInfo(-1, string.Format("{0} firmware uploaded in {1:mm\\:ss}", device.ToString(), total_time)));
					result = ResultCodeType.OK;
				}

				return result;

			});
		}

		/// <summary>
		/// An unreadable mode means an old boot loader and OK without a reboot; boot-loader mode
		/// means a new boot loader. Any other mode gets a reboot followed by a fresh read, where
		/// boot-loader mode marks a new loader and anything else keeps old.
		/// </summary>
		private Tuple<ResultCodeType, bool> RebootToBootloader(Device device, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			var using_old_boot_loader = true;

			// Reading the mode reports its own timing message through progress.
			var cur_mode = GetExecutionMode(device, progress, ct);

			if (ct.IsCancellationRequested)
			{
				return new Tuple<ResultCodeType, bool>(ResultCodeType.ACTION_CANCELLED, false);
			}

			// No reboot is sent here; the flash is tried on the assumption of an old boot loader.
			if(cur_mode == ExecutionMode.UNKNOWN_MODE)
			{
				using_old_boot_loader = true;
		
			} else if(cur_mode == ExecutionMode.BOOTLOADER_MODE)
			{
				using_old_boot_loader = false;
			}
			else
			{
				// RebootHMI resolves to its three-argument overload to fit this Func.
				Func<ExecutionMode, IProgress<ProgressInfo>, CancellationToken, ResultCodeType> reboot = null;

				if (Device.CB_DEVICE == device)
				{
					reboot = RebootCB;
				}
				else
				{
					reboot = RebootHMI;
				}

				using_old_boot_loader = true;

				var result = ResultCodeType.NOT_INITIALIZED;
				// After a failed reboot the link is reopened before the mode is read, because the
				// reboot may have dropped it.
				if ((result = reboot(ExecutionMode.BOOTLOADER_MODE, progress, ct)) != ResultCodeType.OK)
				{
					MySleep(2000, ct);
					Reconnect();

					if (GetExecutionMode(device, progress, ct) == ExecutionMode.BOOTLOADER_MODE)
					{
						using_old_boot_loader = false;
					}

					else
					{
						Log.ErrorFormat("Failed to reboot {0} to boot-loader mode.", device);
						return new Tuple<ResultCodeType, bool>(result, using_old_boot_loader);
					}

				}
				else if (GetExecutionMode(device, progress, ct) == ExecutionMode.BOOTLOADER_MODE)
				{
					// A successful reboot whose mode read does not show boot-loader mode still
					// returns OK, with the old-boot-loader flag left true.
					using_old_boot_loader = false;
				}
				Log.Info("Rebooted device to boot-loader mode.");
			}
			// Reached on every path except a failed reboot with no boot-loader mode afterwards.
			Log.InfoFormat("Device uses {0} boot-loader.", using_old_boot_loader ? "old" : "new");
			return new Tuple<ResultCodeType, bool>(ResultCodeType.OK, using_old_boot_loader);

		}

		/// <summary>
		/// Any value other than CB_DEVICE updates the HMI flag.
		/// </summary>
		private void SetUsesOldBootloader(Device device, bool value)
		{
			if (Device.CB_DEVICE == device)
			{
				_cb_uses_old_boot_loader = value;
			}
			else 
			{
				_hmi_uses_old_boot_loader = value;
			}
		}

		/// <summary>
		/// Uploads the board's unpacked firmware file to /firmware and turns cumulative TFTP byte
		/// counts into 0 to 100 percentages. Any transfer failure, cancellation included, is
		/// returned as FIRMWARE_UPDATE_ERROR.
		/// </summary>
		public ResultCodeType ProgramDevice(Device device, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			var result = ResultCodeType.NOT_INITIALIZED;

			string device_root_dir = null;
			switch (device)
			{
				case Device.HMI_DEVICE:
					device_root_dir = _hmi_root_folder_path;
					break;
				case Device.CB_DEVICE:
				// Out-of-range enum values fall through to the CB folder.
				default:
					device_root_dir = _cb_root_folder_path;
					break;
			}
						
			Log.InfoFormat("Programming {0}.", device.ToString());
			
			// Size of the firmware file alone is the denominator for the percentage.
			int total_bytes = GetFilesSize(device_root_dir, GetFirmwareFileName(device));
			Log.DebugFormat("Total number of bytes: {0}.", total_bytes);

			int bytes_sent = 0;
			int last_progress_value = 0;

			// Byte counts from the upload are cumulative per transfer, so the handler adds only
			// the growth since the previous report.
			var intermediate_progress = new Progress<ProgressInfo>(info =>
			{
				// Messages pass straight through to the caller.
				if (info.Value == -1)
				{
					progress.Report(info);
				}
				else
				{
					// info.Value is progress as sent by TFTPClient.Progress() <- Reports number of bytes, not percent!
					if (info.Value < last_progress_value)
					{
						// A drop below the previous count means a new transfer started counting
						// from zero, so counting resumes from 0.
						last_progress_value = 0;
					}
					// Example with a 200000-byte file: reports of 50000 and then 120000 add 50000
					// and 70000, so bytes_sent is 120000.
					bytes_sent += info.Value - last_progress_value;
					last_progress_value = info.Value;
					// total_progress is integer between 0 and 100.
					int total_progress = (bytes_sent * 100) / total_bytes;
					progress.Report(new ProgressInfo(total_progress, info.Message));
					if (Device.HMI_DEVICE == device)
					{
						_last_hmi_progress = total_progress;
					}
					Log.DebugFormat("{0} progress: {1}/{2}:{3}%", Device.CB_DEVICE == device ? "CB" : "HMI", bytes_sent, total_bytes, total_progress);
				}
			});

			// The path is the board folder joined with the board's firmware file name.
			if ((result = TransferFirmware(device, Path.Combine(device_root_dir, GetFirmwareFileName(device)), intermediate_progress, ct)) != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to upload {0} firmware.", device.ToString());
				return ResultCodeType.FIRMWARE_UPDATE_ERROR;
			}
			Log.InfoFormat("{0} firmware uploaded.", device.ToString());

            // Only the CB gets an explicit 100 here; HMI progress ends wherever its byte counts
            // end.
            if (Device.CB_DEVICE == device)
            {
                progress.Report(new ProgressInfo(100, ""));
            }

            return ResultCodeType.OK;
		}

		/// <summary>
		/// Formatting is sent as an upload of a dummy file to /cmd/format.cmd; it is tried once
		/// because it breaks the connection.
		/// </summary>
		private ResultCodeType FormatHMI(CancellationToken ct)
		{
			Log.Info("Formatting HMI.");

			// Cancellation is checked after the upload, so a cancel returns ACTION_CANCELLED even
			// when the upload succeeded.
			var result = AttemptN((int)MaxAttempts.FORMATTING, delegate (int attempt)
			{
				bool success = false;

				// A fresh dummy file per attempt, deleted in finally whether or not the upload
				// succeeded.
				string cmd_path = GetDummyCmdPath();

				try
				{
					Upload(Device.HMI_DEVICE, cmd_path, "/cmd/format.cmd");
					success = true;
				}
				catch (Exception e)
				{
					Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
					Log.Error("TFTPClient exception", e);
				}
				finally
				{
					// Remove dummy cmd file
					DeleteFileOrDirectory(cmd_path);
				}

				// Checked before success so cancellation takes precedence.
				if (ct.IsCancellationRequested)
				{
					return ResultCodeType.ACTION_CANCELLED;
				}

				if (success)
				{
					return ResultCodeType.OK;
				}

				return ResultCodeType.ERROR;

			});

			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to format HMI.");
			}

			return result;
		}

		/// <summary>
		/// Uploads one file to server_folder plus its file name, so a file rs_a.bin goes to
		/// /rsrc/rs_a.bin. Null arguments throw and an absent file returns FILE_NOT_FOUND. Progress
		/// sees 0, then the full file length, then a timing message.
		/// </summary>
		private ResultCodeType UploadResourceFile(string resource_path, IProgress<ProgressInfo> progress, CancellationToken ct, string server_folder = "/rsrc/")
		{
			if (resource_path == null)
			{
				throw new ArgumentNullException("resource_path");
			}
			if (server_folder == null)
			{
				throw new ArgumentNullException("server_folder");
			}

			if (!File.Exists(resource_path))
			{
				Log.ErrorFormat("UploadResourceFile failed, {0} does not exist", resource_path);
				return ResultCodeType.FILE_NOT_FOUND;
			}

			var start = DateTime.Now;

			// server_folder must end with a slash, since it is joined by concatenation rather than
			// Path.Combine.
			string server_path = server_folder + Path.GetFileName(resource_path);

			// Value 0 adds nothing in TransferResourceFiles' handler and only produces the empty
			// line in the display.
			progress.Report(new ProgressInfo(0, string.Empty));// For showing empty line
			Log.InfoFormat("Uploading resource file {0}.", Path.GetFileName(resource_path));

			// Upload is called without a progress reporter, so no per-packet counts arrive; the
			// file's whole size is reported once below.
			var result = AttemptN((int)MaxAttempts.UPLOAD, delegate (int attempt)
			{
				bool success = false;

				try
				{
					Upload(Device.HMI_DEVICE, resource_path, server_path);
					success = true;
				}
				catch (Exception e)
				{
					Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
					Log.Error("TFTPClient exception", e);
				}

				if (success)
				{
					return ResultCodeType.OK;
				}

				return ResultCodeType.ERROR;

			});

			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to upload resource file {0}.", Path.GetFileName(resource_path));
			}

			// Show bars as completed even if upload failed
			progress.Report(new ProgressInfo(Convert.ToInt32(new FileInfo(resource_path).Length), string.Empty));// Show the file as full size in the progress frame and in html

			var total_time = DateTime.Now - start;
			// -1 marks a message-only report with the file's elapsed time.
			progress.Report(new ProgressInfo(-1, string.Format("{0} uploaded in {1:mm\\:ss}", Path.GetFileName(resource_path), total_time)));

			return result;
		}

		/// <summary>
		/// Formats the HMI, then uploads rs_* files, rf_* files, OutputView.cfg to /cfg/, the
		/// optional prebuilt index and the RF_1033.dat#???????? files, all from the HMI folder. The
		/// first failure stops the sequence and is returned.
		/// </summary>
		public ResultCodeType TransferResourceFiles(IProgress<ProgressInfo> progress,CancellationToken ct)
		{
			var result = ResultCodeType.NOT_INITIALIZED;

			// The denominator sums the sizes matching every file group uploaded below, so the
			// percentage reaches 100 after the last file.
			int total_bytes = 0;
			total_bytes += GetFilesSize(_hmi_root_folder_path, "rs_*");
			total_bytes += GetFilesSize(_hmi_root_folder_path, "rf_*");
			total_bytes += GetFilesSize(_hmi_root_folder_path, "OutputView.cfg");
			total_bytes += GetFilesSize(_hmi_root_folder_path, "index");
			total_bytes += GetFilesSize(_hmi_root_folder_path, "RF_1033.dat#????????");

			int bytes_sent = 0;

			// Each file reports its size once, so Values are simply added: with 300-byte and
			// 700-byte files, totals of 1000 give 30 and then 100.
			IProgress<ProgressInfo> intermediate_progress = new Progress<ProgressInfo>(info =>
			{
				if (info.Value == -1)
				{
					progress.Report(info);
				}
				else
				{
					// info.Value is progress as sent by TFTPClient.Progress()
					bytes_sent += info.Value;

					// total_progress is integer between 0 and 100.
					int total_progress = (bytes_sent * 100) / total_bytes;
					// Message reports with -1 bypass the count and go straight to the caller.
					progress.Report(new ProgressInfo(total_progress, info.Message));
					_last_hmi_progress = total_progress;
					Log.DebugFormat("{0} progress: {1}/{2}:{3}%", "HMI", bytes_sent, total_bytes, total_progress);
				}
			});

			// Formatting comes first and must succeed before any file is written.
			result = FormatHMI(ct);
			if (result != ResultCodeType.OK)
			{
				Log.Error("Formatting HMI failed.");
				return result;
			}

			var pre_resource_pack_timer = DateTime.Now;

			var hmi_root_dir = new DirectoryInfo(_hmi_root_folder_path);

			Log.Info("Uploading resource files with rs_ prefix.");
			// File order within a group is the order GetFiles returns.
			foreach (var file in hmi_root_dir.GetFiles("rs_*"))
			{
				Log.InfoFormat("Uploading {0}.", file.Name);
				if ((result = UploadResourceFile(file.FullName, intermediate_progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to upload {0}.", file.Name);
					return result;
				}
			}
			var total_pre_resource_time = DateTime.Now - pre_resource_pack_timer;
			intermediate_progress.Report(new ProgressInfo(-1, string.Format("RS_ files uploaded in {0:mm\\:ss}", total_pre_resource_time)));

			pre_resource_pack_timer = DateTime.Now;

			Log.Info("Uploading resource files with rf_ prefix.");
			// Failure of any rf_ file stops the remaining groups.
			foreach (var file in hmi_root_dir.GetFiles("rf_*"))
			{
				if ((result = UploadResourceFile(file.FullName, intermediate_progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to upload {0}.", file.Name);
					return result;
				}
			}
			total_pre_resource_time = DateTime.Now - pre_resource_pack_timer;
			intermediate_progress.Report(new ProgressInfo(-1, string.Format("RF_ files uploaded in {0:mm\\:ss}", total_pre_resource_time)));
			pre_resource_pack_timer = DateTime.Now;


			Log.Info("Uploading home view configuration file.");

			// The home view file is required; its absence returns FILE_NOT_FOUND and stops the
			// transfer.
			string homeview_path = Path.Combine(_hmi_root_folder_path, "OutputView.cfg");

			// Goes to /cfg/ instead of the default /rsrc/.
			if ((result = UploadResourceFile(homeview_path, intermediate_progress, ct, "/cfg/")) != ResultCodeType.OK)
			{
				return result;
			}

			total_pre_resource_time = DateTime.Now - pre_resource_pack_timer;
			intermediate_progress.Report(new ProgressInfo(-1, string.Format("Home view configuration uploaded in {0:mm\\:ss}", total_pre_resource_time)));
			pre_resource_pack_timer = DateTime.Now;



			// Fails on hmis using old boot-loaders. Should it fail the experiment, it is not a show stopper and we don't care.
			// But we'll log it.
			string prebuilt_index_path = Path.Combine(_hmi_root_folder_path, "index");
			// An absent index is only logged; a present index that fails to upload stops the
			// transfer.
			if (!File.Exists(prebuilt_index_path))
			{
				Log.InfoFormat("Pre-built index {0} not found.", prebuilt_index_path); // This may be OK
			}
			else
			{

				result = UploadResourceFile(prebuilt_index_path, intermediate_progress, ct);

				if (result == ResultCodeType.OK)
				{
					Log.InfoFormat("Pre-built index uploaded successfully.");
					total_pre_resource_time = DateTime.Now - pre_resource_pack_timer;
					intermediate_progress.Report(new ProgressInfo(-1, string.Format("Prebuilt index uploaded in {0:mm\\:ss}", total_pre_resource_time)));
					pre_resource_pack_timer = DateTime.Now;
				}
				else
				{
					Log.ErrorFormat("Failed to upload prebuild index {0}.", prebuilt_index_path);
					return result;
				}
            }

			// Upload additional files
			foreach (var file in hmi_root_dir.GetFiles("RF_1033.dat#????????"))
			{
				// Each of these files reports its own elapsed time since the previous group ended.
				Log.InfoFormat("Uploading {0}.", file.Name);
				if ((result = UploadResourceFile(file.FullName, intermediate_progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to upload {0}.", file.Name);
					return result;
				}
				total_pre_resource_time = DateTime.Now - pre_resource_pack_timer;
				intermediate_progress.Report(new ProgressInfo(-1, string.Format("Unpacked english file uploaded in {0:mm\\:ss}", total_pre_resource_time)));
				pre_resource_pack_timer = DateTime.Now;
			}


			// OK is returned here only after every required upload succeeded.
			return ResultCodeType.OK;
		}

		/// <summary>
		/// Reconnects, waits up to 5 reads 100 ms apart for hmi_supv_started to become readable,
		/// then polls it each second while it is 0. After about 186 s it stops waiting and treats
		/// indexation as done. A non-zero id then sets parameters; an unreadable symbol gives
		/// ERROR.
		/// </summary>
		public ResultCodeType WaitForIndexation(int id, bool is_demo, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			ResultCodeType result;

			double symbol_value = 0.0;
		
			// A failed reconnect returns DEVICE_NOT_CONNECTED without polling.
			if (Reconnect() != ResultCodeType.OK)
			{
				result = ResultCodeType.DEVICE_NOT_CONNECTED;
			}
			else
			{
				var start = DateTime.Now;

				// First wait briefly for HMI SUPV to start
				for (int i=0; i < 5; i++)
				{
					// This loop only waits for a successful read; the value read is not checked
					// here.
					if (_data_link_com.GetSymbolValue("hmi_supv_started", out symbol_value))
					{
						break;
					}
					MySleep(100, ct);
					if (ct.IsCancellationRequested)
					{
						return ResultCodeType.ACTION_CANCELLED;
					}
				}

				// One more read decides between polling and ERROR when all five quick reads
				// failed.
				if (_data_link_com.GetSymbolValue("hmi_supv_started", out symbol_value))
				{
					// Wait for hmi kernel to start indexing
					var timer = DateTime.Now - start;
					// hmi_supv_started stays 0 while indexing runs; a failed read gives 0,
					// so the loop polls again instead of exiting.
					while (symbol_value == 0)
					{
						// The read result is ignored; the existing comment notes a failed read
						// leaves 0 and keeps the loop going.
						_data_link_com.GetSymbolValue("hmi_supv_started", out symbol_value);
						// Sleeps on the shared source's token while the loop checks the caller's
						// token below.
						MySleep(1000, _cts.Token, true);  // Give indexation some microseconds in-between checks
						timer = DateTime.Now - start;
						// Progress scales elapsed time against 93 s: 46.5 s gives 50 and 93 s
						// gives 100, and the value keeps rising to about 200 before the 186 s
						// cutoff.
						progress.Report(new ProgressInfo(Convert.ToInt32(timer.TotalMilliseconds) * 100/ 93000, ""));
						// Passing 186000 ms ends the wait and the method continues as if
						// indexation finished.
						if (Convert.ToInt32(timer.TotalMilliseconds) > 186000)
						{
							break;  // just continue after about three minutes, doesn't work otherwise
						}
						if (ct.IsCancellationRequested)
						{
							return ResultCodeType.ACTION_CANCELLED;
						}
					}

					// An id of 0 means no parameters are written.
					if (id != 0)
					{
						Log.Info("Setting parameters.");
						if (Parameterize(id, is_demo) != ResultCodeType.OK)
						{
							result = ResultCodeType.CB_PARAMETER_FAILURE;
						}
						else
						{
							result = ResultCodeType.OK;
							progress.Report(new ProgressInfo(100, $"Indexation took {timer:mm\\:ss}"));
						}
					}
					else {
						result = ResultCodeType.OK;
						progress.Report(new ProgressInfo(100, $"Indexation took {timer:mm\\:ss}"));
					}
				}
				else
				{
					// The supervisor symbol could not be read at all after the quick retries.
					result = ResultCodeType.ERROR;
				}
			}
			return result;
		}

		/// <summary>
		/// Writes ID, waits 2 s, resets parameters to defaults and, for demo, sets SYSTEM_MODE to
		/// 1; the first failing write returns ERROR.
		/// </summary>
		private ResultCodeType Parameterize(int id, bool is_demo)
		{
			ResultCodeType result = ResultCodeType.NOT_INITIALIZED;

			Log.InfoFormat("Setting ID to {0}", id);
			// ID is written before the reset to defaults.
			if ((result = SetParameterValue("ID", id)) != ResultCodeType.OK)
			{
				Log.Error("Failed to set ID");
				return ResultCodeType.ERROR;
			}

			// Give 2 seconds for ID to be set and indexed
			System.Threading.Thread.Sleep(2000);

			Log.InfoFormat($"Resetting parameters to default.");
			// The reset follows the fixed 2 s Thread.Sleep, which does not respond to
			// cancellation.
			if ((result = SetParameterDefault()) != ResultCodeType.OK)
			{
				Log.Error("Failed to set parameters to default");
				return ResultCodeType.ERROR;
			}

			// Demo mode is written last, after defaults are restored.
			if (is_demo)
			{
				Log.InfoFormat("Setting System Mode to Demo.");
				if ((result = SetParameterValue("SYSTEM_MODE", 1)) != ResultCodeType.OK)
				{
					Log.Error("Failed to set SYSTEM_MODE");
					return ResultCodeType.ERROR;
				}
			}

			return ResultCodeType.OK;
		}

		/// <summary>
		/// One attempt: send the command, wait 7 s or 1 s depending on the CB boot-loader flag,
		/// then confirm the mode. A failed send triggers a reconnect but the confirmation still
		/// decides the result. A timing message is reported either way.
		/// </summary>
		private ResultCodeType RebootCB(ExecutionMode target_mode, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			var start = DateTime.Now;
			Log.InfoFormat("Rebooting CB to {0}.", target_mode.ToString());

			var result = AttemptN((int)MaxAttempts.REBOOT, delegate (int attempt)
			{
				// A failed send may still have rebooted the board, which is why the mode is still
				// checked.
				if (SendCBReboot(target_mode, ct) != ResultCodeType.OK)
				{
					Log.WarnFormat("Failed to reboot CB into {0}", target_mode.ToString());
					// Reconnects without the write-lock wait mattering here, since CB reboots run
					// outside the flash tasks' read locks.
					Reconnect();
				}

				// Exactly one of these two waits runs, chosen by the flag.
				MySleepIf(_cb_uses_old_boot_loader, 7000, ct);
				
				MySleepIf(!_cb_uses_old_boot_loader, 1000, ct);

                // With an old boot loader and a boot-loader target, confirmation passes whatever
                // mode is read.
                var confirm_result = ConfirmCBExecutionMode(target_mode, _cb_uses_old_boot_loader, progress, ct);

                if (confirm_result != ResultCodeType.OK)
                {
                    Log.Error("Failed to confirm cb execution mode.");
                }

                return confirm_result;
            }, "Action");

			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot {0} to {1}", Device.CB_DEVICE, target_mode);
			}
			
			// Elapsed time covers the send, the wait and the confirmation.
			var total_time = DateTime.Now - start;
			progress.Report(new ProgressInfo(-1, string.Format("CB rebooted in {0:mm\\:ss}", total_time)));

			return result;
		}

		/// <summary>
		/// Adds only the timing message around the four-argument overload, called with
		/// is_service_mode false.
		/// </summary>
		private ResultCodeType RebootHMI(ExecutionMode target_mode, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			var start = DateTime.Now;
            // false selects /restart rather than /cmd/restart.cmd when the target is application
            // mode.
            var result = RebootHMI(target_mode, progress, ct, false);
            var total_time = DateTime.Now - start;
			progress.Report(new ProgressInfo(-1, string.Format("HMI rebooted in {0:mm\\:ss}", total_time)));
			return result;
		}
        
		/// <summary>
		/// One attempt: send the command, return early if sending failed, otherwise wait 8 s or 1 s
		/// and reconnect. The mode is confirmed only after AttemptN succeeds; a failed attempt
		/// becomes HMI_REBOOT_ERROR.
		/// </summary>
		private ResultCodeType RebootHMI(ExecutionMode target_mode, 
            IProgress<ProgressInfo> progress, 
            CancellationToken ct, bool is_service_mode = false)
		{
			Log.InfoFormat("Rebooting HMI to {0}.", target_mode);

			var result = AttemptN((int)MaxAttempts.REBOOT, delegate (int attempt)
			{
				// is_service_mode only chooses the restart command path for an application-mode
				// target.
				var local_result = SendHMIReboot(target_mode, is_service_mode, ct);
				if (local_result != ResultCodeType.OK)
				{
					Log.WarnFormat("HMI reboot attempt failed.");
					return local_result;
				}

				// The wait uses the shared source's token, not ct.
				MySleepIf(_hmi_uses_old_boot_loader, 8000, _cts.Token);

				MySleepIf(!_hmi_uses_old_boot_loader, 1000, _cts.Token);

				// The restart drops the link, so it is reopened before the mode is read.
				Reconnect();

				return ResultCodeType.OK;
			}, "Action");

			if (result != ResultCodeType.OK)
			{
				Log.Error("HMI reboot failed.");
				return ResultCodeType.HMI_REBOOT_ERROR;
			}

			// With an old HMI boot loader and a boot-loader target this confirms whatever mode is
			// read.
			return ConfirmHMIExecutionMode(target_mode, _hmi_uses_old_boot_loader, progress, ct);
		}

		/// <summary>
		/// Maps the target mode to a remote file name and uploads a dummy file there to trigger the
		/// CB. Service mode is not supported for the CB and returns INVALID_ARGUMENT.
		/// </summary>
		public ResultCodeType SendCBReboot(ExecutionMode mode, CancellationToken ct)
		{
			var command = string.Empty;

			// /bootloader_mode.cmd sits at the root for the CB, while the HMI uses the /cmd/
			// folder.
			if (ExecutionMode.BOOTLOADER_MODE == mode)
			{
				command = "/bootloader_mode.cmd";
			}
			else if (ExecutionMode.APPLICATION_MODE == mode)
			{
				command = "/restart";
			}
			else
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			bool transfer_success = false;

			// The dummy file is deleted in finally on both success and failure.
			string cmd_path = GetDummyCmdPath();

			try
			{
				Upload(Device.CB_DEVICE, cmd_path, command);
				transfer_success = true;
			}
			catch (Exception e)
			{
				Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
				Log.Error("TFTPClient exception", e);
			}
			finally
			{
				// Remove dummy cmd file
				DeleteFileOrDirectory(cmd_path);
			}

			// Cancellation wins over a successful transfer.
			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			// Waits 1.5 s on the shared token even when the upload failed, before the result is
			// returned.
			MySleep(DELAY_AFTER_REBOOT_MS, _cts.Token);

			if (transfer_success)
			{
				return ResultCodeType.OK;
			}

			Log.InfoFormat("Sending dummy to {0} failed.", command);
			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Target and current mode choose the remote command: boot loader /cmd/bootloader_mode.cmd,
		/// service /cmd/service_mode.cmd, and application /cmd/restart.cmd from service mode or
		/// /restart otherwise. The method uploads a dummy file there, deletes it and waits 1.5 s.
		/// </summary>
		public ResultCodeType SendHMIReboot(ExecutionMode target_mode, bool is_currently_in_service_mode, CancellationToken ct)
		{
			var command = string.Empty;

			// Unknown mode as a target returns INVALID_ARGUMENT without sending anything.
			if (ExecutionMode.BOOTLOADER_MODE == target_mode)
			{
				command = "/cmd/bootloader_mode.cmd";
			}
			else if (ExecutionMode.APPLICATION_MODE == target_mode)
			{
				if (is_currently_in_service_mode)
				{
					command = "/cmd/restart.cmd";
				}
				else
				{
					command = "/restart";
				}
			}
			else if (ExecutionMode.SERVICE_MODE == target_mode)
			{
				command = "/cmd/service_mode.cmd";
			}
			else
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			// Set only when the upload returns without throwing.
			bool transfer_success = false;

			string cmd_path = GetDummyCmdPath();

			try
			{
				Upload(Device.HMI_DEVICE, cmd_path, command);
				transfer_success = true;
			}
			catch (Exception e)
			{
				Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
				Log.Error("TFTPClient exception", e);
			}
			finally
			{
				// Remove dummy cmd file
				DeleteFileOrDirectory(cmd_path);
			}

			// Cancellation is checked before the settle wait, so a cancelled run returns at once.
			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			// We could sleep less and continue with next batch of requests. Better to wait
			// and never confuse device.
			MySleep(DELAY_AFTER_REBOOT_MS, _cts.Token);

			// A failed send returns ERROR after the wait, without a log entry of its own.
			if (transfer_success)
			{
				return ResultCodeType.OK;
			}

			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Adds a debug line and delegates to the shared confirmation with the HMI device.
		/// </summary>
		private ResultCodeType ConfirmHMIExecutionMode(ExecutionMode mode, bool using_old_bootloader, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			Log.DebugFormat($"Confirming HMI execution mode {mode.ToString()}.");
			return ConfirmExecutionMode(Device.HMI_DEVICE, mode, using_old_bootloader, progress, ct);
		}

        /// <summary>
        /// Adds a debug line and delegates to the shared confirmation with the CB device.
        /// </summary>
        private ResultCodeType ConfirmCBExecutionMode(ExecutionMode mode, bool using_old_bootloader, IProgress<ProgressInfo> progress, CancellationToken ct)
        {
            Log.DebugFormat("Confirming CB execution mode {0}.", mode.ToString());
            return ConfirmExecutionMode(Device.CB_DEVICE, mode, using_old_bootloader, progress, ct);
        }

		/// <summary>
		/// Reads the mode once; OK when it matches, or when the target is boot-loader mode and the
		/// board has an old boot loader, since such a board may report an unreadable mode.
		/// </summary>
		private ResultCodeType ConfirmExecutionMode(Device device, ExecutionMode mode,  bool using_old_bootloader, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			ExecutionMode current_mode = GetExecutionMode(device, progress, ct);

			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			// Example: an old boot loader that reads as UNKNOWN_MODE while the target is
			// BOOTLOADER_MODE is accepted.
			if (mode == current_mode || ((mode == ExecutionMode.BOOTLOADER_MODE) && using_old_bootloader))
			{
				Log.InfoFormat("Confirmed execution mode {0} on {1}", mode.ToString(), device.ToString());
				return ResultCodeType.OK;
			}

			Log.WarnFormat("Failed to confirm execution mode {0}, executing mode={1}", mode.ToString(), current_mode.ToString());
			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Endpoints are fixed per board in PSTX, and each lookup logs which one is used.
		/// </summary>
		private IPEndPoint GetServerEndPoint(Device device)
		{
			if (Device.CB_DEVICE == device)
			{
				Log.DebugFormat("CB server endpoint = {0}", PSTX.TFTP_CB);
				return PSTX.TFTP_CB;
			}
			else
			{
				Log.DebugFormat("HMI server endpoint = {0}", PSTX.TFTP_HMI);
				return PSTX.TFTP_HMI;
			}
		}

		/// <summary>
		/// Downloads /boot_mode from the CB to see whether it answers. Any download that returns,
		/// or any TFTP error other than "Remote side didn't respond", counts as connected. Other
		/// exception types pass through to the caller.
		/// </summary>
		private bool IsCBConnected()
		{
			Log.Debug("IsCBConnected()");

			// A unique temp name per call keeps concurrent checks from colliding on one file.
			string filepath = Path.GetTempPath() + "mode_" + Guid.NewGuid().ToString();

			try
			{
				Download(Device.CB_DEVICE, filepath, "/boot_mode");
				return true;
			}
			catch (AggregateException ae)
			{
				bool cb_response = true;
				// Handle marks TFTP exceptions as handled; any other inner exception is rethrown
				// in a new AggregateException.
				ae.Handle((x) =>
				{
					if (x is TFTPException)
					{
						Log.WarnFormat("Error from tftp client is: {0}.", x.Message);
						// Only a timeout-style message means no CB; other TFTP errors show that
						// the board replied.
						if (x.Message.StartsWith("Remote side didn't respond"))
						{
							cb_response = false;
						}
						return true;
					}
					else
					{
						Log.WarnFormat("Unhandled AggregateException: {0}.", x.ToString());
						return false;
					}
				});
				// True unless one of the TFTP inner exceptions reported no response.
				return cb_response;
			}
			catch (TFTPException te)
			{
				Log.WarnFormat("Error from tftp client is: {0}.", te.Message);
				// The same message test as above, for a TFTPException thrown directly.
				if (te.Message.StartsWith("Remote side didn't respond"))
				{
					return false;
				}
				return true;
			}
		}

		/// <summary>
		/// Downloads the board's /boot_mode once and maps its first line: "application",
		/// "bootloader" and "service" map to their modes, anything else to UNKNOWN_MODE. Download
		/// failures, cancellation and exceptions all give UNKNOWN_MODE. The temp file is always
		/// deleted, and a timing message is reported when progress is not null.
		/// </summary>
		public ExecutionMode GetExecutionMode(Device device, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			var start = DateTime.Now;

			Log.DebugFormat("GetExecutionMode({0})", device.ToString());

			ExecutionMode mode = ExecutionMode.UNKNOWN_MODE;

			// Unique per call so the CB and HMI tasks can read modes at the same time.
			string mode_file = Path.GetTempPath() + "mode_" + Guid.NewGuid().ToString();

			try
			{
				// One attempt, so a single TFTP failure gives UNKNOWN_MODE.
				var result = AttemptN((int)MaxAttempts.DOWNLOAD, delegate (int attempt)
				{
					// A cancelled token returns before any download and leads to UNKNOWN_MODE.
					if (ct.IsCancellationRequested)
					{
						return ResultCodeType.ACTION_CANCELLED;
					}
					try
					{
						Download(device, mode_file, "/boot_mode");
						return ResultCodeType.OK;
					}
					catch (AggregateException ae)
					{
						// Non-TFTP inner exceptions make Handle throw; the outer catch turns that
						// into UNKNOWN_MODE.
						ae.Handle((x) =>
						{
							if (x is TFTPException)
							{
								Log.WarnFormat("Error from tftp client is: {0}.", x.Message);
								return true;
							}
							return false;
						});
						// Also reached after handled TFTP errors, so the attempt counts as failed.
						return ResultCodeType.ERROR;
					}
					catch (TFTPException te)
					{
						Log.WarnFormat("Error from tftp client is: {0}.", te.Message);
						return ResultCodeType.ERROR;
					}
				}, "Action");

				// Mode stays UNKNOWN_MODE; the finally block still deletes the temp file.
				if (result != ResultCodeType.OK)
				{
					Log.Warn("Failed to download /boot_mode.");
					return ExecutionMode.UNKNOWN_MODE;
				}

				// The StreamReader is disposed before the finally block deletes the file.
				using (StreamReader file = new StreamReader(mode_file))
				{
					// Only the first line counts, and the match is exact and case-sensitive; an
					// empty file gives null and UNKNOWN_MODE.
					string line = file.ReadLine();

					if (line == "application")
					{
						mode = ExecutionMode.APPLICATION_MODE;
					}
					else if (line == "bootloader")
					{
						mode = ExecutionMode.BOOTLOADER_MODE;
					}
					else if (line == "service")
					{
						mode = ExecutionMode.SERVICE_MODE;
					}
					else
					{
						Log.WarnFormat("Unable to map boot_mode string ({0}) to execution mode.", line);
						mode = ExecutionMode.UNKNOWN_MODE;
					}
				}
			}
			catch (Exception e)
			{
				// mode keeps its last value, which is UNKNOWN_MODE unless the exception happened
				// after it was mapped.
				Log.Error("Exception when getting execution mode.", e);
			}
			finally
			{
				// Deletes the file even when the download never created it.
				DeleteFileOrDirectory(mode_file);
			}

			Log.DebugFormat("returning {0} from GetExecutionMode().", mode.ToString());

			var total_time = DateTime.Now - start;
			// Null progress is allowed here, unlike in most task methods.
			if (progress != null)
				progress.Report(new ProgressInfo(-1, string.Format("{0} get_execution_mode took {1:mm\\:ss}", device.ToString(), total_time)));

			return mode;
		}
	}
}
