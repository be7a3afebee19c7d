/*
 * Classifies the run as container or CI, as having a desktop, or as throwaway, using environment
 * variables, marker files and the operating system. The lookups can be injected through the
 * constructor; Current is a settable shared instance.
 */
using System.Text.Json;

namespace Valbera.CLI
{
	public sealed class RunEnvironment
	{
		public enum OperatingSystemKind
		{
			Windows,
			MacOs,
			Linux
		}

		public static readonly string[] ContainerFiles = new string[2] { "/.dockerenv", "/run/.containerenv" };

		public static readonly string[] CiVariables = new string[13]
		{
			"GITHUB_ACTIONS", "GITLAB_CI", "BUILDKITE", "TF_BUILD", "JENKINS_URL", "CIRCLECI", "TEAMCITY_VERSION", "BITBUCKET_BUILD_NUMBER", "KUBERNETES_SERVICE_HOST", "CODESPACES", "REMOTE_CONTAINERS", "CLAUDE_CODE_REMOTE", "container"
		};

		public static RunEnvironment Current { get; set; } = new RunEnvironment();


		private readonly Func<string, string> _environment;

		private readonly Func<string, bool> _fileExists;

		private readonly OperatingSystemKind _os;

		/// <summary>
		/// Null arguments fall back to the real environment, File.Exists and the running system;
		/// any system that is neither Windows nor macOS is treated as Linux.
		/// </summary>
		public RunEnvironment(Func<string, string> environment = null, Func<string, bool> fileExists = null, OperatingSystemKind? os = null)
		{
			 _environment =  environment ?? Environment.GetEnvironmentVariable;
			 _fileExists = fileExists ?? File.Exists;
			 _os = os ?? (OperatingSystem.IsWindows() ? OperatingSystemKind.Windows : (OperatingSystem.IsMacOS() ? OperatingSystemKind.MacOs : OperatingSystemKind.Linux));
		}

		private bool Set(string name)
		{
			return !string.IsNullOrWhiteSpace(_environment(name));
		}

		/// <summary>
		/// The CI variable counts unless it is empty, "0" or "false". Any listed variable counts
		/// when non-blank. Marker files are checked only off Windows.
		/// </summary>
		public bool IsContainerOrCi
		{
			get
			{
				string ci = _environment("CI")?.Trim();
				if (!string.IsNullOrEmpty(ci) && ci != "0" && !ci.Equals("false", StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
				if (CiVariables.Any(Set))
				{
					return true;
				}
				if (_os != OperatingSystemKind.Windows && ContainerFiles.Any((string f) => SafeExists(f)))
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Lookup failures count as absent.
		/// </summary>
		private bool SafeExists(string path)
		{
			try
			{
				return _fileExists(path);
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Windows always qualifies, macOS unless an SSH variable is set, and Linux only with a
		/// display variable. Container or CI overrides all three to false.
		/// </summary>
		public bool HasDesktop
		{
			get
			{
				bool result = ((_os == OperatingSystemKind.Windows) ? true : ((_os == OperatingSystemKind.MacOs) ? (!Set("SSH_CONNECTION") && !Set("SSH_TTY")) : (Set("DISPLAY") || Set("WAYLAND_DISPLAY"))));
				if (result && !IsContainerOrCi)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// Container or CI is always throwaway; otherwise only Linux without a display is, so
		/// Windows and macOS outside CI never are.
		/// </summary>
		public bool IsThrowaway
		{
			get
			{
				if (!IsContainerOrCi)
				{
					if (_os == OperatingSystemKind.Linux)
					{
						return !HasDesktop;
					}
					return false;
				}
				return true;
			}
		}
	}
}
