/*
 * Base view model for list parameters. The controller replaces Items on refresh and sets
 * SelectedItem, and both properties raise change notifications so the view and the controller see
 * updates.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Valbera.Core.Plugins.Manifests.Parameters.Shared;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Shared;

public partial class ListParameterViewModel<TItem> : ParameterViewModel
    where TItem : ListParameterItemViewModel
{
    protected ListParameterViewModel(ListParameter<IListParameterItem> parameter) : base(parameter)
    {
    }

    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial ObservableCollection<TItem> Items { get; set; }
    
    [SuppressMessage("ReSharper", "PartialMethodWithSinglePart")]
    [Reactive]
    public partial TItem? SelectedItem { get; set; }
}
