namespace Valbera.Splash;

/// <summary>
/// A splash shown while the application starts, drawn without the UI toolkit.
/// </summary>
internal interface ISplashWindow
{
    void Show();

    void Close();
}
