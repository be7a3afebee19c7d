using System;
using System.Linq;
using Valbera.Core;
using Valbera.Integration;

namespace Valbera
{
    public class ProgramArgs
    {
        /// <summary>
        /// The raw command-line tokens as given; ArgsJoined rebuilds a single string from them for
        /// display or logging.
        /// </summary>
        internal System.String[] Args { get; set; }

        /// <summary>
        /// May be a single file system path
        /// may be null.
        /// may be /*
        /// </summary>
        public System.String[] InputPatterns { get; set; }

        public Boolean ShowInViewer { get; set; }

        public String LoadPlugin { get; set; }

        public Boolean SuppressUpdate { get; set; }

        /// <summary>
        /// Optional UI overrides; null means the caller chooses its own default.
        /// </summary>
        public double? UiScale { get; set; }
        public int? UiWidth { get; set; }
        public int? UiHeight { get; set; }

        /// <summary>
        /// Force processing to use the cloud rather than the local engine.
        /// </summary>
        public bool ForceCloud { get; set; }

        public Boolean Run { get; set; }

        public Boolean RunInAgent { get; set; }

        /// <summary>
        /// When set, the caller is expected to skip the single-instance check, so more than one
        /// process can run.
        /// </summary>
        public Boolean AllowMultipleInstance { get; set; }

        public Boolean NoSplash { get; set; }

        public String MetaUrl { get; set; }

        public String LicenseUrl { get; set; }

        public String RecipePath { get; set; }

        public String Command { get; set; }

        public String Subcommand { get; set; }

        /// <summary>
        /// The output settings have internal setters, so only the assembly's own argument parsing
        /// can set them.
        /// </summary>
        public String OutputPathTemplate { get; internal set; }

        public String OutputDirectory { get; internal set; }

        public OutputFileNameConflictStrategies OutputFileNameConflictStrategy { get; internal set; }

        public String LogFile { get; internal set; }

        public Boolean ExitWhenFinished { get; set; }

        /// <summary>
        /// Joins with single spaces and no quoting, so arguments that contain spaces cannot be told
        /// apart again. Returns "" when Args is null.
        /// </summary>
        public String ArgsJoined
        {
            get
            {
                if (Args == null) return "";
                return String.Join(" ", this.Args);
            }
        }

        /// <summary>
        /// Internal/debug option.
        /// </summary>
        public Int32? DebugBannerId { get; set; }

        /// <summary>
        /// The directory relative paths in <see cref="InputPatterns"/> resolve against — the shell's
        /// current directory, not necessarily where Valbera itself was launched from.
        /// </summary>
        public String WorkingDirectory { get; set; }

        #region remote automation driver

        /// <summary>A Valbera .blueprint to load.</summary>
        public String BlueprintPath { get; set; }

        /// <summary>Internal: the driver server port.</summary>
        public Int32? DriverPort { get; set; }

        public Boolean DriverShow { get; set; }

        /// <summary>
        /// Run driver instances against the real clipboard instead of the in-memory one.
        /// </summary>
        public Boolean DriverRealClipboard { get; set; }

        /// <summary>
        /// File the driver server's log is appended to.
        /// </summary>
        public String DriverLog { get; set; }

        #endregion

        /// <summary>
        /// Paths for document-viewer mode. Empty means the viewer's open-file placeholder.
        /// </summary>
        public String[] ViewerFiles { get; set; }
    }
}
