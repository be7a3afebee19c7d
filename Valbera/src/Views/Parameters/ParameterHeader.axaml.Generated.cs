namespace Valbera.Views.Parameters
{
    /// <summary>
    /// Header shown above a parameter input.
    /// </summary>
    public partial class ParameterHeader : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Defines the <see cref="ShowTitleProperty"/> property.
        /// </summary>
        public static readonly global::Avalonia.DirectProperty<Valbera.Views.Parameters.ParameterHeader, bool> ShowTitleProperty= global::Avalonia.AvaloniaProperty.RegisterDirect<Valbera.Views.Parameters.ParameterHeader, bool>(
                    nameof(Valbera.Views.Parameters.ParameterHeader.ShowTitle),
                    o => o.ShowTitle,
                    (o, v) => o.ShowTitle = v,
                    defaultBindingMode: global::Avalonia.Data.BindingMode.OneWay
                );

        /// <summary>
        /// Defaults to true, so the header shows unless turned off.
        /// </summary>
        private bool _showTitle = true;

        /// <summary>
        /// Whether the header is visible.
        /// </summary>
        public bool ShowTitle
        {
            get { return _showTitle; }
            // SetAndRaise notifies only on a real change; the markup's IsVisible binding follows
            // it.
            set { SetAndRaise(ShowTitleProperty, ref _showTitle, value); }
        }

        public ParameterHeader()
        {
            // The markup's Title, Required and HelpLink bindings read the DataContext, not this
            // control.
            InitializeComponent(true);
        }
    }
}
