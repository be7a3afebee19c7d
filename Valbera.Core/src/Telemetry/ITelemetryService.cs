using System.Collections.Generic;
using System.Threading.Tasks;

namespace Valbera.Core.Telemetry
{
	public interface ITelemetryService
	{
		void TrackEvent(string eventName, TelemetryCategory telemetryCategory);
		void TrackEvent(string eventName, TelemetryCategory telemetryCategory, TrackEventData args);
		Task CloseAsync();

		/// <summary>
		/// Default method on the interface, so implementers only need the TrackEventData overload.
		/// </summary>
		public void TrackEvent(string eventName, TelemetryCategory telemetryCategory, IDictionary<string, string> properties, IDictionary<string, double> metrics = null)
			=> TrackEvent(eventName, telemetryCategory, new TrackEventData
			{
				Metrics = metrics,
				Properties = properties
			});
	}

	public class TrackEventData
	{
		public string Label { get; init; }
		/// <summary>
		/// Properties and Metrics go into one properties object, so a metric with the same key
		/// overwrites a property.
		/// </summary>
		public IDictionary<string, string> Properties { get; init; }
		public IDictionary<string, double> Metrics { get; init; }

		/// <summary>
		/// PostHog person properties written on every capture of this event.
		/// </summary>
		public IDictionary<string, object> PersonSet { get; init; }

		/// <summary>
		/// PostHog person properties written only when the person has none yet.
		/// </summary>
		public IDictionary<string, object> PersonSetOnce { get; init; }
	}
}
