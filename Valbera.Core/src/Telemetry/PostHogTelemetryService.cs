using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;

using Valbera.Core.Activations;
using Valbera.Core.Properties;
using Valbera.Core.Settings;

namespace Valbera.Core.Telemetry
{
	/// <summary>
	/// Sends usage telemetry to PostHog over its capture API.
	///
	/// Events are put on a local queue file the moment they are tracked and sent from there in
	/// background batches. Every failure here is swallowed, so telemetry can never be felt by the
	/// person using the app.
	/// </summary>
	public class PostHogTelemetryService : ITelemetryService
	{
		/// <summary>
		/// How long the queue waits before it first sends.
		/// </summary>
		public static readonly TimeSpan SendDelay = TimeSpan.FromSeconds(3);

		/// <summary>
		/// The wait before a failed batch is tried again.
		/// </summary>
		public static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(60);

		public const int MaxQueued = 500;
		public const int BatchSize = 50;

		private readonly ISettingsService _settingsService;
		private readonly IActivationService _activationService;
		private readonly HttpClient _http;

		private readonly TelemetryQueue _queue;
		private readonly string _apiKey;
		private readonly string _ingestUrl;

		public PostHogTelemetryService(ISettingsService settingsService, IActivationService activationService)
		{
			_settingsService = settingsService;
			_activationService = activationService;

			// With either value empty the service is disabled: nothing is tracked, queued or
			// flushed.
			_apiKey = Resources.PostHogApiKey ?? string.Empty;
			_ingestUrl = (Resources.PostHogIngestUrl ?? string.Empty).TrimEnd('/');

			_http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

			// The queue file outlives the process, so events tracked in an earlier session are
			// sent by the first flush here.
			_queue = new TelemetryQueue(CoreUtils.ResolveFileInAppData("telemetry-queue.jsonl"), SendBatchAsync, SendDelay, RetryDelay, MaxQueued, BatchSize);

			if (Enabled)
			{
				_queue.ScheduleFlush();
			}
		}

		private bool Enabled => _apiKey.Length > 0 && _ingestUrl.Length > 0;

		public void TrackEvent(string eventName, TelemetryCategory telemetryCategory)
			=> TrackEvent(eventName, telemetryCategory, new TrackEventData());

		public void TrackEvent(string eventName, TelemetryCategory telemetryCategory, TrackEventData data)
		{
			if (!Enabled)
			{
				return;
			}

			try
			{
				var properties = BaseProperties(telemetryCategory, data.Properties);

				if (data.Metrics != null)
				{
					foreach (var (key, value) in data.Metrics)
					{
						// Metrics are written after the base properties, so a metric named like a
						// base key overwrites that key.
						properties[key] = value;
					}
				}

				if (data.PersonSet is { Count: > 0 })
				{
					properties["$set"] = data.PersonSet;
				}

				if (data.PersonSetOnce is { Count: > 0 })
				{
					properties["$set_once"] = data.PersonSetOnce;
				}

				// Each event becomes a finished JSON object on enqueue, so the batch body below
				// only joins strings.
				Enqueue(Serialise(eventName, properties));
			}
			catch
			{
				// Swallow
			}
		}

		public async Task CloseAsync()
		{
			if (!Enabled)
			{
				return;
			}

			try
			{
				// Give what is left one more pass before the app exits.
				await _queue.FlushAsync(2).ConfigureAwait(false);
			}
			catch
			{
				// Swallow
			}
		}

		private void Enqueue(string json) => _queue.Enqueue(json);

		private async Task<bool> SendBatchAsync(IReadOnlyList<string> batch)
		{
			// Batch items are already JSON and joined raw; only the key itself needs escaping.
			string body = "{\"api_key\":\"" + Escape(_apiKey)
				+ "\",\"historical_migration\":false,\"batch\":[" + string.Join(",", batch) + "]}";

			using var content = new StringContent(body, Encoding.UTF8, "application/json");
			var response = await _http.PostAsync(_ingestUrl + "/batch/", content).ConfigureAwait(false);

			// A non-success status reports failure so the queue can retry; an exception also
			// leaves this method.
			return response.IsSuccessStatusCode;
		}

