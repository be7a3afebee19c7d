/*
 * Avalonia control code-behind typed by ReactiveUI to AlignmentParameterViewModel; it only loads
 * its markup.
 */
using ReactiveUI.Avalonia;
using Valbera.ViewModels.Parameters.Alignment;

namespace Valbera.Views.Parameters.Alignment
{
    public partial class AlignmentParameterView : ReactiveUserControl<AlignmentParameterViewModel>
    {
        public AlignmentParameterView()
        {
            // Builds the controls declared in the paired markup; without it the view stays empty.
            InitializeComponent();
        }
    }
}
