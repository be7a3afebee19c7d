/*
 * Keeps the machine fingerprint, the current license activation and a short debug history in the
 * application settings. The activation is stored encrypted in settings and copied to the
 * Software\Valbera key of the current user's registry. The getter uses that copy to restore the
 * activation when the settings hold none. A non-null set and every reset raise ActivationChanged,
 * and registry read and write failures are reported to Exceptionless instead of being thrown.
 */
using Valbera.Core.Debug;
using Valbera.Core.Properties;
using Valbera.Integration.Utils;
using Valbera.License.Client;
using Microsoft.Win32;
using System;
using System.Linq;
using Valbera.Analytics;
using Valbera.Utils.Settings;
using Exceptionless;

namespace Valbera.Core
{
	public static class SettingsHelper
	{
		/// <summary>
		/// The fingerprint is computed once per process. A stored value is reused; otherwise one is
		/// generated, falling back to FingerPrintFallback if generation throws, and it is kept
		/// encrypted in settings.
		/// </summary>
		public static Lazy<string> FingerPrint = new Lazy<string>(() =>
		{
			var fingerPrint = Settings.Default.EncryptedUserFingerPrint?.Value;
			
			if (fingerPrint == null)
			{
				try
				{
					fingerPrint = Valbera.Analytics.FingerPrint.Get();
					Settings.Default.EncryptedUserFingerPrint = new EncryptedSetting(fingerPrint);
				}
				catch (Exception)
				{
					fingerPrint = FingerPrintFallback.Get();
					Settings.Default.EncryptedUserFingerPrint = new EncryptedSetting(fingerPrint);
				}
			}
			
			return fingerPrint;
		});

		/// <summary>
		/// The empty default handler lets Invoke run when there are no subscribers.
		/// </summary>
		public static event EventHandler ActivationChanged = (sender, e) => { };

		public static bool IsActivated()
		{
			return (SettingsHelper.Activation != null);
		}

		public static Activation Activation
		{
			get
			{
				// Each read deserializes anew, so callers get a separate object every time; a copy
				// restored from the registry is saved into settings so that later reads skip the
				// registry.
				if (Settings.Default.EncryptedActivation?.Value == null)
				{
					var res = _GetActivationFromRegistry("EncryptedActivation");
					if (res != null)
					{
						Settings.Default.EncryptedActivation = res;
						Settings.Default.Save();
					}
					else
					{
						return null;
					}
				}
				
				return Settings.Default.EncryptedActivation.Value.Deserialize<Activation>();
			}
			set
			{
				// Null is ignored here, and clearing goes through ResetActivation. Settings are
				// saved before the registry copy is made from them.
				if (value != null)
				{
					Settings.Default.EncryptedActivation = new EncryptedSetting(value.Serialize());
					Settings.Default.Save();
					
					_SaveActivationToRegistry("EncryptedActivation", Settings.Default.EncryptedActivation);

					ActivationChanged.Invoke(null, EventArgs.Empty);
				}
			}
		}

		public static void ResetActivation()
		{
			// A serialized null replaces the activation instead of removing the setting, and the
			// registry copy is deleted so the getter cannot restore it.
			Settings.Default.EncryptedActivation = new EncryptedSetting(((Activation)null).Serialize());
			Settings.Default.Save();

			var key = Registry.CurrentUser.OpenSubKey(_GetAppSettingsSubKey(), RegistryKeyPermissionCheck.ReadWriteSubTree);
			try
			{
				// Errors such as a missing value are swallowed so that the event below still
				// fires.
				key?.DeleteValue("EncryptedActivation");
			}
			catch (Exception)
			{
				// ignored
			}

			ActivationChanged.Invoke(null, EventArgs.Empty);
		}

		private static void _SaveActivationToRegistry(string name, EncryptedSetting setting)
		{
			try
			{
				var settingSerialized = System.ComponentModel.TypeDescriptor.GetConverter(setting).ConvertTo(setting, typeof(string))?.ToString();

				var key = Registry.CurrentUser.OpenSubKey(_GetAppSettingsSubKey(), RegistryKeyPermissionCheck.ReadWriteSubTree);
				if (key == null)
				{
					key = Registry.CurrentUser.CreateSubKey(_GetAppSettingsSubKey(), RegistryKeyPermissionCheck.ReadWriteSubTree);
				}

				key?.SetValue(name, settingSerialized);
			}
			catch (Exception e)
			{
				e.ToExceptionless().Submit();
			}
		}

		private static EncryptedSetting _GetActivationFromRegistry(string name)
		{
			EncryptedSetting res = null;

			try
			{
				// The EncryptedSetting type is located among the loaded assemblies to get its type
				// converter, the counterpart of the string conversion used when saving.
				var encSettingType = AppDomain.CurrentDomain.GetAssemblies()
					.FirstOrDefault(o => o.FullName.Contains("Valbera.Utils"))
					?.GetType("Valbera.Utils.Settings.EncryptedSetting");

				var key = Registry.CurrentUser.OpenSubKey(_GetAppSettingsSubKey(), RegistryKeyPermissionCheck.ReadWriteSubTree);
				var value = key?.GetValue(name);
				if (value != null)
				{
					res = System.ComponentModel.TypeDescriptor.GetConverter(encSettingType).ConvertFrom(value) as EncryptedSetting;
				}
			}
			catch (Exception e)
			{
				e.ToExceptionless().Submit();
			}

			return res;
		}

		private static string _GetAppSettingsSubKey()
		{
			return @"Software\Valbera";
		}

		public static void StoreDebugHistory(HistoryRecord historyRecord)
		{
			var historySetting = Settings.Default.DebugHistory ?? (new HistorySetting());

			var lastRecord = historySetting.Records.LastOrDefault();
			// Files are compared in order, so the same files in a different order count as a new
			// run.
			if (lastRecord != null && lastRecord.Command == historyRecord.Command && lastRecord.Files.SequenceEqual(historyRecord.Files))
			{
				//Ignore run with the same command and files as previous
				return;
			}

			//Limit to 10 saved runs
			var preserve = 10;
			if (historySetting.Records.Count > preserve)
			{
				// The oldest records are removed first, because the list is kept in insertion
				// order.
				historySetting.Records.RemoveRange(0, historySetting.Records.Count - preserve);
			}

			historySetting.Records.Add(historyRecord);

			Settings.Default.DebugHistory = historySetting;
			Settings.Default.Save();

			//Reload settings, otherwise the next log will wrongly update the list of history records
			Settings.Default.Reload();
		}
	}
}
