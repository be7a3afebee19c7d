/*
 * Mirrors six font settings between a font parameter and its view model. SyncModel loads all of
 * them into the view model, substituting "Normal" when the weight or style is null.
 * OnModelPropertyChanged writes back only the property named in the notification and reports it.
 */
using Valbera.Core.Plugins.Manifests.Parameters.Font;

namespace Valbera.ViewModels.Parameters.Font;

public class FontParameterController : AbstractParameterController<FontParameter, FontParameterViewModel>
{
    public FontParameterController(FontParameter parameter) : base(parameter, new FontParameterViewModel(parameter))
    {
       
    }

    internal override void SyncModel()
    {
        Model.FontFamily = Parameter.FontFamily;
        Model.FontSize = Parameter.FontSize;
        // A null weight or style becomes "Normal", so the view model never receives null for these
        // two.
        Model.FontWeight = Parameter.FontWeight ?? "Normal";
        Model.FontStyle = Parameter.FontStyle ?? "Normal";
        Model.Foreground = Parameter.Foreground;
        Model.Background = Parameter.Background;
    }

    public override void OnModelPropertyChanged(string property)
    {
        // Each name is matched separately, and a notification names one property, so each call
        // writes at most one field and raises at most one OnValueChanged.
        if (property == nameof(Model.FontStyle))
        {
            Parameter.FontStyle = Model.FontStyle;
            OnValueChanged(Parameter.FontStyle, null);
        }

        if (property == nameof(Model.FontFamily))
        {
            Parameter.FontFamily = Model.FontFamily;
            OnValueChanged(Parameter.FontFamily, null);
        }
        if (property == nameof(Model.FontWeight))
        {
            Parameter.FontWeight = Model.FontWeight;
            OnValueChanged(Parameter.FontWeight, null);
        }
        if (property == nameof(Model.FontSize))
        {
            Parameter.FontSize = Model.FontSize;
            OnValueChanged(Parameter.FontSize, null);
        }
        if (property == nameof(Model.Foreground))
        {
            Parameter.Foreground = Model.Foreground;
            OnValueChanged(Parameter.Foreground, null);
        }
        if (property == nameof(Model.Background))
        {
            Parameter.Background = Model.Background;
            OnValueChanged(Parameter.Background, null);
        }
    }
}
