/*
 * Base for view models: creates the activator outside design mode, tracks a busy flag through a
 * disposable handle, and runs setup only on first activation.
 */
using System;
using System.Reactive.Disposables;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels;

public partial class ViewModelBase : ReactiveObject, IActivatableViewModel
{
    private int _activated;

    public ViewModelActivator Activator { get; }

    [Reactive] public partial bool IsBusy { get; set; }

    protected ViewModelBase()
    {
        if (!Design.IsDesignMode)
        {
            Activator = new ViewModelActivator();
        }
    }

    public IDisposable SetBusy()
    {
        this.IsBusy = true;

        // Not reference-counted: disposing any handle clears IsBusy, even if another handle is
        // still held.
        return Disposable.Create(() => { this.IsBusy = false; });
    }

    protected void FirstActivated(Action<CompositeDisposable> block)
    {
        // The block runs on the first activation only, with that activation's disposables; later
        // activations register nothing.
        this.WhenActivated(disposable =>
        {
            if (_activated == 0)
            {
                _activated++;
                block(disposable);
            }
        });
    }
}
