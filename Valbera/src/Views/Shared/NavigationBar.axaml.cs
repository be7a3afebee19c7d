using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Styling;
using Valbera.Localization;
using Valbera.Theme.Helpers;

namespace Valbera.Views.Shared;

using System.Windows.Input;

public partial class NavigationBar : ContentControl
{
    public static readonly DirectProperty<NavigationBar, ICommand?> BackCommandProperty =
        AvaloniaProperty.RegisterDirect<NavigationBar, ICommand?>(nameof(BackCommand),
            o => o.BackCommand, (o, v) => o.BackCommand = v);

    private ICommand? _backCommand;

    public ICommand? BackCommand
    {
        get => _backCommand;
        set => SetAndRaise(BackCommandProperty, ref _backCommand, value);
    }

    public NavigationBar()
    {
        InitializeComponent();
    }
}
