/*
 * Base for reactive windows that shows a wait cursor while the view model's IsBusy is true. On
 * each activation it subscribes to IsBusy and turns each value into the window cursor. The
 * subscription is disposed when the window deactivates.
 */
using System;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using Avalonia.Input;
using Valbera.ViewModels;
using ReactiveUI;
using ReactiveUI.Avalonia;

namespace Valbera.Views
{
    public abstract class BaseWindow<T> : ReactiveWindow<T> where T : ViewModelBase
    {
        /// <summary>
        /// Static per closed T, so windows of the same view model type share it; it is created on
        /// the first busy state and reused after that.
        /// </summary>
        private static Cursor? _waitCursor;

        protected BaseWindow() => this.WhenActivated(SubscribeBaseWindowActivate); //Automatically Run subscribe until disposed

        private void UpdateCursor(bool show) {
            Cursor = show ? _waitCursor ?? (_waitCursor = new Cursor(StandardCursorType.Wait)) : Cursor.Default;
        }

        private void SubscribeBaseWindowActivate(CompositeDisposable disposable)
        {
            ViewModelBase viewModel = ViewModel;
            viewModel
                .WhenAnyValue(x => x.IsBusy)
                .Do(UpdateCursor)
                .Subscribe()
                .DisposeWith(disposable);
        }
    }
}
