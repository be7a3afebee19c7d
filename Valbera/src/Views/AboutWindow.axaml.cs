/*
 * About dialog that closes when CloseCommand fires and reveals debug info when the logo is clicked
 * while left Ctrl is held, with the Ctrl state tracked by the key handlers.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using Avalonia.Input;
using Valbera.Theme.ReactiveUi;
using Valbera.ViewModels.About;
using ReactiveUI;

namespace Valbera.Views
{
    public partial class AboutWindow : ReactiveChildWindow<AboutWindowViewModel> {
		private bool _leftCtrlKeyIsPressed;

		public AboutWindow()
		{
			this.InitializeComponent();

			this.WhenActivated(disposables =>
			{
				// The subscription is disposed when the window deactivates.
				ViewModel.CloseCommand.Subscribe(_ => Close()).DisposeWith(disposables);
			});
		}

		private void Logo_OnPointerPressed(object? sender, PointerPressedEventArgs e) {
			if (_leftCtrlKeyIsPressed && ViewModel is not null) {
				ViewModel.ShowDebugInfo = true;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e) {
			base.OnKeyDown(e);
			if(e.Key is Key.LeftCtrl) {
				_leftCtrlKeyIsPressed = true;
			}
		}

		/// <summary>
		/// Releasing any key clears the flag, not only left Ctrl.
		/// </summary>
		protected override void OnKeyUp(KeyEventArgs e) {
			_leftCtrlKeyIsPressed = false;
		}
	}
}
