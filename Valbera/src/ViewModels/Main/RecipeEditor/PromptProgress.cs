/*
 * Estimates how long a prompt-driven task will take from the prompt's word count with a linear
 * formula. It hands that estimate, with dual-linear easing, to the base progress simulator. The
 * blueprint variant fixes the formula's constants.
 */
using System;
using Valbera.Core.Utils;
using Valbera.Localization;

namespace Valbera.ViewModels.Main.RecipeEditor;

public class LlmBlueprintProgress : PromptProgress
{
    public LlmBlueprintProgress(string prompt) : base(prompt, 0.3, 30)
    {
    }
}

public class PromptProgress : ProgressSimulator
{
    public PromptProgress(string prompt, double coefficient, double intercept) : base(
        EstimateDuration(prompt, coefficient, intercept), EasingFunctions.DualLinearEasing)
    {
    }

    public static double EstimateDuration(string? prompt, double coefficient, double intercept)
    {
        var wordCount = prompt?.Split([' ', '\n', '\t'],
                StringSplitOptions.RemoveEmptyEntries)
            .Length ?? 0;

        // Words are runs split on spaces, newlines and tabs, and a null prompt counts as zero. For
        // example, 100 words with the blueprint constants gives 0.3 × 100 + 30 = 60.
        var estimatedDuration = coefficient * wordCount + intercept;

        return estimatedDuration;
    }
}
