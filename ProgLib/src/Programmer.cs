/*
 * Programs a two-part device, a CB and an HMI, from CAB archives: ProgramSoftstarter checks its
 * inputs, re-initialises the com library, runs a preconditions task that reads the HMI mode and
 * verifies and unpacks each CAB into its own temp folder, and then runs up to four timed groups of
 * tasks through RunTasks. Each target is handled by ProgramDevice, which uploads firmware over
 * TFTP, first rebooting the CB into its boot-loader, and for the HMI then restarts it, switches it
 * to service mode and uploads resource files. Every TFTP transfer goes through DataLinkCom queues
 * with per-device local addresses and server endpoints. Worker tasks share the
 * CancellationTokenSource _cts, the Barrier that pairs the two ProgramDevice calls after firmware
 * upload, the boot-loader flags and a static upload flag that a watchdog timer reads. Connect must
 * succeed before ProgramSoftstarter, because it creates the DataLink and, through the OnConnected
 * handler, the DataLinkCom that the rest of the class uses.
 */
using CodePlex.JPMikkers.TFTP.Client;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using DRAVEVIO.NordeNo.UdpRelay;

namespace DRAVEVIO.NordeNo.ProgLib
{
	/// <summary>
	/// Owns one connection (DataLink, DataLinkCom, HostTargetLib) and one temp folder tree per
	/// instance; Dispose or the finalizer cancels any running programming and deletes that tree.
	/// </summary>
	public class Programmer : IDisposable
	{
		public const string VERSION_FILE_NAME = "version.txt";

		// tftp upload timeout in milliseconds(we do not know the size of upload if all uploads are progress then we can mantain individual timeouts
		// for each upload instead lump one
		private const int UPLOAD_PROGRESS_TIMEOUT_MS = 500000;

		/// <summary>
		/// Serves both as the poll slice of Task.WaitAll in RunTasks and as the short pause after
		/// com-lib attempts and queue clearing.
		/// </summary>
		private const int SHUTDOWN_DELAY_MS = 100;
		/// <summary>
		/// Limits per task group in ProgramSoftstarter: the programming group gets 12 minutes, each
		/// reboot group 1 minute and the indexation group 5 minutes.
		/// </summary>
		private const int PROGRAM_SOFTSTARTER_TIMEOUT_IN_MINUTES = 12;
		private const int REBOOT_SOFTSTARTER_TIMEOUT_IN_MINUTES = 1;
		private const int INDEX_SOFTSTARTER_TIMEOUT_IN_MINUTES = 5;
		/// <summary>
		/// Pause taken after every reboot command upload in SendCBReboot and SendHMIReboot, whether
		/// or not the upload succeeded.
		/// </summary>
		private const int DELAY_AFTER_REBOOT_MS = 1500;

		private static ILog _logger;
		/// <summary>
		/// Created on first use; GetCurrentMethod inside this getter belongs to Programmer, so
		/// DeclaringType names the logger after this class.
		/// </summary>
		private static ILog Log
		{
			get
			{
				if (_logger == null)
				{
					_logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
				}
				return _logger;
			}
		}
		/// <summary>
		/// Receives the 1-based attempt number from AttemptN; returning OK ends the retry loop.
		/// </summary>
		private delegate ResultCodeType AttemptAction(int attempt);
		private delegate void ConnectionStatusChanged();

		/// <summary>
		/// Switches the TFTP response timeout from 2 s to 8 s and upload retries from 5 to 18.
		/// </summary>
		public bool UseExtraSafeTimeouts { get; set; } = false;
		/// <summary>
		/// Passed as skip_verify to VerifyAndUnpackCAB, so when true the CAB signature check is
		/// skipped and only unpacking happens.
		/// </summary>
		public bool AllowUnsignedCABFiles { get; set; } = false;

		/// <summary>
		/// True only after basic_init returned a value of zero or more; Reconnect and
		/// ReInitializeComLib clear it so that InitializeComLib builds a fresh HostTargetLib.
		/// </summary>
		private bool _com_lib_is_initialized = false;
		/// <summary>
		/// Unpack targets under _temp_folder_path; UnpackCabFile empties each one before
		/// extracting, and GetDirectorySize and the resource globs read them.
		/// </summary>
		private string _hmi_root_folder_path;
		private string _cb_root_folder_path;
		private string _temp_folder_path;

		/// <summary>
		/// Replaced at the start of every ProgramSoftstarter run; all worker tasks, sleeps and TFTP
		/// settings read _cts.Token, so cancelling it stops the whole run.
		/// </summary>
		private CancellationTokenSource _cts = new CancellationTokenSource();

		/// <summary>
		/// Created by Connect when a port is found, and disposed and cleared by Reconnect and the
		/// cleanup methods.
		/// </summary>
		private DataLink _data_link;

		/// <summary>
		/// Built by Programmer_OnConnected over _data_link; supplies the send queue, the per-device
		/// receive queues and the symbol/parameter calls.
		/// </summary>
		private DataLinkCom _data_link_com;
		private HostTargetLib _com_lib;
		private bool _use_demo_certificate;
		private bool _is_connected;

		/// <summary>
		/// Select the longer post-reboot wait (8 s for HMI, 7 s for CB) instead of 1 s, and make
		/// ConfirmExecutionMode accept any reported mode when boot-loader mode was requested.
		/// </summary>
		private bool _hmi_uses_old_boot_loader = false;
		private bool _cb_uses_old_boot_loader = false;

		private bool _disposed = false;
		/// <summary>
		/// Recreated for each run with two participants when both CABs are given and one otherwise,
		/// so that SignalAndWait in ProgramDevice returns at once for a single target.
		/// </summary>
		private Barrier _barrier;

		/// <summary>
		/// CreateTempFolders must run before InitializeLogging, because programmatic logging places
		/// ProgLib.log inside _temp_folder_path.
		/// </summary>
		public Programmer(bool useDemoCert, string temp_folder = null)
		{
			_use_demo_certificate = useDemoCert;
			CreateTempFolders(temp_folder);
			InitializeLogging();

			// Subscribed once here so that every successful Connect, including those made by
			// Reconnect, builds a DataLinkCom over the new DataLink.
			OnConnected += Programmer_OnConnected;

			Log.Info("-------------------------------------------------");
			Log.InfoFormat("{0} {1}", typeof(Programmer).Assembly.GetName().Name, typeof(Programmer).Assembly.GetName().Version);
			Log.Info(DateTime.Now.ToString());
			Log.Info("-------------------------------------------------");
		}

		~Programmer()
		{
			// Only the native-side cleanup runs here; it also deletes the temp folder tree.
			CleanUpNativeResources();
		}

		/// <summary>
		/// Raised by Connect after a port is found and _is_connected is set.
		/// </summary>
		private event ConnectionStatusChanged OnConnected;


		/// <summary>
		/// Static, so the flag is shared by every Programmer instance; Upload sets it when bytes
		/// move and the watchdog in ProgramSoftstarter reads the backing field.
		/// </summary>
		private static bool UploadIsWorking
		{
			get { return _upload_is_working; }
			set { _upload_is_working = value; }
		}


		/// <summary>
		/// Waits on the token's wait handle, so a cancel ends the wait early without throwing;
		/// callers must check the token themselves afterwards.
		/// </summary>
		private static void MySleep(int delay_ms, CancellationToken ct, bool no_log = false)
		{
			MySleepIf(true, delay_ms, ct, no_log);
		}

		/// <summary>
		/// Maps the outcome to a code: cancelled before starting gives ACTION_CANCELLED, a false
		/// VerifyCabinet gives CAB_FILE_INVALID_SIGNATURE, and any exception while opening or
		/// checking gives ERROR.
		/// </summary>
		private static ResultCodeType VerifyCabFile(string file_name, bool use_demo_certificate, CancellationToken ct)
		{
			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			try
			{
				SignableCabinet cabinet = new SignableCabinet(file_name);

				if (!cabinet.VerifyCabinet(ct, use_demo_certificate))
				{
					Log.ErrorFormat("VerfiyCabinet failed.");
					return ResultCodeType.CAB_FILE_INVALID_SIGNATURE;
				}
			}
			catch (Exception e)
			{
				Log.Error("SignableCabinet threw exception:", e);
				return ResultCodeType.ERROR;
			}

			return ResultCodeType.OK;
		}

