/*
 * Sends Application Insights telemetry through one TelemetryClient per process. The client is
 * created on first use with a random session id, the entry assembly version, the OS version and
 * the client key as user id. Events and page views are tagged with the client key, fingerprint and
 * activation id so they can be tied to a machine, and Close flushes whatever is still buffered
 * before the process exits.
 */
using Valbera.API;
using Valbera.Core.Properties;
using Valbera.Utils;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Valbera.Core
{
    public sealed class InsightsHelper
	{
		private static readonly Lazy<TelemetryClient> lazy = new Lazy<TelemetryClient>(() =>
		{
			TelemetryConfiguration config = TelemetryConfiguration.CreateDefault();

			// The test flag is read only once, when the client is built, so a later activation
			// change does not switch developer mode.
			if (SettingsHelper.Activation?.IsTest ?? false)
			{
				config.TelemetryChannel.DeveloperMode = true;
			}

			return new TelemetryClient(config)
			{
				InstrumentationKey = Resources.AppInsightsInstrumentationKey,
				Context = {
					Session = { Id = Guid.NewGuid().ToString() },
					Component = {
						Version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version.ToString()
					},
					Device = { OperatingSystem = Environment.OSVersion.ToString() },
					User = { Id = CoreUtils.ClientKey.Value },
				}				
			};
		});

		private static TelemetryClient Client
		{
			get { return lazy.Value; }
		}

		public static void TrackEvent(string eventName, TelemetryCategory telemetryCategory, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
		{
			properties = properties ?? (new Dictionary<string, string>() as IDictionary<string, string>);
			metrics = metrics ?? (new Dictionary<string, double>() as IDictionary<string, double>);

			// An undefined enum value gives a null category, because Enum.GetName returns null for
			// it.
			properties.AddIfNotExists("Category", Enum.GetName(typeof(TelemetryCategory), telemetryCategory)?.ToLower());
			properties.AddIfNotExists("ClientKey", CoreUtils.ClientKey.Value);
			properties.AddIfNotExists("Fingerprint", SettingsHelper.FingerPrint.Value);
			// ActivationId is null when nothing is activated.
			properties.AddIfNotExists("ActivationId", SettingsHelper.Activation?.ActivationId.ToString());
			
			Client.TrackEvent(eventName, properties, metrics);
		}

		public static void TrackPageView(string pagePath)
		{
			var pagViewTelemetry = new PageViewTelemetry
			{
				Name = pagePath,
			};
			
			pagViewTelemetry.Properties.AddIfNotExists("ClientKey", CoreUtils.ClientKey.Value);
			pagViewTelemetry.Properties.AddIfNotExists("Fingerprint", SettingsHelper.FingerPrint.Value);
			pagViewTelemetry.Properties.AddIfNotExists("ActivationId", SettingsHelper.Activation?.ActivationId.ToString());

			Client.TrackPageView(pagViewTelemetry);
		}

		public static void Close()
		{
			// Reading Client here creates the client if nothing has been tracked yet.
			if(Client != null)
			{
				Client.Flush();

				//Ensure flush
				Thread.Sleep(1000);
			}
		}
	}
}
