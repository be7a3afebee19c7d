/*
 * Lets loaded client settings be adjusted in place; by default it does nothing.
 */
namespace Valbera.Core.Settings;

public interface ISettingsUpgrader
{
	void UpgradeSettings(Storage.Models.ClientSettings clientSettings) { }
}