		private Dictionary<string, object> BaseProperties(TelemetryCategory? category, IDictionary<string, string> properties)
		{
			var result = new Dictionary<string, object>();

			if (properties != null)
			{
				foreach (var (key, value) in properties)
				{
					result[key] = value;
				}
			}

			if (category.HasValue)
			{
				result["category"] = Enum.GetName(typeof(TelemetryCategory), category)?.ToLowerInvariant();
			}

			result["client_key"] = CoreUtils.ClientKey?.Value;
			result["client_architecture"] = CoreUtils.GetPlatform();
			result["machine_architecture"] = CoreUtils.GetMachineArchitecture();
			result["fingerprint"] = _settingsService.Current?.FingerPrint;

			// Null until the install is activated.
			result["activation_id"] = _activationService.Current?.ActivationId.ToString();

			result["version"] = Assembly.GetEntryAssembly()?.GetName().Version?.ToString();

			result["os_version"] = OsVersionLabel();

			// PostHog's own reserved platform keys.
			result["$os"] = PostHogOs();
			result["$os_version"] = ShortVersion(Environment.OSVersion.Version);

			result["$lib"] = "valbera-client";

			result["$lib_version"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString();

			return result;
		}

		/// <summary>
		/// The <c>os_version</c> to send: "macOS" with the short version on macOS, and what the runtime
		/// reports on any other OS.
		/// </summary>
		internal static string OsVersionLabel()
		{
			if (OperatingSystem.IsMacOS())
			{
				return "macOS " + ShortVersion(Environment.OSVersion.Version);
			}

			return Environment.OSVersion.ToString();
		}

		/// <summary>
		/// The <c>$os</c> PostHog expects: one of its reserved capitalised platform names. Null when the
		/// OS is unrecognised.
		/// </summary>
		internal static string PostHogOs()
		{
			if (OperatingSystem.IsWindows())
			{
				return "Windows";
			}

			if (OperatingSystem.IsMacOS())
			{
				return "Mac OS X";
			}

			return OperatingSystem.IsLinux() ? "Linux" : null;
		}

		internal static string ShortVersion(Version version)
		{
			if (version == null)
			{
				return null;
			}

			// A zero build is left off, so 14.0.0 gives "14.0" and 14.2.1 gives "14.2.1".
			return version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
		}

		private string Serialise(string eventName, Dictionary<string, object> properties)
		{
			var builder = new StringBuilder();

			builder.Append("{\"event\":\"").Append(Escape(eventName)).Append("\",");
			builder.Append("\"uuid\":\"").Append(Guid.NewGuid()).Append("\",");
			// Every event from this client shares the client key as distinct id; "unknown" stands
			// in when there is none.
			builder.Append("\"distinct_id\":\"").Append(Escape(CoreUtils.ClientKey?.Value ?? "unknown")).Append("\",");
			builder.Append("\"timestamp\":\"").Append(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)).Append("\",");
			builder.Append("\"properties\":");

			AppendObject(builder, properties);

			builder.Append('}');

			return builder.ToString();
		}

		internal static void AppendObject(StringBuilder builder, IEnumerable<KeyValuePair<string, object>> properties)
		{
			builder.Append('{');

			bool first = true;

			foreach (var (key, value) in properties)
			{
				// Null values are skipped entirely rather than written as JSON null.
				if (value == null)
				{
					continue;
				}

				if (!first)
				{
					builder.Append(',');
				}

				first = false;

				builder.Append('"').Append(Escape(key)).Append("\":");

				if (value is double d)
				{
					// Shortest form that reads back as the same number.
					builder.Append(d.ToString("R", CultureInfo.InvariantCulture));
				}
				else if (value is int i)
				{
					builder.Append(i.ToString(CultureInfo.InvariantCulture));
				}
				else if (value is bool b)
				{
					builder.Append(b ? "true" : "false");
				}
				else if (value is IEnumerable<KeyValuePair<string, object>> nested)
				{
					AppendObject(builder, nested);
				}
				else
				{
					// Any other type is written as an escaped string of its ToString.
					builder.Append('"').Append(Escape(value.ToString())).Append('"');
				}
			}

			builder.Append('}');
		}

		internal static string Escape(string value)
		{
			// Null and empty both give an empty string, so a null event name serialises as "".
			if (string.IsNullOrEmpty(value))
			{
				return string.Empty;
			}

			var builder = new StringBuilder(value.Length);

			foreach (char c in value)
			{
				switch (c)
				{
					case '"':
						builder.Append("\\\"");
						break;
					case '\\':
						builder.Append("\\\\");
						break;
					case '\n':
						builder.Append("\\n");
						break;
					case '\r':
						builder.Append("\\r");
						break;
					case '\t':
						builder.Append("\\t");
						break;
					default:
						// Remaining control characters carry nothing and would break the JSON.
						if (c >= ' ')
						{
							builder.Append(c);
						}
						break;
				}
			}

			return builder.ToString();
		}
	}
}
