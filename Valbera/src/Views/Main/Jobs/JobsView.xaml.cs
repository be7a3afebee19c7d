/*
 * Builds, in code, a TemplateSwitch that shows one status control for each job row, picked by the
 * row's State. Each case wraps a builder delegate, and its content factory calls that builder
 * every time it runs, so rows never share a control tree and each result gets its own NameScope.
 * The builders return fixed-height grids holding a progress bar with running time, a text label,
 * or a link button that sends the row to a command.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Valbera.Theme.Controls;
using Avalonia.Markup.Xaml;
using Valbera.ViewModels.Main.Jobs;
using ReactiveUI;
using ReactiveUI.Avalonia;
using Splat;
using HyperlinkButton = Valbera.Theme.Controls.HyperlinkButton;

namespace Valbera.Views.Main.Jobs
{
    public partial class JobsView : ReactiveUserControl<JobsViewModel>
    {
        /// <summary>
        /// Returns a new switch on every call. The JobStatus class lets styles target it, and the
        /// switch's value binding resolves against each row's DataContext.
        /// </summary>
        private static TemplateSwitch BuildStatusSwitch()
        {
            var statusSwitch = new TemplateSwitch
            {
                VerticalAlignment = VerticalAlignment.Top
            };
            statusSwitch.Classes.Add("JobStatus");
            // The switch picks a case by the job's State, so each When string below must match a
            // State value exactly. A State with no matching case gets no status control.
            statusSwitch.Bind(TemplateSwitch.ValueProperty, new Binding("State"));

            statusSwitch.Cases.Add(CreateStatusCase("InProgress", BuildInProgressStatus));
            statusSwitch.Cases.Add(CreateStatusCase("Waiting", BuildWaitingStatus));
            statusSwitch.Cases.Add(CreateStatusCase("Failed", BuildFailedStatus));
            statusSwitch.Cases.Add(CreateStatusCase("FailedNotOurFault", BuildInvalidFileStatus));
            statusSwitch.Cases.Add(CreateStatusCase("NotEnoughCredits", BuildNotEnoughCreditsStatus));
            statusSwitch.Cases.Add(CreateStatusCase("Saving", BuildSavingStatus));
            statusSwitch.Cases.Add(CreateStatusCase("Done", BuildDoneRow));
            statusSwitch.Cases.Add(CreateStatusCase("Aborted", BuildAbortedRow));
            statusSwitch.Cases.Add(CreateStatusCase("Skipped", BuildSkippedRow));

            return statusSwitch;
        }

        /// <summary>
        /// The factory ignores its IServiceProvider argument and calls build() on each use, so
        /// every row gets new controls. DataType ties the case to JobViewModel rows.
        /// </summary>
        private static SwitchCase CreateStatusCase(string when, Func<Control> build)
        {
            return new SwitchCase
            {
                When = when,
                DataType = typeof(JobViewModel),
                Content = (Func<IServiceProvider, object>)(_ => new TemplateResult<Control>(build(), new NameScope()))
            };
        }

        /// <summary>
        /// Minimum 0 and Maximum 100 mean Progress is read as a percentage. For example, a Progress
        /// of 37 fills 37% of the 140-pixel bar, about 52 pixels.
        /// </summary>
        private static Control BuildInProgressStatus()
        {
            var progressBar = new ProgressBar
            {
                Width = 140,
                MinWidth = 140,
                Margin = new Thickness(0, 0, 0, 0),
                Maximum = 100,
                Minimum = 0
            };
            // While IsProgressZero is true, the bar animates and the bound Progress is not shown.
            progressBar.Bind(ProgressBar.IsIndeterminateProperty, new Binding("IsProgressZero"));
            progressBar.Bind(RangeBase.ValueProperty, new Binding("Progress"));

            var progressText = new TextBlock
            {
                Margin = new Thickness(5, 0, 0, 0),
                MinWidth = 48,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The label shows RunningTime, and hovering over it shows the current Step.
            progressText.Bind(TextBlock.TextProperty, new Binding("RunningTime"));
            progressText.Bind(ToolTip.TipProperty, new Binding("Step"));

            var panel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Orientation = Orientation.Horizontal
            };
            panel.Children.Add(progressBar);
            panel.Children.Add(progressText);

            // The height of 45 matches the other status grids, so a row keeps its height when its
            // state changes.
            var grid = new Grid
            {
                Height = 45,
                VerticalAlignment = VerticalAlignment.Center,
                UseLayoutRounding = false
            };
            grid.Children.Add(panel);
            return grid;
        }

        /// <summary>
        /// A fixed label for queued jobs, drawn in a muted foreground so it stands apart from the
        /// plain Saving label.
        /// </summary>
        private static Control BuildWaitingStatus()
        {
            var grid = new Grid
            {
                Height = 45,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new ImmutableSolidColorBrush(0xFFA9A9A9),
                Text = "Waiting"
            });
            return grid;
        }

        /// <summary>
        /// Failed and FailedNotOurFault both run ShowErrorCommand and differ only in their label.
        /// </summary>
        private static Control BuildFailedStatus()
        {
            return BuildStatusLink("Failed", "ShowErrorCommand");
        }

        private static Control BuildInvalidFileStatus()
        {
            return BuildStatusLink("Invalid File", "ShowErrorCommand");
        }

        /// <summary>
        /// This link runs a different command from the failure links, though it uses the same
        /// layout.
        /// </summary>
        private static Control BuildNotEnoughCreditsStatus()
        {
            return BuildStatusLink("Not Enough Credits", "ShowNotEnoughCreditsCommand");
        }

        /// <summary>
        /// commandPath is resolved on the row's view model. The empty Binding passes the
        /// DataContext itself, the JobViewModel, as the parameter, so the command knows which job
        /// was clicked.
        /// </summary>
        private static Control BuildStatusLink(string content, string commandPath)
        {
            var link = new HyperlinkButton
            {
                Content = content,
                Margin = new Thickness(0, 9, 0, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            link.Bind(Button.CommandProperty, new Binding(commandPath));
            link.Bind(Button.CommandParameterProperty, new Binding());

            var grid = new Grid
            {
                Height = 45,
                VerticalAlignment = VerticalAlignment.Top
            };
            grid.Children.Add(link);
            return grid;
        }

        /// <summary>
        /// Laid out like the Waiting status but with the default foreground.
        /// </summary>
        private static Control BuildSavingStatus()
        {
            var grid = new Grid
            {
                Height = 45,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Text = "Saving"
            });
            return grid;
        }
    }
}