		public void Dispose()
		{
			// SuppressFinalize stops the finalizer from running cleanup a second time after an
			// explicit Dispose.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Reads FileVersion from the file of the executing assembly; "unknown" is returned only
		/// when Location is null.
		/// </summary>
		public string GetProgrammerVersion()
		{
			string location = Assembly.GetExecutingAssembly().Location;
			if (location == null) return "unknown";
			return FileVersionInfo.GetVersionInfo(location).FileVersion;
		}

		/// <summary>
		/// Tears down in dependency order, DataLinkCom first because it wraps DataLink, then
		/// DataLink, then the com library, and clears both flags so that Connect performs a full
		/// port scan instead of returning early.
		/// </summary>
		private ResultCodeType Reconnect()
		{
			if (_data_link_com != null)
			{
				// Queued frames are dropped before disposal so that nothing left over from the old
				// link is read after the reconnect.
				_data_link_com.ClearQueues();
				_data_link_com.Dispose();
				_data_link_com = null;
			}

			if (_data_link != null)
			{
				_data_link.Dispose();
				_data_link = null;
			}

			if (_com_lib != null)
			{
				_com_lib.Dispose();
				_com_lib = null;
			}

			_com_lib_is_initialized = false;
			_is_connected = false;

			// Half-second settle time before rescanning; a cancel on _cts shortens it.
			MySleep(500, _cts.Token);

			// When no port is found Connect returns DEVICE_NOT_CONNECTED, and in that case
			// _data_link_com stays null.
			return Connect();
		}


		/// <summary>
		/// Maps the bool from DataLinkCom to OK or ERROR; value is whatever DataLinkCom wrote to
		/// the out parameter.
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
		/// Maps a true from DataLinkCom to OK and false to ERROR; Parameterize relies on this
		/// mapping.
		/// </summary>
		private ResultCodeType SetParameterValue(string parameter_name, int value)
		{
			if (_data_link_com.SetParameterValue(parameter_name, value))
			{
				return ResultCodeType.OK;
			}
			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Only RESCODE_OK maps to OK; every other library code becomes ERROR.
		/// </summary>
		private ResultCodeType SetParameterDefault()
		{
			if (_data_link_com.SetParameterDefault() == PCCom.Constants.ResCodeTypes.RESCODE_OK)
			{
				return ResultCodeType.OK;
			}
			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// Calls Reboot(false) on the data link and maps only RESCODE_OK to OK.
		/// </summary>
		private ResultCodeType Reboot()
		{
			if (_data_link_com.Reboot(false) == PCCom.Constants.ResCodeTypes.RESCODE_OK)
			{
				return ResultCodeType.OK;
			}
			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// find pstx device connected and establish physical connection to it
		/// </summary>
		public ResultCodeType Connect()
		{
			// try to connect to com port
			if (!_is_connected)
			{
				try
				{
					// Config fills dlconfig through ScanPort; portNr 255 is the value the code
					// treats as no port found.
					DataLink.Config dlconfig = new DataLink.Config();

					Config udpconfig = new Config(ref dlconfig);
					udpconfig.ScanPort(ref dlconfig);

					if (dlconfig.portNr != 255)
					{
						Log.Debug("Using COM" + dlconfig.portNr);
						// An existing DataLink is kept; Reconnect sets the field to null first so
						// a reconnect gets a new one.
						if (_data_link == null)
							_data_link = new DataLink(dlconfig);
					}
					else {
						_is_connected = false;
						return ResultCodeType.DEVICE_NOT_CONNECTED;
					}

					Log.Info("Connected");
					_is_connected = true;

					// Pause without a log entry; a cancel on _cts cuts it short.
					MySleep(200, _cts.Token, true);

					if (OnConnected != null)
					{
						// The handler builds _data_link_com; if it throws, the catch below returns
						// ERROR while _is_connected is already true.
						OnConnected();
					}

					return ResultCodeType.OK;
				}
				catch
				{
					return ResultCodeType.ERROR;
				}
			}
			// Already connected, so no scan is done and OnConnected is not raised again.
			return ResultCodeType.OK;
		}

		/// <summary>
		/// communicate to split thread that we want to abort ongoing action
		/// </summary>
		public void Cancel()
		{
			// Cancels only the source of the current run; ProgramSoftstarter creates a new source,
			// so a Cancel issued before a run starts has no effect on that run.
			if (!_cts.IsCancellationRequested)
			{
				_cts.Cancel();
			}
		}


		/// <summary>
		/// Runs a full programming pass and returns OK or the first failing code; a cancel while
		/// waiting, or a faulted task, surfaces as an exception from Wait or RunTasks instead of a
		/// code.
		/// </summary>
		public ResultCodeType ProgramSoftstarter(string cb_cab_name, string hmi_cab_name, int id, bool is_demo, IProgress<ProgressInfo> total_progress)
		{
			if (total_progress == null)
			{
				// Null progress throws; every other bad input below returns a result code.
				throw new ArgumentNullException("total_progress");
			}

			Log.DebugFormat("ProgramSoftstarter({0}, {1})", cb_cab_name ?? "null", hmi_cab_name ?? "null");
			// At least one CAB name is required; a null name means that target is not programmed.
			if (total_progress == null || (cb_cab_name == null && hmi_cab_name == null))
			{
				Log.Error("Invalid argument.");
				return ResultCodeType.INVALID_ARGUMENT;
			}

			// Connect must have succeeded first, because everything after this point uses
			// _data_link_com.
			if (!_is_connected)
			{
				Log.Error("No device connected.");
				return ResultCodeType.DEVICE_NOT_CONNECTED;
			}

			if (cb_cab_name != null && !File.Exists(cb_cab_name))
			{
				Log.Error("CB CAB does not exist.");
				return ResultCodeType.FILE_NOT_FOUND;
			}

			if (hmi_cab_name != null && !File.Exists(hmi_cab_name))
			{
				Log.Error("HMI CAB does not exist.");
				return ResultCodeType.FILE_NOT_FOUND;
			}

			// A fresh source per run, so a cancel from an earlier run does not leak into this one.
			_cts = new CancellationTokenSource();

			// Reset so the watchdog only sees upload activity from this run.
			UploadIsWorking = false;

			// Any com-lib failure after the retries is reported to the caller as
			// DEVICE_NOT_CONNECTED.
			if (ReInitializeComLib() != ResultCodeType.OK)
			{
				return ResultCodeType.DEVICE_NOT_CONNECTED;
			}
			Log.Info("Com-lib reinitialized.");

			if (_barrier != null)
			{
				_barrier.Dispose();
				_barrier = null;
			}
			_barrier = new Barrier(2);
			// With only one CAB, only one ProgramDevice call reaches the barrier, so one
			// participant is removed and SignalAndWait does not block.
			if (cb_cab_name == null || hmi_cab_name == null)
			{
				_barrier.RemoveParticipant();
			}


			// Set in the branch below, after the lambdas are created; the lambdas capture the
			// variables, so they see the final weights. In every branch the weights sum to 100, so
			// the increments from a full run add up to 10000.
			int cb_progress_weight = 0;
			int hmi_progress_weight = 0;
			int indexation_progress_weight = 0;

			int last_cb_progress = 0;
			int last_hmi_progress = 0;
			int last_indexation_progress = 0;

			// Turns each target's absolute percent into a weighted increment. Example with weight
			// 80: reports of 25 and then 60 forward 80×25 = 2000 and then 80×35 = 2800. A value of
			// -1 is a text-only message and is passed through unchanged.
			IProgress<ProgressInfo> cb_progress = new Progress<ProgressInfo>(delegate (ProgressInfo info)
			{
				if (info.Value == -1)
				{
					total_progress.Report(info);
				}
				else
				{

					total_progress.Report(new ProgressInfo(Math.Min(cb_progress_weight * 100, cb_progress_weight * (info.Value - last_cb_progress)), info.Message));
					last_cb_progress = info.Value;
				}
			});

			IProgress<ProgressInfo> hmi_progress = new Progress<ProgressInfo>(delegate (ProgressInfo info)
			{
				if (info.Value == -1)
				{
					total_progress.Report(info);
				}
				else
				{

					total_progress.Report(new ProgressInfo(Math.Min(hmi_progress_weight * 100, hmi_progress_weight * (info.Value - last_hmi_progress)), info.Message));
					last_hmi_progress = info.Value;
				}
			});

			Progress<ProgressInfo> indexation_progress = new Progress<ProgressInfo>(delegate (ProgressInfo info)
			{
				if (info.Value == -1)
				{
					total_progress.Report(info);
				}
				else
				{

					total_progress.Report(new ProgressInfo(Math.Min(indexation_progress_weight * 100, indexation_progress_weight * (info.Value - last_indexation_progress)), info.Message));
					last_indexation_progress = info.Value;
				}
			});

			// Created cold; the preconditions task is started directly below, and RunTasks starts
			// the others.
			Task<ResultCodeType> test_preconditions_task = new Task<ResultCodeType>(delegate ()
			{
				return TestPreconditionsTask(cb_cab_name, hmi_cab_name, total_progress, _cts.Token);
			});

			Task<ResultCodeType> program_cb_task = new Task<ResultCodeType>(delegate ()
			{
				return ProgramCBTask(cb_progress, _cts.Token);
			});

			Task<ResultCodeType> program_hmi_task = new Task<ResultCodeType>(delegate ()
			{
				return ProgramHMITask(hmi_progress, _cts.Token);
			});

			Task<ResultCodeType> reboot_cb_task = new Task<ResultCodeType>(delegate ()
			{
				return RebootCBTask(total_progress, _cts.Token);
			});

			// Passes true as the current-service-mode flag, so SendHMIReboot uses
			// /cmd/restart.cmd; in the branches that use it, ProgramDevice has left the HMI in
			// service mode.
			Task<ResultCodeType> reboot_hmi_app_mode_task = new Task<ResultCodeType>(delegate ()
			{
				return RebootHMITask(true, total_progress, _cts.Token);
			});

			// Passes false, so SendHMIReboot uses /restart; this is used when the HMI was not
			// reprogrammed.
			Task<ResultCodeType> reboot_hmi_service_mode_task = new Task<ResultCodeType>(
				delegate ()
				{
					return RebootHMITask(false, total_progress, _cts.Token);
				}
			);

			Task<ResultCodeType> wait_for_indexation_task = new Task<ResultCodeType>(delegate ()
			{
				return WaitForIndexationTask(id, is_demo, indexation_progress, _cts.Token);
			});

			// A group left null makes RunTasks return OK at once; groups 2 to 5 are logged as
			// step1 to step4.
			Task<ResultCodeType>[] tasks_phase_2 = null;
			Task<ResultCodeType>[] tasks_phase_3 = null;
			Task<ResultCodeType>[] tasks_phase_4 = null;
			Task<ResultCodeType>[] tasks_phase_5 = null;

			// With both targets the CB weight stays 0, so CB progress adds nothing and the HMI
			// upload plus indexation make up the total.
			if (cb_cab_name != null && hmi_cab_name != null)
			{
				hmi_progress_weight = 80;
				indexation_progress_weight = 20;

				// program both
				tasks_phase_2 = new Task<ResultCodeType>[] { program_cb_task, program_hmi_task };
				tasks_phase_3 = new Task<ResultCodeType>[] { reboot_cb_task };
				tasks_phase_4 = new Task<ResultCodeType>[] { reboot_hmi_app_mode_task };
				tasks_phase_5 = new Task<ResultCodeType>[] { wait_for_indexation_task };
			}
			else if (hmi_cab_name != null)
			{
				hmi_progress_weight = 100;

				// just program hmi
				tasks_phase_2 = new Task<ResultCodeType>[] { program_hmi_task };
				tasks_phase_3 = new Task<ResultCodeType>[] { reboot_hmi_app_mode_task };
				tasks_phase_4 = null;
				tasks_phase_5 = null;

			}
			else
			{
				cb_progress_weight = 80;
				indexation_progress_weight = 20;

				// just program cb
				tasks_phase_2 = new Task<ResultCodeType>[] { program_cb_task };
				tasks_phase_3 = new Task<ResultCodeType>[] { reboot_cb_task };
				tasks_phase_4 = new Task<ResultCodeType>[] { reboot_hmi_service_mode_task };
				tasks_phase_5 = new Task<ResultCodeType>[] { wait_for_indexation_task };
			}

			test_preconditions_task.Start();
			// Waiting with the run's token throws OperationCanceledException if the run is
			// cancelled during the preconditions.
			test_preconditions_task.Wait(_cts.Token);
			if (test_preconditions_task.Result != ResultCodeType.OK)
			{
				return test_preconditions_task.Result;
			}

			// One-shot watchdog. After UPLOAD_PROGRESS_TIMEOUT_MS (500 s), it cancels the whole
			// run unless some upload has reported transferred bytes by then. UploadIsWorking is
			// reset to false at the start of each run for this check.
			// The timer cancels only this run's source, and is stopped when the run returns.
			CancellationTokenSource upload_cts = _cts;
			System.Timers.Timer upload_watcher_timer = new System.Timers.Timer(
				UPLOAD_PROGRESS_TIMEOUT_MS);
			upload_watcher_timer.AutoReset = false;
			upload_watcher_timer.Enabled = true;
			// Runs on a thread-pool thread once the interval elapses; it cancels only the source
			// captured in upload_cts.
			upload_watcher_timer.Elapsed += delegate (object source, ElapsedEventArgs e)
			{
				if (_upload_is_working)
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

			ResultCodeType result = ResultCodeType.NOT_INITIALIZED;
			// RunTasks returns TIME_OUT when a group overruns its limit, and otherwise the first
			// non-OK task result in array order.
			if ((result = RunTasks(
					tasks_phase_2,
					new TimeSpan(0, PROGRAM_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
					_cts.Token, "step1")
				) != ResultCodeType.OK)
			{
				Log.Error("Step1 failed.");
				if (result != ResultCodeType.ACTION_CANCELLED)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Step 1 failed, cancelling.");
					}
				}
				// Disabled on every return path so that the one-shot timer cannot cancel after the
				// run has ended.
				upload_watcher_timer.Enabled = false;
				return result;
			}

			// Reboots the CB into application mode when the CB was programmed, or the HMI when
			// only the HMI was programmed.
			if ((result = RunTasks(
					tasks_phase_3,
					new TimeSpan(0, REBOOT_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
					_cts.Token, "step2")) != ResultCodeType.OK)
			{
				Log.Error("Step2 failed.");
				if (result != ResultCodeType.ACTION_CANCELLED)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Step 2 failed, cancelling.");
					}
				}
				upload_watcher_timer.Enabled = false;
				return result;
			}

			// Brings the HMI back to application mode after the CB reboot; in the HMI-only case
			// this group is null and passes.
			if ((result = RunTasks(
				tasks_phase_4,
				new TimeSpan(0, REBOOT_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
				_cts.Token, "step3")) != ResultCodeType.OK)
			{
				Log.Error("Step3 failed.");
				if (result != ResultCodeType.ACTION_CANCELLED)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Step 3 failed, cancelling.");
					}
				}

				upload_watcher_timer.Enabled = false;
				return result;
			}

			// Waits for HMI indexation and sets parameters meanwhile; null in the HMI-only case.
			if ((result = RunTasks(
					tasks_phase_5,
					new TimeSpan(0, INDEX_SOFTSTARTER_TIMEOUT_IN_MINUTES, 0),
					_cts.Token, "step4")
				) != ResultCodeType.OK)
			{
				Log.Error("Step4 failed.");
				if (result != ResultCodeType.ACTION_CANCELLED)
				{
					if (!_cts.IsCancellationRequested)
					{
						Log.Info("Step 4 failed, cancelling.");
					}
				}
				upload_watcher_timer.Enabled = false;
				return result;
			}

			upload_watcher_timer.Enabled = false;
			return ResultCodeType.OK;
		}

		protected void Dispose(bool disposing)
		{
			// Exceptions from cleanup are swallowed, and _disposed is set even when cleanup threw,
			// so a second call does nothing.
			if (!_disposed)
			{
				try
				{
					if (disposing)
					{
						CleanUpManagedResources();
					}

					CleanUpNativeResources();
				}
				catch { }
			}
			_disposed = true;
		}


		/// <summary>
		/// Cancels first so that running tasks stop using _data_link_com before it is disposed.
		/// </summary>
		protected virtual void CleanUpManagedResources()
		{
			if (!_cts.IsCancellationRequested)
			{
				try
				{
					_cts.Cancel();
					Log.Info("Cancelling from CleanUpManagedResources");
				}
				catch { }
			}

			if (_data_link_com != null)
			{
				_data_link_com.Dispose();
				_data_link_com = null;
			}
		}

		/// <summary>
		/// The com library is exited before it is disposed. The temp tree is then deleted
		/// recursively; files that cannot be deleted, such as an open log file, are left because
		/// IOException is swallowed.
		/// </summary>
		protected virtual void CleanUpNativeResources()
		{
			if (_data_link != null)
			{
				_data_link.Dispose();
			}
			_data_link = null;

			if (_com_lib != null)
			{
				_com_lib.exit();
				_com_lib.Dispose();
				_com_lib = null;
			}

			DirectoryInfo di = new DirectoryInfo(_temp_folder_path);
			DeleteFileOrDirectory(di);
		}

		/// <summary>
		/// Clears the destination first so that files from an earlier CAB do not remain;
		/// GetDirectorySize and the resource globs read the whole folder. Any exception from
		/// unpacking becomes ERROR.
		/// </summary>
		private static ResultCodeType UnpackCabFile(string file_name, string destination, CancellationToken ct)
		{
			if (ct.IsCancellationRequested)
			{

				return ResultCodeType.ACTION_CANCELLED;
			}

			try
			{
				ClearFolder(destination);
				SignableCabinet cabinet = new SignableCabinet(file_name);
				cabinet.UnpackCabinet(destination);
				return ResultCodeType.OK;
			}
			catch
			{
				return ResultCodeType.ERROR;
			}
		}

		/// <summary>
		/// Deletes the contents of the folder but keeps the folder itself; any error, such as a
		/// missing folder, is ignored.
		/// </summary>
		private static void ClearFolder(string path)
		{
			try
			{
				DirectoryInfo di = new DirectoryInfo(path);
				FileSystemInfo[] fileSystemInfo = di.GetFileSystemInfos();
				foreach (FileSystemInfo fsi in fileSystemInfo)
				{
					DeleteFileOrDirectory(fsi.FullName);
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns the first non-OK result in array order; this is only called after all tasks have
		/// completed, so reading Result does not block. A null array counts as OK.
		/// </summary>
		private static ResultCodeType AnyTaskFailed(Task<ResultCodeType>[] tasks)
		{
			if (tasks != null)
			{
				foreach (Task<ResultCodeType> task in tasks)
				{
					if (task.Result != ResultCodeType.OK)
					{
						return task.Result;
					}
				}
			}
			return ResultCodeType.OK;
		}
		/// <summary>
		/// Logs at debug level unless no_log is set; when condition is false nothing waits, which
		/// lets callers pick one of two delays with a pair of calls.
		/// </summary>
		private static void MySleepIf(bool condition, int delay_ms, CancellationToken ct, bool no_log = false)
		{
			if (Log.IsDebugEnabled && !no_log)
			{
				Log.DebugFormat("MySleepIf({0}), {1}", condition, delay_ms);
			}
			if (condition)
			{
				ct.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(delay_ms));
			}
		}

		/// <summary>
		/// Any device other than CB gets the HMI firmware file name.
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
		/// A missing path makes GetAttributes throw FileNotFoundException, which is an IOException
		/// and is ignored, so deleting a nonexistent path does nothing.
		/// </summary>
		private static void DeleteFileOrDirectory(string path)
		{
			try
			{
				if (File.GetAttributes(path).HasFlag(FileAttributes.Directory))
				{
					DeleteFileOrDirectory(new DirectoryInfo(path));
				}
				else
				{
					DeleteFileOrDirectory(new FileInfo(path));
				}
			}
			catch (UnauthorizedAccessException)
			{
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// Children are deleted first because a non-recursive directory Delete fails on a non-empty
		/// directory; attributes are reset to Normal so read-only entries can be removed.
		/// </summary>
		private static void DeleteFileOrDirectory(FileSystemInfo file_or_directory)
		{
			DirectoryInfo directory = file_or_directory as DirectoryInfo;
			if (directory != null)
			{
				foreach (FileSystemInfo subitem in directory.GetFileSystemInfos())
				{
					DeleteFileOrDirectory(subitem);
				}
			}
			file_or_directory.Attributes = FileAttributes.Normal;
			try
			{
				file_or_directory.Delete();
			}
			catch (IOException)
			{
			}
		}

		/// <summary>
		/// Sums only the files directly in path, without recursion, and casts each length to int.
		/// Example: a 1500000-byte firmware file and two 250000-byte resource files give 2000000.
		/// </summary>
		private static int GetDirectorySize(string path)
		{
			string[] files = Directory.GetFiles(path, "*");
			int total = 0;
			foreach (string file in files)
			{
				FileInfo info = new FileInfo(file);
				total += (int)info.Length;
			}
			return total;
		}


		/// <summary>
		/// Checks in order that the file exists, that the signature is valid unless skip_verify,
		/// and that it unpacks into target_folder; the first failing code is returned.
		/// </summary>
		private static Programmer.ResultCodeType VerifyAndUnpackCAB(string file_name, string target_folder, bool use_demo_cert, bool skip_verify, CancellationToken ct)
		{
			Programmer.ResultCodeType result = ResultCodeType.NOT_INITIALIZED;
			if (!File.Exists(file_name))
			{
				Log.ErrorFormat("VerifyAndUnpackCAB file {0} not found.", file_name);
				return ResultCodeType.FILE_NOT_FOUND;
			}

			if (!skip_verify)
			{
				if ((result = VerifyCabFile(file_name, use_demo_cert, ct)) != ResultCodeType.OK)
				{
					Log.Error("CAB file is invalid.");
					return result;
				}
			}
			Log.Info("CAB file verified.");

			if ((result = UnpackCabFile(file_name, target_folder, ct)) != ResultCodeType.OK)
			{
				Log.Error("Failed to unpack CAB file.");
				return result;
			}
			Log.Info("CAB file unpacked.");

			return ResultCodeType.OK;
		}

		private void Programmer_OnConnected()
		{
			// Rebuilt on every connect so that the queues belong to the current DataLink.
			_data_link_com = new DataLinkCom(_data_link);
		}

		/// <summary>
		/// Idempotent: once basic_init has succeeded, later calls return OK without touching the
		/// library. A return of zero or more from basic_init counts as success.
		/// </summary>
		private ResultCodeType InitializeComLib()
		{
			if (_com_lib_is_initialized)
			{
				return ResultCodeType.OK;
			}

			if (_com_lib == null)
			{
				_com_lib = new HostTargetLib(HostTargetLib.HOST_TARGET_PSTX);
			}

			if (_com_lib.basic_init() >= 0)
			{
				_com_lib_is_initialized = true;
			}
			else
			{
				return ResultCodeType.ERROR;
			}

			return ResultCodeType.OK;
		}

		/// <summary>
		/// Starts every task in the group and polls every 100 ms until all complete, the timeout
		/// passes, or ct is cancelled. A faulted task, or a cancel through the WaitAll token,
		/// cancels the shared source so sibling tasks stop, and then rethrows. When the timeout
		/// passes first, the shared source is cancelled and TIME_OUT returned.
		/// </summary>
		private ResultCodeType RunTasks(Task<ResultCodeType>[] tasks, TimeSpan timeout, CancellationToken ct, string group_name = "unnamed")
		{
			// A null group is how ProgramSoftstarter skips a phase.
			if (tasks == null)
			{
				return ResultCodeType.OK;
			}

			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}
			foreach (Task<ResultCodeType> t in tasks)
			{
				t.Start();

			}

			Log.DebugFormat("Waiting for {0} tasks, timeout is {1}ms.", group_name, timeout.TotalMilliseconds);
			DateTime start_time = DateTime.Now;
			bool finished = false;
			try
			{
				while (DateTime.Now - start_time < timeout)
				{
					// Checked on every pass, so a faulted task is noticed within about
					// SHUTDOWN_DELAY_MS instead of after the whole timeout.
					foreach (Task task in tasks)
					{
						if (task.IsFaulted)
						{
							throw task.Exception;
						}
					}
					// WaitAll with ct throws OperationCanceledException once ct is cancelled, and
					// that is handled by the catch below.
					if (Task.WaitAll(tasks, SHUTDOWN_DELAY_MS, ct))
					{
						finished = true;
						break;
					}
				}
			}
			catch (Exception)
			{
				// Cancels _cts, which is the run's own token when called from ProgramSoftstarter,
				// so sibling tasks that are still running stop.
				_cts.Cancel();
				throw;
			}

			// The tasks still running are cancelled and not waited for.
			if (!finished)
			{
				Log.ErrorFormat("{0} tasks timed out.", group_name);
				_cts.Cancel();
				return ResultCodeType.TIME_OUT;
			}

			// A task may cancel _cts and then return a failure code; in that case this throws
			// OperationCanceledException instead of returning the tasks' codes.
			ct.ThrowIfCancellationRequested();

			Log.DebugFormat("{0} tasks finished.", group_name);

			return AnyTaskFailed(tasks);
		}

		/// <summary>
		/// Accepts an HMI in boot-loader or unknown mode; unknown is allowed because
		/// GetExecutionMode returns it whenever boot_mode cannot be read. Then verifies and unpacks
		/// the CB CAB before the HMI CAB and returns the first failure.
		/// </summary>
		private ResultCodeType TestPreconditionsTask(string cb_cab_name, string hmi_cab_name, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (progress == null)
			{
				throw new ArgumentNullException("progress");
			}

			ResultCodeType result;

			ExecutionMode hmi_execution_mode = GetExecutionMode(Device.HMI_DEVICE, progress, ct);
			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			if (ExecutionMode.UNKNOWN_MODE == hmi_execution_mode)
			{
				result = ResultCodeType.OK;
			}
			else if (ExecutionMode.BOOTLOADER_MODE == hmi_execution_mode)
			{
				result = ResultCodeType.OK;
			}
			else
			{
				// Application or service mode on the HMI stops the run before anything is
				// unpacked.
				return ResultCodeType.HMI_NOT_IN_BOOT_MODE;
			}

			if (cb_cab_name != null)
			{
				if ((result = VerifyAndUnpackCAB(cb_cab_name, _cb_root_folder_path, _use_demo_certificate, AllowUnsignedCABFiles, ct)) != ResultCodeType.OK)
				{
					return result;
				}
			}

			if (hmi_cab_name != null)
			{
				result = VerifyAndUnpackCAB(hmi_cab_name, _hmi_root_folder_path, _use_demo_certificate, AllowUnsignedCABFiles, ct);
				return result;
			}

			return result;
		}

		private ResultCodeType WaitForIndexationTask(int id, bool is_demo, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			// Thread.Name can be set only once on a thread, and pool threads are reused, so it is
			// set only if still null; the log layout prints it.
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "IdxHMI";
			}
			Log.Info("Waiting for HMI indexation");
			// On failure other than cancellation, _cts is cancelled below so that the rest of the
			// run stops too.
			ResultCodeType result = WaitForIndexation(id, is_demo, progress, ct);
			if (result != ResultCodeType.OK)
			{
				Log.Error("HMI indexation failed.");
				if (result != ResultCodeType.ACTION_CANCELLED)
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

		private ResultCodeType RebootCBTask(IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "RebootCB";
			}
			Log.Info("Rebooting CB into application mode.");
			// Up to MaxAttempts.REBOOT_CB outer attempts, each calling RebootCB, which itself
			// makes MaxAttempts.REBOOT attempts.
			ResultCodeType result = AttemptN(
				(int)MaxAttempts.REBOOT_CB,
				delegate (int _)
				{
					ResultCodeType reboot_result = RebootCB(ExecutionMode.APPLICATION_MODE, progress, ct);
					if (reboot_result != ResultCodeType.OK)
					{
						Log.WarnFormat("Attempt to reboot CB into application mode failed: {0}.", reboot_result.ToString());
					}
					return reboot_result;
				},
				"Action"
			);

			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot {0} into application mode.", Device.CB_DEVICE);
				if (ct.IsCancellationRequested)
				{
					return ResultCodeType.ACTION_CANCELLED;
				}

				// The boot_mode file decides in the end: if the CB reports application mode
				// despite the failed reboot, the task counts as successful.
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

		private ResultCodeType RebootHMITask(bool is_service_mode, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "RebootHMI";
			}
			Log.Info("Rebooting HMI into application mode.");
			// is_service_mode is passed as the flag that the HMI is currently in service mode,
			// which selects the restart command in SendHMIReboot.
			ResultCodeType result = RebootHMI(ExecutionMode.APPLICATION_MODE, progress, ct, is_service_mode);
			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot {0} into application mode.", Device.HMI_DEVICE);
				if (result != ResultCodeType.ACTION_CANCELLED)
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
				Log.Info("HMI rebooted into application mode.");
			}
			return result;
		}

		private ResultCodeType ProgramCBTask(IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "CBWorker";
			}

			// One-second pause before the CB work starts; a cancel on ct cuts it short.
			MySleep(1000, ct);
			ResultCodeType result = ProgramDevice(Device.CB_DEVICE, progress, _cb_root_folder_path, ct);
			// A cancel at this point makes the task end with an exception, which RunTasks sees as
			// a fault, instead of a result code.
			ct.ThrowIfCancellationRequested();
			if (result != ResultCodeType.OK)
			{
				Log.Error("Failed to program CB.");
				// Firmware upload failures become CB_FIRMWARE_UPDATE_ERROR and every other failure
				// becomes CB_ERROR.
				if (ResultCodeType.FIRMWARE_UPDATE_ERROR == result)
				{
					result = ResultCodeType.CB_FIRMWARE_UPDATE_ERROR;
				}
				else
				{
					result = ResultCodeType.CB_ERROR;
				}
				// The HMI task may wait for this one at the barrier in ProgramDevice.
				if (!_cts.IsCancellationRequested)
				{
					_cts.Cancel();
					Log.Info("Program CB failed, cancelling programming.");
				}
			}
			else
			{
				Log.Info("CB programmed.");
			}
			return result;
		}


		/// <summary>
		/// Disposes any initialised library, pauses 500 ms, clears the DataLinkCom queues and then
		/// makes up to 5 init attempts; it needs _data_link_com, so Connect must have succeeded
		/// first.
		/// </summary>
		private ResultCodeType ReInitializeComLib()
		{
			if (_com_lib_is_initialized)
			{
				_com_lib.exit();
				_com_lib.Dispose();
				_com_lib = null;
				_com_lib_is_initialized = false;
			}
			MySleep(500, _cts.Token);

			_data_link_com.ClearQueues();

			ResultCodeType result = AttemptN(
				5, delegate (int attempt)
				{
					// Each attempt starts from a disposed library, so a partly initialised
					// instance from a failed attempt is not reused.
					if (_com_lib != null)
					{
						_com_lib.exit();
						_com_lib.Dispose();
						_com_lib = null;
						_com_lib_is_initialized = false;
					}

					if (InitializeComLib() != ResultCodeType.OK)
					{
						Log.Error("Failed to re-initialize com lib.");
						MySleep(SHUTDOWN_DELAY_MS, _cts.Token);
						return ResultCodeType.DEVICE_NOT_CONNECTED;
					}
					Log.DebugFormat("Succeeded to re-initialize com lib in attempt {0}", attempt);

					return ResultCodeType.OK;
				}
				, "Action"
			);
			// Clears the queues again so that traffic from the init attempts is not read by the
			// first TFTP transfer.
			_data_link_com.ClearQueues();
			MySleep(SHUTDOWN_DELAY_MS, _cts.Token);
			return result;
		}

		private ResultCodeType ProgramHMITask(IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			if (progress == null)
			{
				throw new ArgumentNullException("progress");
			}

			if (Thread.CurrentThread.Name == null)
			{
				Thread.CurrentThread.Name = "HMIWorker";
			}

			// Unlike the CB task, there is no start-up pause here.
			ResultCodeType result = ProgramDevice(Device.HMI_DEVICE, progress, _hmi_root_folder_path, ct);
			ct.ThrowIfCancellationRequested();
			if (result != ResultCodeType.OK)
			{
				Log.Error("Failed to program HMI.");
				// Firmware failures map to HMI_FIRMWARE_UPDATE_ERROR; reboot and resource upload
				// codes are kept; everything else becomes HMI_ERROR.
				if (ResultCodeType.FIRMWARE_UPDATE_ERROR == result)
				{
					result = ResultCodeType.HMI_FIRMWARE_UPDATE_ERROR;
					// Failed before the barrier in ProgramDevice, where the CB task may wait for it.
					_cts.Cancel();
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

		private void InitializeLogging(string log_file_name = null)
		{
			// An XML file named proglib.config in the current directory takes priority when
			// log4net is not yet configured; otherwise the programmatic setup runs.
			if (!LogManager.GetRepository().Configured)
			{
				var config = new FileInfo("proglib.config");
				if (config.Exists)
				{
					XmlConfigurator.Configure(config);
					return;
				}
			}
			InitializeLoggingProgrammatically(log_file_name);
		}

		/// <summary>
		/// Does nothing if the repository is already configured, so an existing host configuration
		/// is left alone.
		/// </summary>
		private void InitializeLoggingProgrammatically(string log_file_name = null)
		{
			Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
			if (hierarchy.Configured)
			{
				return;
			}

			if (log_file_name == null)
			{
				log_file_name = Path.Combine(_temp_folder_path, "ProgLib.log");
			}

			PatternLayout patternLayout = new PatternLayout();
			patternLayout.ConversionPattern = "%date{yyyyMMMdd HH:mm:ss} [%-14thread] %-5level %logger{2} - %message%newline";
			patternLayout.ActivateOptions();

			// The log is overwritten at start and rolls by size: at 5 MB a new file starts and 5
			// backups are kept, so disk use stays near 6 × 5 MB = 30 MB.
			RollingFileAppender roller = new RollingFileAppender();
			roller.AppendToFile = false;
			roller.File = log_file_name;
			roller.Layout = patternLayout;
			roller.MaxSizeRollBackups = 5;
			roller.MaximumFileSize = "5MB";
			roller.RollingStyle = RollingFileAppender.RollingMode.Size;
			roller.StaticLogFileName = true;
			roller.ActivateOptions();
			hierarchy.Root.AddAppender(roller);

			// Only Warn and above are written with this setup; Info and Debug entries appear only
			// under an XML configuration that lowers the level.
			hierarchy.Root.Level = log4net.Core.Level.Warn;
			hierarchy.Configured = true;
		}

		/// <summary>
		/// Without a path, a random folder under the system temp path plus DRAVEVIO is used, so
		/// instances do not share unpack folders. A given path is used as is and deleted with all
		/// its contents on cleanup.
		/// </summary>
		private void CreateTempFolders(string tempFolderPath)
		{
			if (tempFolderPath == null)
			{
				tempFolderPath = Path.Combine(Path.GetTempPath(), "DRAVEVIO");
				tempFolderPath = Path.Combine(tempFolderPath, Path.GetRandomFileName());
			}
			_temp_folder_path = tempFolderPath;

			Log.InfoFormat("Temp Path: {0}", _temp_folder_path);

			_hmi_root_folder_path = Path.Combine(_temp_folder_path, "HMI");
			_cb_root_folder_path = Path.Combine(_temp_folder_path, "CB");

			if (!Directory.Exists(_temp_folder_path))
			{
				Directory.CreateDirectory(_temp_folder_path);
			}
			if (!Directory.Exists(_hmi_root_folder_path))
			{
				Directory.CreateDirectory(_hmi_root_folder_path);
			}
			if (!Directory.Exists(_cb_root_folder_path))
			{
				Directory.CreateDirectory(_cb_root_folder_path);
			}
		}

		/// <summary>
		/// Runs action until it returns OK or n attempts are used, pausing 200 ms after each
		/// failure, the last one included, and returns the last failing code. Cancellation only
		/// shortens the pause; the action must check the token itself.
		/// </summary>
		private ResultCodeType AttemptN(int n, AttemptAction action, string action_name = "Action")
		{

			if (action == null || action_name == null || n < 1)
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			ResultCodeType result = ResultCodeType.NOT_INITIALIZED;

			if (n < 1 || action == null)
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			for (int attempt = 1; attempt <= n; attempt++)
			{
				result = action(attempt);
				if (result == ResultCodeType.OK)
				{
					Log.DebugFormat("{0} performed successfully.", action_name);
					return ResultCodeType.OK;
				}
				Log.WarnFormat("{2} attempt {0}/{1} failed.", attempt, n, action_name);
				MySleep(200, _cts.Token);
			}

			Log.ErrorFormat("{0} failed.", action_name);
			return result;
		}

		/// <summary>
		/// The response timeout is 8 s with UseExtraSafeTimeouts and 2 s otherwise.
		/// </summary>
		private void ConfigureTftpTimeout(ref TFTPClient.Settings settings)
		{
			settings.ResponseTimeout = TimeSpan.FromSeconds(UseExtraSafeTimeouts ? 8 : 2);
		}

		/// <summary>
		/// Fetches remote_path into local_path over TFTP, sending through the shared PSTX queue and
		/// reading the device's own receive queue; errors propagate as exceptions. A 1 s pause
		/// follows a successful download.
		/// </summary>
		private void Download(Device device, string local_path, string remote_path)
		{
			TFTPClient.Settings settings = new TFTPClient.Settings();
			settings.OnTrace = delegate (object obj, TFTPClient.TraceEventArgs tea)
			{
				Log.DebugFormat("tftpDowntrace({0}): {1}", device, tea.Message);
			};

			settings.ToTokenBusQueue = _data_link_com.QueueToPSTX;
			settings.FromTokenBusQueue = GetReceiveQueue(device);
			settings.LocalIP = GetLocalIP(device);
			settings.CancelToken = _cts.Token;
			// Download retries are fixed at 10, unlike uploads, which follow UseExtraSafeTimeouts.
			settings.Retries = 10;
			ConfigureTftpTimeout(ref settings);

			Log.InfoFormat("Downloading server:{0} to {1}", remote_path, local_path);
			TFTPClient.Download(
				GetServerEndPoint(device),
				local_path,
				remote_path,
				settings
			);
			MySleep(1000, _cts.Token);
		}

		/// <summary>
		/// Picks the queue that carries this device's replies; null is returned only for a value
		/// outside the two Device members.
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
		/// Gives each device its own local address in the TFTP settings; any device other than CB
		/// gets the HMI address.
		/// </summary>
		private IPAddress GetLocalIP(Device device)
		{
			if (Device.CB_DEVICE == device)
			{
				return DataLinkCom.CB_DUMMY_IP;
			}
			return DataLinkCom.HMI_DUMMY_IP;
		}

		/// <summary>
		/// Overload with no progress reporting, so these uploads never set UploadIsWorking for the
		/// watchdog.
		/// </summary>
		private void Upload(Device device, string local_path, string remote_path)
		{
			Upload(device, local_path, remote_path, null);
		}

		/// <summary>
		/// Puts localPath to remotePath on the device's TFTP endpoint and throws on failure. With a
		/// progress sink, each report carries the cumulative bytes of this file, and the first
		/// non-zero count marks the upload channel as working.
		/// </summary>
		private void Upload(Device device, string localPath, string remotePath, IProgress<ProgressInfo> progress)
		{
			TFTPClient.Settings upSettings = new TFTPClient.Settings();
			upSettings.OnTrace = delegate (object obj, TFTPClient.TraceEventArgs tea)
			{
				Log.DebugFormat("tftpUptrace({0}): {1}", device, tea.Message);
			};
			upSettings.ToTokenBusQueue = _data_link_com.QueueToPSTX;
			upSettings.FromTokenBusQueue = GetReceiveQueue(device);
			upSettings.LocalIP = GetLocalIP(device);
			upSettings.Retries = UseExtraSafeTimeouts ? 18 : 5;
			upSettings.CancelToken = _cts.Token;
			ConfigureTftpTimeout(ref upSettings);

			if (progress != null)
			{
				upSettings.OnProgress = delegate (object sender, TFTPClient.ProgressEventArgs args)
				{
					if (args.Transferred > 0)
					{
						UploadIsWorking = true;
					}

					progress.Report(new ProgressInfo((int)args.Transferred, string.Empty));
					Log.Fine(string.Format("reporting {0}.", args.Transferred));
				};
			}

			Log.DebugFormat("Uploading " + localPath + " to server:" + remotePath);
			TFTPClient.Upload(
				GetServerEndPoint(device),
				localPath,
				remotePath,
				upSettings
			);
		}


		/// <summary>
		/// Uploads the firmware file to /firmware under the PSTX root, retried MaxAttempts.UPLOAD
		/// times. A cancellation exception leaves ACTION_CANCELLED in result, and other exceptions
		/// leave ERROR.
		/// </summary>
		private ResultCodeType TransferFirmware(Device device, string firmware_path, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			ResultCodeType result = ResultCodeType.ERROR;
			if (firmware_path == null)
			{
				throw new ArgumentNullException("firmware_path");
			}
			if (!File.Exists(firmware_path))
			{
				Log.ErrorFormat("Could not find firmware file: {0}.", firmware_path);
				return ResultCodeType.FILE_NOT_FOUND;
			}

			DateTime start_time = DateTime.Now;
			Log.Info("Transferring firmware.");

			return AttemptN(
				(int)MaxAttempts.UPLOAD, delegate (int _)
				{
					bool tftp_put_ok = false;
					try
					{
						Upload(device, firmware_path, PSTX.ROOT_PATH_ON_PSTX + "/firmware", progress);
						tftp_put_ok = true;
					}
					catch (Exception e)
					{

						if (e is OperationCanceledException)
						{
							result = ResultCodeType.ACTION_CANCELLED;
						}
						Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
						Log.Error("TFTPClient exception", e);
					}
					if (tftp_put_ok)
					{
						TimeSpan duration = DateTime.Now - start_time;
						// Value -1 marks a text-only message, which the progress adapters pass
						// through without counting it.
						progress.Report(new ProgressInfo(-1, string.Format("{0} firmware uploaded in {1:mm\\:ss}", device.ToString(), duration)));
						result = ResultCodeType.OK;
					}

					return result;
				}
				, "Action"
			);
		}

		/// <summary>
		/// Returns the result code and whether the old boot-loader is assumed. A device already in
		/// boot-loader mode is not rebooted and counts as new; unknown mode is not rebooted and
		/// counts as old; otherwise it is rebooted and counts as new only if it then reports
		/// boot-loader mode.
		/// </summary>
		private Tuple<ResultCodeType, bool> RebootToBootloader(Device device, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			bool using_old_boot_loader = true;
			ExecutionMode execution_mode = GetExecutionMode(device, progress, ct);
			if (ct.IsCancellationRequested)
			{
				return new Tuple<ResultCodeType, bool>(ResultCodeType.ACTION_CANCELLED, false);
			}

			// Method-group conversion ignores optional parameters, so for the HMI this binds the
			// three-parameter RebootHMI that also reports the duration.
			Func<ExecutionMode, IProgress<ProgressInfo>, CancellationToken, ResultCodeType> reboot_function = null;
			if (Device.CB_DEVICE == device)
			{
				reboot_function = RebootCB;
			}
			else
			{
				reboot_function = RebootHMI;
			}

			if (execution_mode == ExecutionMode.UNKNOWN_MODE)
			{
				// Execution mode not known, assume old boot-loader for now.
				using_old_boot_loader = true;
			}
			else if (execution_mode == ExecutionMode.BOOTLOADER_MODE)
			{
				// We're already in boot-loader mode, skip the reboot
				using_old_boot_loader = false;
			}
			else
			{
				ResultCodeType result = ResultCodeType.NOT_INITIALIZED;
				using_old_boot_loader = true;
				if ((result = reboot_function(ExecutionMode.BOOTLOADER_MODE, progress, ct))
					!= ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to reboot {0} to boot-loader mode.", device);
					return new Tuple<ResultCodeType, bool>(result, using_old_boot_loader);
				}

				if (GetExecutionMode(device, progress, ct) == ExecutionMode.BOOTLOADER_MODE)
				{
					// new bootloader confirmed
					using_old_boot_loader = false;
				}
				Log.Info("Rebooted device to boot-loader mode.");
			}
			Log.InfoFormat("Device uses {0} boot-loader.", using_old_boot_loader ? "old" : "new");
			return new Tuple<ResultCodeType, bool>(ResultCodeType.OK, using_old_boot_loader);
		}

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
		/// Uploads firmware for one device and, for the HMI, restarts it, switches to service mode
		/// and uploads resources; progress is given as a percent of the bytes in root_folder, and
		/// -1 messages pass through.
		/// </summary>
		private ResultCodeType ProgramDevice(Device device, IProgress<ProgressInfo> progress, string root_folder, CancellationToken ct)
		{
			ResultCodeType result = ResultCodeType.NOT_INITIALIZED;
			Log.InfoFormat("Programming {0}.", device.ToString());

			int total_bytes = GetDirectorySize(root_folder);
			Log.DebugFormat("Total number of bytes: {0}.", total_bytes);
			int bytes_sent = 0;

			int last_progress_value = 0;
			IProgress<ProgressInfo> tftp_progress = new Progress<ProgressInfo>(
				delegate (ProgressInfo info)
				{
					if (info.Value == -1)
					{
						progress.Report(info);
						return;
					}

					// Each file's byte count starts again from 0, so a drop below the last value
					// starts a new file. Example: reports of 400 and 1000 add 1000; a new file
					// reporting 200 resets the baseline and adds 200.
					if (info.Value < last_progress_value)
					{
						last_progress_value = 0;
					}
					bytes_sent += info.Value - last_progress_value;
					last_progress_value = info.Value;
					// Percent of the bytes in the folder. Example: 500000
					// bytes sent of 2000000 gives 500000 × 100 / 2000000 = 25. bytes_sent
					// accumulates over the firmware and every resource file, so the total must
					// include all of them.
					int progress_value = bytes_sent * 100 / total_bytes;
					progress.Report(
						new ProgressInfo(
							progress_value,
							info.Message
						)
					);
					Log.DebugFormat("{0} progress: {1}/{2}:{3}%",
						Device.CB_DEVICE == device ? "CB" : "HMI",
						bytes_sent,
						total_bytes,
						progress_value);
				}
			);

			// Only the CB is moved to the boot-loader here; the HMI must already be in boot-loader
			// or unknown mode, which TestPreconditionsTask checked.
			if (Device.CB_DEVICE == device)
			{
				Tuple<ResultCodeType, bool> bootloader_result = RebootToBootloader(device, progress, ct);
				if (ResultCodeType.ACTION_CANCELLED == bootloader_result.Item1)
				{
					return ResultCodeType.ACTION_CANCELLED;
				}
				// A failed reboot does not stop programming: the tuple then carries true, so the
				// old boot-loader is assumed and its longer waits are used.
				if (bootloader_result.Item1 != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to reboot {0} to boot-loader mode.", device);

					// Since we can't get execution mode, just assume old boot loader.
					progress.Report(new ProgressInfo(-1, "Assuming old boot-loader"));
				}
				SetUsesOldBootloader(device, bootloader_result.Item2);

			}

			// Every failure here, a cancel included, is reported as FIRMWARE_UPDATE_ERROR, which
			// the calling task turns into a device-specific code.
			if ((result = TransferFirmware(
						device,
						Path.Combine(root_folder, GetFirmwareFileName(device)),
						tftp_progress,
						ct)) != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to upload {0} firmware.", device.ToString());
				return ResultCodeType.FIRMWARE_UPDATE_ERROR;
			}
			Log.InfoFormat("{0} firmware uploaded.", device.ToString());

			// Neither device goes on to its reboots until both firmware uploads are done; a cancel
			// on ct throws OperationCanceledException, which is why a failing task cancels _cts.
			_barrier.SignalAndWait(ct);

			if (Device.HMI_DEVICE == device)
			{
				// The HMI is not in service mode at this point, so false selects the /restart
				// command.
				if ((result = SendHMIReboot(ExecutionMode.APPLICATION_MODE, false, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to reboot {0} to application mode.", device);
					return ResultCodeType.HMI_REBOOT_ERROR;
				}

				MySleepIf(_hmi_uses_old_boot_loader, 8000, _cts.Token);
				MySleepIf(!_hmi_uses_old_boot_loader, 1000, _cts.Token);

				// The restart drops the link, so the connection is rebuilt before the next TFTP
				// command.
				Reconnect();

				if ((result = RebootHMI(ExecutionMode.SERVICE_MODE, tftp_progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to reboot {0} to service mode.", device);
					return ResultCodeType.HMI_REBOOT_ERROR;
				}
				Log.InfoFormat("Rebooted {0} into service mode.", device.ToString());

				if ((result = TransferResourceFiles(root_folder, tftp_progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to upload {0} resource files.", device.ToString());
					return ResultCodeType.HMI_UPLOAD_RESOURCE_FILES_ERROR;
				}
				Log.InfoFormat("{0} resources files uploaded successfully.", device.ToString());
			}

			// Reported straight to the caller's sink, bypassing the byte count, so the weighted
			// adapter ends at exactly 100 for this device.
			progress.Report(new ProgressInfo(100, string.Empty));
			return ResultCodeType.OK;
		}

		/// <summary>
		/// Creates an empty file whose upload to a command path serves as the command itself; the
		/// caller must delete it. GetTempPath ends with a separator, so plain concatenation gives a
		/// valid path.
		/// </summary>
		private string GetDummyCmdPath()
		{
			string cmd_path = Path.GetTempPath() + "dummy_" + Guid.NewGuid().ToString();
			File.Create(cmd_path).Dispose();
			return cmd_path;
		}

		/// <summary>
		/// Uploads an empty file to /cmd/format.cmd on the HMI, retried MaxAttempts.FORMATTING
		/// times; the dummy file is deleted in finally whether or not the upload worked.
		/// </summary>
		private ResultCodeType FormatHMI(CancellationToken ct)
		{
			Log.Info("Formatting HMI.");
			ResultCodeType result = AttemptN(
				(int)MaxAttempts.FORMATTING, delegate (int _)
				{
					bool tftp_put_ok = false;
					string cmd_path = GetDummyCmdPath();

					try
					{
						Upload(Device.HMI_DEVICE, cmd_path, PSTX.ROOT_PATH_ON_PSTX + "/cmd/format.cmd");
						tftp_put_ok = true;
					}
					catch (Exception e)
					{
						Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
						Log.Error("TFTPClient exception", e);

					}
					finally
					{
						DeleteFileOrDirectory(cmd_path);
					}

					// Cancellation is checked after the upload attempt, so ACTION_CANCELLED takes
					// precedence over both success and failure.
					if (ct.IsCancellationRequested)
					{
						return ResultCodeType.ACTION_CANCELLED;
					}

					if (tftp_put_ok)
					{
						return ResultCodeType.OK;
					}
					return ResultCodeType.ERROR;

				},
				"Action");

			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to format HMI.");
			}
			return result;
		}

		/// <summary>
		/// Uploads one file to server_folder, which defaults to /rsrc/ under the PSTX root, and
		/// reports 0 and then the file length so the byte-count reset in ProgramDevice adds exactly
		/// this file's size, whether or not the upload worked.
		/// </summary>
		private ResultCodeType UploadResourceFile(string resource_path, IProgress<ProgressInfo> progress, CancellationToken ct, string server_folder = PSTX.ROOT_PATH_ON_PSTX + "/rsrc/")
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

			DateTime start_time = DateTime.Now;

			string server_path = server_folder + Path.GetFileName(resource_path);

			progress.Report(new ProgressInfo(0, string.Empty));
			Log.InfoFormat("Uploading resource file {0}.", Path.GetFileName(resource_path));

			ResultCodeType tftp_put_result = AttemptN(
				(int)MaxAttempts.UPLOAD, delegate (int _)
				{
					bool tftp_put_ok = false;
					try
					{
						Upload(Device.HMI_DEVICE, resource_path, server_path);
						tftp_put_ok = true;
					}
					catch (Exception e)
					{
						Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
						Log.Error("TFTPClient exception", e);
					}

					if (tftp_put_ok)
					{
						return ResultCodeType.OK;
					}
					return ResultCodeType.ERROR;

				},
				"Action");

			if (tftp_put_result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to upload resource file {0}.", Path.GetFileName(resource_path));
			}
			// Reported even when the upload failed, so the progress total still advances by this
			// file's length.
			progress.Report(new ProgressInfo(Convert.ToInt32(new FileInfo(resource_path).Length), string.Empty));
			TimeSpan duration = DateTime.Now - start_time;
			progress.Report(new ProgressInfo(-1, string.Format("{0} uploaded in {1:mm\\:ss}", Path.GetFileName(resource_path), duration)));

			return tftp_put_result;
		}

		/// <summary>
		/// Formats the HMI and then uploads, in this order, the rs_ files, the rf_ files, the
		/// required OutputView.cfg into /cfg/, an optional prebuilt index and the RF_1033.dat#
		/// files; the first failure stops the sequence.
		/// </summary>
		private ResultCodeType TransferResourceFiles(string root_folder, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			ResultCodeType result = ResultCodeType.NOT_INITIALIZED;
			if ((result = FormatHMI(ct)) != ResultCodeType.OK)
			{
				Log.Error("Formatting HMI failed.");
				return result;
			}

			DateTime time = DateTime.Now;
			DirectoryInfo di = new DirectoryInfo(root_folder);

			Log.Info("Uploading resource files with rs_ prefix.");
			foreach (FileInfo file in di.GetFiles("rs_*"))
			{
				Log.InfoFormat("Uploading {0}.", file.Name);
				if ((result = UploadResourceFile(file.FullName, progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to upload {0}.", file.Name);
					return result;
				}
			}
			TimeSpan duration = DateTime.Now - time;
			progress.Report(new ProgressInfo(-1, string.Format("RS_ files uploaded in {0:mm\\:ss}", duration)));
			time = DateTime.Now;

			Log.Info("Uploading resource files with rf_ prefix.");
			foreach (FileInfo file in di.GetFiles("rf_*"))
			{
				if ((result = UploadResourceFile(file.FullName, progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to upload {0}.", file.Name);
					return result;
				}
			}
			duration = DateTime.Now - time;
			progress.Report(new ProgressInfo(-1, string.Format("RF_ files uploaded in {0:mm\\:ss}", duration)));
			time = DateTime.Now;

			Log.Info("Uploading home view configuration file.");
			const string home_view_configuration_file_name = "OutputView.cfg";
			string home_view_configuration_file_path = Path.Combine(root_folder, home_view_configuration_file_name);
			// OutputView.cfg is required: if it is missing, UploadResourceFile returns
			// FILE_NOT_FOUND and the sequence stops.
			if ((result = UploadResourceFile(home_view_configuration_file_path, progress, ct, PSTX.ROOT_PATH_ON_PSTX + "/cfg/")) != ResultCodeType.OK)
			{
				return result;
			}
			duration = DateTime.Now - time;
			progress.Report(new ProgressInfo(-1, string.Format("Home view configuration uploaded in {0:mm\\:ss}", duration)));
			time = DateTime.Now;

			const string prebuilt_index_file_name = "index";
			string prebuilt_index_file_path = Path.Combine(root_folder, prebuilt_index_file_name);
			if (!File.Exists(prebuilt_index_file_path))
			{
				Log.InfoFormat("Pre-built index {0} not found.", prebuilt_index_file_path);
				// This is OK and means there is no prebuilt index.
			}
			else
			{

				result = UploadResourceFile(prebuilt_index_file_path, progress, ct);
				if (result == ResultCodeType.OK)
				{
					Log.InfoFormat("Pre-built index uploaded successfully.");
					duration = DateTime.Now - time;
					progress.Report(new ProgressInfo(-1, string.Format("Prebuilt index uploaded in {0:mm\\:ss}", duration)));
					time = DateTime.Now;
				}
				else
				{
					Log.ErrorFormat("Failed to upload prebuild index {0}.", prebuilt_index_file_path);
					return result;
				}
			}

			// Each ? matches one character, so only names with 8 characters after the # are picked
			// up.
			foreach (FileInfo file in di.GetFiles("RF_1033.dat#????????"))
			{
				Log.InfoFormat("Uploading {0}.", file.Name);
				if ((result = UploadResourceFile(file.FullName, progress, ct)) != ResultCodeType.OK)
				{
					Log.ErrorFormat("Failed to upload {0}.", file.Name);
					return result;
				}
				duration = DateTime.Now - time;
				progress.Report(new ProgressInfo(-1, string.Format("Unpacked english file uploaded in {0:mm\\:ss}", duration)));
				time = DateTime.Now;
			}

			return ResultCodeType.OK;
		}

		/// <summary>
		/// Reconnects after the reboot, reads hmi_supv_started up to 5 times 100 ms apart, then
		/// polls it once a second while it is 0; parameters are set during the wait until
		/// Parameterize succeeds. Returns ERROR when the symbol cannot be read.
		/// </summary>
		private ResultCodeType WaitForIndexation(int id, bool is_demo, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			ResultCodeType result;
			double indexation_finished = 0;
			if (Reconnect() != ResultCodeType.OK)
			{
				result = ResultCodeType.DEVICE_NOT_CONNECTED;
				return result;
			}

			DateTime startTime = DateTime.Now;

			const int attempts = 5;
			for (int attempt = 0; attempt < attempts; attempt++)
			{
				if (_data_link_com.GetSymbolValue("hmi_supv_started", out indexation_finished))
				{
					break;
				}

				MySleep(100, ct);
				if (ct.IsCancellationRequested)
				{
					return ResultCodeType.ACTION_CANCELLED;
				}
			}

			// Read once more after the retries, so the branch depends on this read and not on the
			// loop's last result.
			if (_data_link_com.GetSymbolValue("hmi_supv_started", out indexation_finished))
			{
				TimeSpan duration = DateTime.Now - startTime;

				bool parameterized = false;

				while (indexation_finished == 0)
				{
					if (!parameterized)
					{
						Log.Info("Setting parameters while waiting for indexation to complete.");
						if (Parameterize(id, is_demo) == ResultCodeType.OK)
						{
							parameterized = true;
						}
					}

					_data_link_com.GetSymbolValue("hmi_supv_started", out indexation_finished);
					MySleep(1000, _cts.Token, true);

					duration = DateTime.Now - startTime;
					// The estimate is elapsed time against 93 s; for example 46.5 s gives 46500 ×
					// 100 / 93000 = 50.
					progress.Report(new ProgressInfo(Convert.ToInt32(duration.TotalMilliseconds) * 100 / (93 * 1000), string.Empty));
					if (ct.IsCancellationRequested)
					{
						return ResultCodeType.ACTION_CANCELLED;
					}
				}
				// The value of 93 seconds that the progress update is 
				// based upon is simply what has been observed to be the
				// time it takes to index the Softstarter demo cab.
				// Nothing fancy.

				result = ResultCodeType.OK;
				progress.Report(new ProgressInfo(100, string.Format("Indexation took {0:mm\\:ss}", duration)));
			}
			else
			{
				result = ResultCodeType.ERROR;
			}

			return result;
		}

		/// <summary>
		/// Sets ID, then resets parameters to defaults, then for demo sets SYSTEM_MODE to 1; the
		/// first failing step returns ERROR.
		/// </summary>
		private ResultCodeType Parameterize(int id, bool is_demo)
		{
			ResultCodeType result = ResultCodeType.NOT_INITIALIZED;

			Log.InfoFormat("Setting ID to {0}", id);
			result = SetParameterValue("ID", id);
			if (result != ResultCodeType.OK)
			{
				Log.Error("Failed to set ID");
				return ResultCodeType.ERROR;
			}

			Log.InfoFormat("Resetting parameters to default.");
			result = SetParameterDefault();
			if (result != ResultCodeType.OK)
			{
				Log.Error("Failed to set parameters to default");
				return ResultCodeType.ERROR;
			}

			if (is_demo)
			{
				Log.InfoFormat("Setting System Mode to Demo.");
				result = SetParameterValue("SYSTEM_MODE", 1);
				if (result != ResultCodeType.OK)
				{
					Log.Error("Failed to set SYSTEM_MODE");
					return ResultCodeType.ERROR;
				}
			}

			return ResultCodeType.OK;
		}

		/// <summary>
		/// Each attempt sends the reboot command, waits 7 s for the old boot-loader or 1 s
		/// otherwise, and then confirms the mode by reading boot_mode. The duration message is
		/// reported even on failure.
		/// </summary>
		private ResultCodeType RebootCB(ExecutionMode target_mode, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			DateTime start_time = DateTime.Now;
			Log.InfoFormat("Rebooting CB to {0}.", target_mode.ToString());
			ResultCodeType result = AttemptN(
				(int)MaxAttempts.REBOOT, delegate (int _)
				{
					if (SendCBReboot(target_mode, ct) != ResultCodeType.OK)
					{
						return ResultCodeType.ERROR;
					}

					// Sleep depending on if old or new boot loader in use.
					MySleepIf(_cb_uses_old_boot_loader, 7000, ct);
					MySleepIf(!_cb_uses_old_boot_loader, 1000, ct);

					ResultCodeType reconfirm_result = ConfirmCBExecutionMode(target_mode, _cb_uses_old_boot_loader, progress, ct);
					if (reconfirm_result != ResultCodeType.OK)
					{
						Log.Error("Failed to confirm cb execution mode.");
					}

					return reconfirm_result;
				}, "Action");

			if (result != ResultCodeType.OK)
			{
				Log.ErrorFormat("Failed to reboot {0} to {1}", Device.CB_DEVICE, target_mode);
			}
			TimeSpan duration = DateTime.Now - start_time;
			progress.Report(new ProgressInfo(-1, string.Format("CB rebooted in {0:mm\\:ss}", duration)));
			return result;
		}

		/// <summary>
		/// The three-parameter form adds a duration message; the run's reboot tasks call the
		/// four-parameter form directly, which reports none.
		/// </summary>
		private ResultCodeType RebootHMI(ExecutionMode target_mode, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			DateTime start_time = DateTime.Now;
			ResultCodeType result = RebootHMI(target_mode, progress, ct, false);
			TimeSpan duration = DateTime.Now - start_time;
			progress.Report(new ProgressInfo(-1, string.Format("HMI rebooted in {0:mm\\:ss}", duration)));
			return result;
		}

		/// <summary>
		/// On a successful send, waits 8 s or 1 s depending on the boot-loader flag and reconnects,
		/// then confirms the mode once after the retries. A failed send, a cancel included, becomes
		/// HMI_REBOOT_ERROR.
		/// </summary>
		private ResultCodeType RebootHMI(ExecutionMode target_mode, IProgress<ProgressInfo> progress, CancellationToken ct, bool is_service_mode = false)
		{
			Log.InfoFormat("Rebooting HMI to {0}.", target_mode);
			ResultCodeType result = AttemptN(
				(int)MaxAttempts.REBOOT, delegate (int _)
				{
					{
						ResultCodeType send_result = SendHMIReboot(target_mode, is_service_mode, ct);
						if (send_result != ResultCodeType.OK)
						{
							Log.WarnFormat("HMI reboot attempt failed.");
							return send_result;
						}
					}

					// Sleep depending on if old or new boot loader in use.
					MySleepIf(_hmi_uses_old_boot_loader, 8000, _cts.Token);
					MySleepIf(!_hmi_uses_old_boot_loader, 1000, _cts.Token);

					Reconnect();
					return ResultCodeType.OK;
				}, "Action");

			if (result != ResultCodeType.OK)
			{
				Log.Error("HMI reboot failed.");
				return ResultCodeType.HMI_REBOOT_ERROR;
			}

			return ConfirmHMIExecutionMode(target_mode, _hmi_uses_old_boot_loader, progress, ct);
		}

		/// <summary>
		/// Uploads an empty file to /bootloader_mode.cmd or /restart under the PSTX root; any other
		/// target mode gives INVALID_ARGUMENT without sending.
		/// </summary>
		private ResultCodeType SendCBReboot(ExecutionMode mode, CancellationToken ct)
		{
			string path = string.Empty;
			if (ExecutionMode.BOOTLOADER_MODE == mode)
			{
				path = "/bootloader_mode.cmd";
			}
			else if (ExecutionMode.APPLICATION_MODE == mode)
			{
				path = "/restart";
			}
			else
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			bool tftp_put_ok = false;
			string cmd_path = GetDummyCmdPath();
			try
			{
				Upload(Device.CB_DEVICE, cmd_path, PSTX.ROOT_PATH_ON_PSTX + path);
				tftp_put_ok = true;
			}
			catch (Exception e)
			{
				Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
				Log.Error("TFTPClient exception", e);
			}
			finally
			{
				DeleteFileOrDirectory(cmd_path);
			}

			// Checked before the post-reboot pause, so a cancelled run does not wait
			// DELAY_AFTER_REBOOT_MS.
			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			MySleep(DELAY_AFTER_REBOOT_MS, _cts.Token);
			if (tftp_put_ok)
			{
				return ResultCodeType.OK;
			}
			Log.InfoFormat("Sending dummy to {0} failed.", path);
			return ResultCodeType.ERROR;
		}

		/// <summary>
		/// The target mode chooses the command path; for application mode the path depends on
		/// whether the HMI is currently in service mode (/cmd/restart.cmd) or not (/restart).
		/// </summary>
		private ResultCodeType SendHMIReboot(ExecutionMode target_mode, bool is_currently_in_service_mode, CancellationToken ct)
		{
			string path = string.Empty;
			if (ExecutionMode.BOOTLOADER_MODE == target_mode)
			{
				path = "/cmd/bootloader_mode.cmd";
			}
			else if (ExecutionMode.APPLICATION_MODE == target_mode)
			{
				if (is_currently_in_service_mode)
				{
					path = "/cmd/restart.cmd";
				}
				else
				{
					path = "/restart";
				}
			}
			else if (ExecutionMode.SERVICE_MODE == target_mode)
			{
				path = "/cmd/service_mode.cmd";
			}
			else
			{
				return ResultCodeType.INVALID_ARGUMENT;
			}

			bool tftp_put_ok = false;

			string cmd_path = GetDummyCmdPath();
			try
			{
				Upload(Device.HMI_DEVICE, cmd_path, PSTX.ROOT_PATH_ON_PSTX + path);
				tftp_put_ok = true;
			}
			catch (Exception e)
			{
				Log.DebugFormat("Tftp Put failed with {0}.", e.Message);
				Log.Error("TFTPClient exception", e);
			}
			finally
			{
				DeleteFileOrDirectory(cmd_path);
			}

			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			MySleep(DELAY_AFTER_REBOOT_MS, _cts.Token);
			if (tftp_put_ok)
			{
				return ResultCodeType.OK;
			}
			return ResultCodeType.ERROR;

		}

		private ResultCodeType ConfirmHMIExecutionMode(ExecutionMode mode, bool using_old_bootloader, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			Log.DebugFormat("Confirming HMI execution mode {0}.", mode.ToString());
			return ConfirmExecutionMode(Device.HMI_DEVICE, mode, using_old_bootloader, progress, ct);
		}

		private ResultCodeType ConfirmCBExecutionMode(ExecutionMode mode, bool using_old_bootloader, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			Log.DebugFormat("Confirming CB execution mode {0}.", mode.ToString());
			return ConfirmExecutionMode(Device.CB_DEVICE, mode, using_old_bootloader, progress, ct);
		}

		/// <summary>
		/// Reads boot_mode and returns OK when it matches mode. When boot-loader mode is requested
		/// with the old boot-loader assumed, any reported mode is accepted; for example an UNKNOWN
		/// reading with the old flag set still confirms BOOTLOADER_MODE.
		/// </summary>
		private ResultCodeType ConfirmExecutionMode(Device device, ExecutionMode mode, bool using_old_bootloader, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			ExecutionMode execution_mode = GetExecutionMode(device, progress, ct);
			if (ct.IsCancellationRequested)
			{
				return ResultCodeType.ACTION_CANCELLED;
			}

			if (mode == execution_mode || (mode == ExecutionMode.BOOTLOADER_MODE & using_old_bootloader))
			{
				Log.InfoFormat("Confirmed execution mode {0} on {1}", mode.ToString(), device.ToString());
				return ResultCodeType.OK;
			}
			else
			{
				Log.WarnFormat("Failed to confirm execution mode {0}, executing mode={1}", mode.ToString(), execution_mode.ToString());
				return ResultCodeType.ERROR;
			}
		}

		/// <summary>
		/// Any device other than CB gets the HMI TFTP endpoint.
		/// </summary>
		private IPEndPoint GetServerEndPoint(Device device)
		{
			if (Device.CB_DEVICE == device)
			{
				IPEndPoint cb_server_ep = PSTX.TFTP_CB;
				Log.DebugFormat("CB server endpoint = {0}", cb_server_ep);
				return cb_server_ep;
			}

			IPEndPoint hmi_server_ep = PSTX.TFTP_HMI;
			Log.DebugFormat("HMI server endpoint = {0}", hmi_server_ep);

			return hmi_server_ep;
		}

		/// <summary>
		/// Downloads boot_mode from the PSTX root to a uniquely named temp file and maps its first
		/// line: application, bootloader or service. Any other text, a failed download, a cancel or
		/// an exception all give UNKNOWN_MODE, and the temp file is deleted in every case.
		/// </summary>
		private ExecutionMode GetExecutionMode(Device device, IProgress<ProgressInfo> progress, CancellationToken ct)
		{
			DateTime start_time = DateTime.Now;
			Log.DebugFormat("GetExecutionMode({0})", device.ToString());
			ExecutionMode mode = ExecutionMode.UNKNOWN_MODE;
			string temp_folder = Path.GetTempPath();
			string boot_mode_name_prefix = "mode_";
			string mode_file = temp_folder + boot_mode_name_prefix + Guid.NewGuid().ToString();

			try
			{
				ResultCodeType download_result = AttemptN(
					(int)MaxAttempts.DOWNLOAD, delegate (int _)
					{

						if (ct.IsCancellationRequested)
						{
							return ResultCodeType.ACTION_CANCELLED;
						}

						try
						{
							Download(device, mode_file, PSTX.ROOT_PATH_ON_PSTX + "/boot_mode");
							return ResultCodeType.OK;
						}
						catch (AggregateException e)
						{
							// TFTP errors inside the aggregate are logged and counted as an ERROR
							// attempt; any other inner exception is rethrown and ends in the outer
							// catch as UNKNOWN_MODE.
							e.Handle(delegate (Exception inner_exception)
							{
								if (inner_exception is TFTPException)
								{
									Log.WarnFormat("Error from tftp client is: {0}.", inner_exception.Message);
									return true;
								}
								return false;
							});
							return ResultCodeType.ERROR;
						}
						catch (TFTPException e)
						{
							Log.WarnFormat("Error from tftp client is: {0}.", e.Message);
							return ResultCodeType.ERROR;
						}

					}, "Action");

				if (download_result != ResultCodeType.OK)
				{
					Log.Warn("Failed to download /boot_mode.");
					return ExecutionMode.UNKNOWN_MODE;
				}

				using (StreamReader file = new StreamReader(mode_file))
				{
					string mode_string = file.ReadLine();
					if (mode_string == "application")
					{
						mode = ExecutionMode.APPLICATION_MODE;
					}
					else if (mode_string == "bootloader")
					{
						mode = ExecutionMode.BOOTLOADER_MODE;
					}
					else if (mode_string == "service")
					{
						mode = ExecutionMode.SERVICE_MODE;
					}
					else
					{
						Log.WarnFormat("Unable to map boot_mode string ({0}) to execution mode.", mode_string);
						mode = ExecutionMode.UNKNOWN_MODE;
					}
				}
			}
			catch (Exception e)
			{
				Log.Error("Exception when getting execution mode.", e);
			}
			finally
			{
				DeleteFileOrDirectory(mode_file);
			}

			Log.DebugFormat("returning {0} from GetExecutionMode().", mode.ToString());
			TimeSpan duration = DateTime.Now - start_time;
			// Reported on every call, so each mode check adds a timing line to the caller's
			// progress.
			progress.Report(new ProgressInfo(-1, string.Format("{0} get_execution_mode took {1:mm\\:ss}", device.ToString(), duration)));

			return mode;
		}

		/// <summary>
		/// Static backing field of UploadIsWorking; the watchdog lambda reads it directly.
		/// </summary>
		private static bool _upload_is_working;

		private enum Device
		{
			HMI_DEVICE,
			CB_DEVICE
		};

		/// <summary>
		/// The first three values come from the strings in the device's boot_mode file;
		/// UNKNOWN_MODE stands for a file that could not be read or mapped.
		/// </summary>
		private enum ExecutionMode
		{
			APPLICATION_MODE,
			BOOTLOADER_MODE,
			SERVICE_MODE,
			UNKNOWN_MODE
		}


		/// <summary>
		/// OK is 0 and failures are negative, but ACTION_CANCELLED is a positive 15, so callers
		/// compare against OK rather than testing the sign.
		/// </summary>
		public enum ResultCodeType
		{
			OK = 0,
			INVALID_ARGUMENT = -1,
			ACTION_DENIED = -2,
			FILE_NOT_FOUND = -3,
			DEVICE_NOT_CONNECTED = -4,
			NOT_INITIALIZED = -5,
			CAB_FILE_INVALID_SIGNATURE = -6,
			ERROR = -10,
			TIME_OUT = -11,
			HMI_NOT_IN_BOOT_MODE = -12,
			HMI_FIRMWARE_UPDATE_ERROR = -13,
			CB_FIRMWARE_UPDATE_ERROR = -14,
			FIRMWARE_UPDATE_ERROR = -15,
			HMI_UPLOAD_RESOURCE_FILES_ERROR = -16,
			HMI_REBOOT_ERROR = -17,
			HMI_ERROR = -18,
			CB_ERROR = -19,
			ACTION_CANCELLED = 15
		}

		/// <summary>
		/// Attempt counts for AttemptN; several members share the value 1. REBOOT_CB wraps
		/// RebootCB, which itself uses REBOOT, so the CB can get up to 2 × 1 reboot commands.
		/// </summary>
		private enum MaxAttempts
		{
			UPLOAD = 1,
			DOWNLOAD = 1,
			REBOOT = 1,
			REBOOT_CB = 2,
			FORMATTING = 1
		}
	}

}
