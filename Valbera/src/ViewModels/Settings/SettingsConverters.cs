/*
 * Holds static value converters that the settings views bind to.
 */
using Avalonia.Data.Converters;

namespace Valbera.ViewModels.Settings;

public static class SettingsConverters
{
    #region Visiblilty Converters

    /// <summary>
    /// Returns true for the Credits, Product and Subscription states and false for every other
    /// state, such as Anonymous or Loading.
    /// </summary>
    public static readonly IValueConverter IsSignedIn = new FuncValueConverter<SettingsAccountViewState, bool>(e =>
        e == SettingsAccountViewState.Credits ||
        e == SettingsAccountViewState.Product ||
        e == SettingsAccountViewState.Subscription
    );

    #endregion
}
