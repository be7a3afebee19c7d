/*
 * Builds job status rows in code, and provides a decorator that shows one of several templates
 * chosen by a value. Each status row is a 45-high dock panel holding the status word and a faded
 * credit count, both bound to the row's data context. TemplateSwitch matches the string form of
 * Value against each case's When, builds that case's content on first use, and caches it per key.
 * The cache is emptied when initialisation ends, so content built while cases were still being
 * added is not reused.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Metadata;
using Valbera.Converters;
using ReactiveUI.Avalonia;
using Avalonia.Markup.Xaml.Templates;
using Valbera.ViewModels.Main.Jobs;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Collections.Generic;

namespace Valbera.Views.Main.Jobs;

public partial class JobsView : ReactiveUserControl<JobsViewModel> {
	private static Control BuildDoneRow() => BuildStatusRow("Done", false);

	private static Control BuildAbortedRow() => BuildStatusRow("Aborted", true);

	private static Control BuildSkippedRow() => BuildStatusRow("Skipped", true);

	/// <summary>
	/// centerStatus only vertically centres the status word; Done leaves it at its default
	/// alignment.
	/// </summary>
	private static Control BuildStatusRow(string status, bool centerStatus){
		var statusText = new TextBlock{ Text = status };
		if (centerStatus)
			statusText.VerticalAlignment = VerticalAlignment.Center;

		var creditsText = new TextBlock{
			Margin = new Thickness(5, 0, 0, 0),
			Opacity = 0.5
		};
		creditsText.Bind(TextBlock.TextProperty, new Binding("ConsumptionCredits"){
			Converter = Valbera.Converters.Shared.PluralizeFormatConverter,
			ConverterParameter = "{0:N0} Credit(|s)"
		});
		// The credit text is hidden unless the data context reports that it has consumption
		// credits.
		creditsText.Bind(Visual.IsVisibleProperty, new Binding("HasConsumptionCredits"));

		var row = new StackPanel{
			VerticalAlignment = VerticalAlignment.Center,
			Orientation = Orientation.Horizontal
		};
		row.Children.Add(statusText);
		row.Children.Add(creditsText);
		DockPanel.SetDock(row, Dock.Left);

		var panel = new DockPanel{
			Height = 45,
			VerticalAlignment = VerticalAlignment.Center
		};
		panel.Children.Add(row);
		return panel;
	}
}

public class TemplateSwitch : Decorator{
    private readonly Dictionary<string, Control?> _built = new();

    [Content]
    public List<SwitchCase> Cases { get; } = new();
    public static readonly StyledProperty<object?> ValueProperty = AvaloniaProperty.Register<TemplateSwitch, object?>(nameof(Value));

    public object? Value{
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change){
        base.OnPropertyChanged(change);
        if (change.Property == ValueProperty)
            Show(change.NewValue?.ToString());
    }

    public override void EndInit(){
        base.EndInit();
        // Controls built before EndInit are discarded so the full case list is used.
        _built.Clear();
        Show(Value?.ToString());
    }
    
    private void Show(string? key){
        switch (key) {
            case null:
                Child = null;
                return;
            // On a cache miss, the first case whose When equals the key is built with no data. If
            // no case matches, null is cached, so that key shows nothing and the search is not
            // repeated.
            case not null when !_built.TryGetValue(key, out var ctrl): {
                foreach (var swCase in Cases){
                    if (swCase.When != key) continue;
                    ctrl = swCase.Build(null);
                    break;
                }
                _built[key] = ctrl;
                break;
            }
        }
        Child = _built[key];
    }
}

public class SwitchCase : DataTemplate{
    public string? When{ get; set; }
}
