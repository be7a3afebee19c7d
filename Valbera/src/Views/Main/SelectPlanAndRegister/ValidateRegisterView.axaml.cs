using Avalonia.Markup.Xaml;
using Valbera.ViewModels.Main.SelectPlanAndRegister;
using ReactiveUI.Avalonia;

namespace Valbera.Views.Main.SelectPlanAndRegister
{
    /// <summary>
    /// User view for validating the user's registration email and activation code. 
    /// Uses the following view models: 
    /// - <see cref="ValidateRegisterViewModel"/>
    /// </summary>
    public partial class ValidateRegisterView : ReactiveUserControl<ValidateRegisterViewModel>
    {
        /// <summary>
        /// Builds the controls declared in ValidateRegisterView.axaml; the view model arrives
        /// through ReactiveUserControl's ViewModel, not this constructor.
        /// </summary>
        public ValidateRegisterView()
        {
            InitializeComponent();
        }
    }
}
