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
    public partial class ManageListWindow : ReactiveChildWindow<ManageListWindowViewModel>
    {
        public ManageListWindow()
        {
            InitializeComponent();

            this.WhenActivated(disposables =>
            {
            });
        }
    }
}
