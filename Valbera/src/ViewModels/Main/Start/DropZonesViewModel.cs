/*
 * Holds the state behind a drop zone: the input files, their count and extensions, a skill count
 * and up to three suggestion items. Every constructor first runs the parameterless one, which
 * resolves the InputController from the Splat locator outside design mode. The header text is
 * derived reactively from FileCount, SkillCount and FileExtensions, InitAsync fills
 * Recommendations from the controller, and Clone carries recommendations and skill count over to a
 * new input list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using ReactiveUI;
using ReactiveUI.SourceGenerators;
using Valbera.Theme.Controls.SuggestionControl;
using Valbera.Utils;
using Valbera.ViewModels.Input;
using Serilog;
using Avalonia;
using Splat;

namespace Valbera.ViewModels.Main.Start;

public partial class DropZonesViewModel : ViewModelBase
{
    [ObservableAsProperty]
    public partial string? DropHereText { get; }

    [Reactive]
    public partial ObservableCollection<SuggestionItem> Recommendations { get; set; } = new();

    [Reactive] public partial int FileCount { get; set; } = 0;
    [Reactive] public partial int SkillCount { get; set; } = 0;
    [Reactive] public partial string[]? FileExtensions { get; set; } = null;

    [Locate]
    private readonly InputController _inputController;

    public List<IInputViewModel> Inputs { get; set; }

    public DropZonesViewModel(List<IInputViewModel> inputs, bool empty = false) : this()
    {
        // When empty is true, Inputs stays unset and no header pipeline is built, so DropHereText
        // gets no source.
        if (!empty)
        {
            Inputs = inputs;
            FileCount = inputs.Count();
            // Example for the header built below: FileCount 2, SkillCount 1500 and the single
            // extension "pdf" give "Drop files here to choose from all 1,500 .pdf skills" in an
            // English culture.
            FileExtensions = inputs.Extensions();

            // Build property for drop zone header
            _dropHereTextHelper = this.WhenAnyValue(e => e.FileCount, e => e.SkillCount, e => e.FileExtensions)
                                      .Select(e =>
                                          $"Drop file{(FileCount > 1 ? "s" : "")} here to choose from all {(SkillCount > 0 ? SkillCount.ToString("N0") + " " : "")}{(FileExtensions?.Length == 1 ? "." + (FileExtensions[0] is { Length: > 0 } ? FileExtensions[0] : "?") + " " : "")}skills"
                                      )
                                      .ToProperty(this, e => e.DropHereText);
        }
    }

    public DropZonesViewModel Clone(List<IInputViewModel> inputs)
    {
        // The copy receives the same collection instance, so later changes to Recommendations show
        // in both models.
        var copy = new DropZonesViewModel(inputs)
                   {
                       Recommendations = Recommendations,
                       SkillCount = SkillCount
                   };

        return copy;
    }

    public async Task InitAsync()
    {
        var (rawRecommendations, _) = await _inputController.GetSuggestions();

        // Takes the first item of each of the first three suggestion groups, so at most three
        // recommendations are added.
        var copy = rawRecommendations.Take(3).Select(e => e.Items.Take(1)).SelectMany(e => e).ToList();
        foreach (var recommendation in copy)
        {
            Recommendations.Add(recommendation);
        }
    }

    public DropZonesViewModel() : base()
    {
        // In the designer no lookup happens and _inputController stays null, while InitAsync needs
        // it.
        if (!Design.IsDesignMode)
        {
            var resolver = Splat.Locator.Current;
            _inputController = resolver.GetService<InputController>();
        }
    }
}
