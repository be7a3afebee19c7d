/*
 * States of the settings account view, starting with Loading.
 */
namespace Valbera.ViewModels.Settings;

public enum SettingsAccountViewState
{
    Loading,
    Anonymous,
    Credits,
    Product,
    Subscription
}
