#pragma warning disable IDE0051
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Markup.Xaml;
using ReactiveUI;
using Valbera.Settings.ViewModels;
using Valbera.Theme.ReactiveUi;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Settings
{
    public class ManageListWindow : ReactiveChildWindow<ManageListWindowViewModel>
    {
        public ManageListWindow()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
            });
        }

        [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
