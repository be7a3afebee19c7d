/*
 * Sections of the settings screen.
 */
namespace Valbera.ViewModels.Settings;

public enum SettingsSection
{
    Account,
    Automation,
    Updates,
    Privacy
}
