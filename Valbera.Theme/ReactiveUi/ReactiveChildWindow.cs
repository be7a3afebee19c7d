using Avalonia.Controls;
using ReactiveUI.Avalonia;

namespace Valbera.Theme.ReactiveUi;

/// <summary>
/// A reactive window opened over another window (settings, about, input dialogs): it starts
/// centred on its owner and stays out of the task bar.
/// </summary>
public class ReactiveChildWindow<TViewModel> : ReactiveWindow<TViewModel> where TViewModel : class
{
    public ReactiveChildWindow()
    {
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
    }

    protected override Type StyleKeyOverride => typeof(Window);
}
