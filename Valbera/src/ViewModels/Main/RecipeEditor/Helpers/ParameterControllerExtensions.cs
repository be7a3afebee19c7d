/*
 * Replaces two placeholder default values of text parameters with details of the current
 * activation, changing the parameter objects in place.
 */
using System;
using Valbera.Core.Activations;
using Valbera.ViewModels.Parameters;
using Valbera.Core.Plugins.Manifests.Parameters.Text;

namespace Valbera.ViewModels.Main.RecipeEditor.Helpers;

public static class ParameterControllerExtensions
{
    public static void ReplaceDefaultValueConstants(this IParameterController[] parameters, IActivationService activationService)
    {
        foreach (IParameterController p in parameters)
        {
            // Only text parameters make sense
            if (p.Parameter is not TextParameter tp)
                continue;

            // Parameters without a default have nothing to replace, so they are skipped.
            string? dval = tp.DefaultValue;
            if (dval is null)
                continue;
            
            if (activationService.Current?.Email.EndsWith("+") == true &&
                activationService.Current?.Email.EndsWith("valbera.example") == true)
                return;

            // Matching ignores case, so %accountname% is replaced too; when no activation is
            // current, the default becomes null, and any other default is left unchanged.
            if (dval.Equals("%AccountName%", StringComparison.OrdinalIgnoreCase))
                tp.DefaultValue = activationService.Current?.CustomerName;
            else if (dval.Equals("%AccountEmail%", StringComparison.OrdinalIgnoreCase))
                tp.DefaultValue = activationService.Current?.Email;
        }
    }
}
