// Stand-in for the WiX cabinet classes (Microsoft.Deployment.Compression: ArchiveInfo, and .Cab:
// CabInfo), which unpack through the Windows cabinet API. A cabinet here is a file whose Unpack
// hands on to Debian's gcab.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;

namespace Microsoft.Deployment.Compression
{
    [Serializable]
    public abstract class ArchiveInfo : FileSystemInfo
    {
        protected ArchiveInfo(string path)
        {
            OriginalPath = path;
            FullPath = Path.GetFullPath(path);
        }

        protected ArchiveInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override string Name
        {
            get { return Path.GetFileName(FullPath); }
        }

        public override bool Exists
        {
            get { return File.Exists(FullPath); }
        }

        public override void Delete()
        {
            File.Delete(FullPath);
        }

        /// <summary> Extracts every file of the archive into destDirectory, which is made if needed. </summary>
        public abstract void Unpack(string destDirectory);
    }
}

namespace Microsoft.Deployment.Compression.Cab
{
    [Serializable]
    public class CabInfo : ArchiveInfo
    {
        public CabInfo(string path)
            : base(path)
        {
        }

        protected CabInfo(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        public override void Unpack(string destDirectory)
        {
            var gcab = new ProcessStartInfo("gcab", string.Format("-x -C {0} {1}", Quote(destDirectory), Quote(FullPath)))
            {
                UseShellExecute = false,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(gcab))
            {
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    throw new IOException(string.Format("Cannot unpack {0}: {1}", FullPath, error.Trim()));
                }
            }
        }

        static string Quote(string argument)
        {
            return "\"" + argument.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
