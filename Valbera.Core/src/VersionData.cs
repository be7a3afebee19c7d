/*
 * Holds an offered version and its installer URL, and ranks it against the installed version by
 * the most significant part that rose: A for major, B minor, C build, D revision, otherwise
 * LessOrEqual.
 */
namespace Valbera.Core {
    public class VersionData {
        public Version Version { get; set; }
        public string Url { get; set; }

        public EnmMajorPartUpdated GetMajorPartUpdated()
            => GetMajorPartUpdated(CoreUtils.GetApplicationVersion());

        internal EnmMajorPartUpdated GetMajorPartUpdated(Version versionInstalled) {
            // A missing version on either side counts as no update.
            if (Version == null || versionInstalled == null) {
                return EnmMajorPartUpdated.LessOrEqual;
            }
            if (new Version(Version.Major, 0) > new Version(versionInstalled.Major, 0)) {
                return EnmMajorPartUpdated.A;
            }
            // Example: installed 2.3.1 and offered 2.4.0 have equal majors, then (2,4) > (2,3), so
            // the result is B.
            if (new Version(Version.Major, Version.Minor) > new Version(versionInstalled.Major, versionInstalled.Minor)) {
                return EnmMajorPartUpdated.B;
            }
            // An unset Build or Revision is -1, so it is clamped to 0; otherwise 2.3 would rank
            // below 2.3.0.
            if (new Version(Version.Major, Version.Minor, Math.Max(Version.Build, 0)) > new Version(versionInstalled.Major, versionInstalled.Minor, Math.Max(versionInstalled.Build, 0))) {
                return EnmMajorPartUpdated.C;
            }
            if (new Version(Version.Major, Version.Minor, Math.Max(Version.Build, 0), Math.Max(Version.Revision, 0)) > new Version(versionInstalled.Major, versionInstalled.Minor, Math.Max(versionInstalled.Build, 0), Math.Max(versionInstalled.Revision, 0))) {
                return EnmMajorPartUpdated.D;
            }
            return EnmMajorPartUpdated.LessOrEqual;
        }


        public override string ToString() {
            return (Version?.ToString() ?? "");
        }
    }
}
