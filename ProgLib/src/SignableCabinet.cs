using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Serialization;
using System.IO;
using System.Diagnostics;

using Microsoft.Deployment.Compression.Cab;

using log4net;

namespace DRAVEVIO.NordeNo.ProgLib
{
    /// <summary>
    /// Cabinet file that can be unpacked and whose signature is checked with signtool.exe, found in
    /// an External Dependencies folder beside this assembly.
    /// </summary>
    public class SignableCabinet:CabInfo
    {
        private static ILog _logger;
        private static ILog Log
        {
            get
            {
                // The logger is created on first use. Inside this getter, GetCurrentMethod returns
                // the getter itself, so DeclaringType is this class.
                if (_logger == null)
                {
                    _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                }

                return _logger;
            }
        }

        #region ctors

        public SignableCabinet(string filePath)
            : base(filePath)
        {

        }

        /// <summary>
        /// Deserialization constructor passed through to the serializable CabInfo base.
        /// </summary>
        protected SignableCabinet(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// Unpacks the current cab file to a specified dest folder location.
        /// </summary>
		/// <param name="destFolder">destination folder.</param>
        public void UnpackCabinet(string destFolder)
        {
            Unpack(destFolder);
        }

        private const string SIGNTOOL_PATH = @"External Dependencies\signtool.exe";

		/// <summary>
		/// Returns the directory of the executing assembly.
		/// </summary>
		private static string GetExecutingDirectoryName()
		{
			// The path comes from the assembly location, not the working directory, so the
			// relative signtool path resolves wherever the process was started.
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}

        /// <summary>
        /// Verifies a cab file against the signing signature.
        /// </summary>
        /// <param name="useDemoSignature">Whether to use the demo signature for verification.</param>
        public bool VerifyCabinet(CancellationToken ct, bool useDemoSignature = false)
        {
           try
            {
                string DRAVEVIO_Issuer = null;
                string DRAVEVIO_AltIssuer = null;

                // Standard output is redirected so the verbose verify report can be searched for
                // the success line and the issuer.
                Process p = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true,
                        FileName = Path.Combine(GetExecutingDirectoryName(), SIGNTOOL_PATH)
                    }
                };

				Log.DebugFormat("signtool path is [{0}]", p.StartInfo.FileName);

				// Demo mode adds /r to require the named test root. Both issuer strings are set to
				// the test issuer, so either match means that one.
				if (useDemoSignature)
				{
                    p.StartInfo.Arguments = @"verify /v /pa /r ""DRAVEVIO Test Root CA 2"" """ + OriginalPath + @"""";
					DRAVEVIO_Issuer = "Issued to: DRAVEVIO Test (DRAVEVIO internal use only)";
                    DRAVEVIO_AltIssuer = DRAVEVIO_Issuer;
				}
				else
				{
					// In production, either of the two issuer names is accepted.
					p.StartInfo.Arguments = string.Format("verify /v /pa \"{0}\"", OriginalPath);
					DRAVEVIO_Issuer = "Issued to: DRAVEVIO Technology Ltd.";
					DRAVEVIO_AltIssuer = "Issued to: DRAVEVIO Industrial Group Ltd";
				}

                p.Start();

				// The output is read to the end before waiting for exit, so signtool cannot stall
				// on a full output pipe.
				string output = p.StandardOutput.ReadToEnd();

                TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
                p.EnableRaisingEvents = true;
                p.Exited += (sender,args) => 
                { 
                    tcs.TrySetResult(null);
                };
                // signtool has often exited before the handler is attached, and then no event comes.
                if (p.HasExited)
                {
                    tcs.TrySetResult(null);
                }

                // None can never be cancelled, so no callback is registered for it. With a real
                // token, cancelling makes the Wait below throw, and the catch turns that into a
                // failed check; a cancel after the check leaves the completed source as it is.
                if(ct != CancellationToken.None)
                {
                    ct.Register(() => tcs.TrySetCanceled());
                }

                tcs.Task.Wait(ct);

				// String to be found if success
				string success = "Successfully verified";

                // The success line and a known issuer must both appear. A valid signature from any
                // other issuer is rejected.
                if (output.Contains(success) && (output.Contains(DRAVEVIO_Issuer) || output.Contains(DRAVEVIO_AltIssuer)))
				{
					Log.InfoFormat("Verified signature on {0}.", OriginalPath);
					return true;
				}
                
                Log.InfoFormat("Invalid signature on {0}.", OriginalPath);
			    return false;
			}
            catch(Exception ex)
            {
				Log.ErrorFormat("Exception in VerifyCabinet: {0}", ex.Message);
				Log.ErrorFormat("signtool path is [{0}]", Path.Combine(GetExecutingDirectoryName(), SIGNTOOL_PATH));
				return false;
			}
        }
    }
}
