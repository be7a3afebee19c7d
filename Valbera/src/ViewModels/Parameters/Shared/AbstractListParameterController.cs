/*
 * Drives list-style parameters that have a fixed set of items. Reset and ReadValues update the
 * parameter first, then RefreshItems builds the item view models, filters them by show-if
 * expression and derives the selection from the parameter value. User selections flow back through
 * OnModelPropertyChanged, while _refreshing stops the refresh's own selection changes from flowing
 * back.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Valbera.Core.Plugins.Manifests.Parameters;
using Valbera.Core.Plugins.Manifests.Parameters.Shared;
using Valbera.Integration;
using Valbera.Utils;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Shared;

public abstract class AbstractListParameterController<TParameter, TViewModel> : AbstractParameterController<TParameter, TViewModel>
    where TParameter : ListParameter<IListParameterItem>
    where TViewModel : ListParameterViewModel<ListParameterItemViewModel>
{
    // Maps the IListParameterItem instances found in the parameter to their item view models.
    private Map<IListParameterItem, ListParameterItemViewModel>? _itemsMap;

    // Guards OnModelPropertyChanged while the items are being (re)built.
    private bool _refreshing;

    protected AbstractListParameterController(TParameter parameter, TViewModel model) : base(parameter, model)
    {
    }

    private bool CanRefresh()
    {
        // When no item has a show-if expression the visible list cannot change, so it is built
        // only once.
        return Parameter.Items.Any(e => e.ShowIfExpression != null);
    }

    // Rebuilds the view model items from the parameter items and restores the selected item.
    private void RefreshItems(Func<string, bool> showIfEvaluator)
    {
        _refreshing = true;

        // Built on the first refresh only, so later lookups map to the same view models. An empty
        // title falls back to the Id.
        _itemsMap ??= Parameter.Items.ToMap(item => new ListParameterItemViewModel
        {
            Id = item.Id,
            Title = !string.IsNullOrEmpty(item.Title) ? item.Title : item.Id.ToString(),
            Subtitle = item.Subtitle,
            HelpTooltip = item.HelpTooltip,
            ShowIfExpression = item.ShowIfExpression,
        });

        if (Model.Items == null || CanRefresh())
        {
            // Cleared first so the selection never points outside the new list.
            this.Model.SelectedItem = null;
            this.Model.Items = new ObservableCollection<ListParameterItemViewModel>(
                _itemsMap.Forward.Where(e => string.IsNullOrEmpty(e.ShowIfExpression) || showIfEvaluator(e.ShowIfExpression)));
        }

        var selectedItem = Parameter.Value != null ? _itemsMap.Forward[Parameter.Value] : null;
        // If the value's item is hidden, this picks a visible item with the same Id ignoring case,
        // else the first visible one, else none. The choice is written to the parameter without
        // calling OnValueChanged.
        if (Parameter.Value != null && selectedItem != null && !Model.Items.Contains(selectedItem))
        {
            var item = Model.Items.FirstOrDefault(e =>
                           e.Id.ToLower() == Parameter.Value.Id.ToLower()) ??
                       Model.Items.FirstOrDefault();
            this.Model.SelectedItem = item;
            Parameter.Value = item != null ? _itemsMap.Reverse[item] : null;
        }
        else
        {
            this.Model.SelectedItem = selectedItem;
        }

        _refreshing = false;
    }

    public override void Reset(ParameterModel model, string[] fileTypes, int fileCount, Func<string, bool> showIfEvaluator)
    {
        Parameter.Reset(model, fileTypes, fileCount);
        RefreshItems(showIfEvaluator);
    }

    public override void ReadValues(ParameterModel model, Func<string, bool> showIfEvaluator)
    {
        Parameter.ReadValues(model);
        RefreshItems(showIfEvaluator);
    }

    /// <summary>
    /// Empty because RefreshItems does the syncing.
    /// </summary>
    internal override void SyncModel()
    {
    }

    public override void OnModelPropertyChanged(string property)
    {
        if (property == nameof(ListParameterViewModel<ListParameterItemViewModel>.SelectedItem) && !_refreshing)
        {
            // Relies on RefreshItems having built _itemsMap. Clearing the selection reports a null
            // Id and a null model.
            Parameter.Value = Model.SelectedItem != null ? _itemsMap!.Reverse[Model.SelectedItem] : null;
            OnValueChanged(Parameter.Value?.Id, Parameter.Value?.Model);
        }
    }
}
