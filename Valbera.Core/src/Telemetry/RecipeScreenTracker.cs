using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Valbera.Core.Telemetry;

/// <summary>
/// How long the recipe screen was up, and how it ended when no run was picked from it. A run counts
/// when it is picked, never when it is started or succeeds.
/// </summary>
public sealed class RecipeScreenTracker
{
    private readonly ITelemetryService _telemetry;
    private int _done;
    private string _how;
    private readonly Stopwatch _shown = new();

    public RecipeScreenTracker(ITelemetryService telemetry)
    {
        _telemetry = telemetry;
    }

    /// <summary>
    /// Whether a run was picked.
    /// </summary>
    public bool RunStarted { get; private set; }

    /// <summary>Whether Run itself was pressed.</summary>
    public bool RunPressed { get; private set; }

    /// <summary>Whether the screen has already been recorded.</summary>
    public bool IsDone => Volatile.Read(ref _done) == 1;

    /// <summary>Starts timing. Only the first call counts, so opening the same page twice does not restart the clock.</summary>
    public void Shown()
    {
        // Checks elapsed ticks as well as running, because after Left stops the clock it must not
        // start again.
        if (!_shown.IsRunning && _shown.ElapsedTicks == 0)
        {
            _shown.Start();
        }
    }

    /// <summary>Records that Run was pressed, whatever the files and the skill are.</summary>
    public void Pressed()
    {
        RunPressed = true;
    }

    /// <summary>Records that a run was picked.</summary>
    public void Ran()
    {
        RunStarted = true;
    }

    /// <summary>
    /// Records how a screen was left, and is a no-op when an outcome is already recorded.
    /// </summary>
    public void Leaving(string how)
    {
        // A reason given after the first is ignored.
        _how ??= how;
    }

    /// <summary>
    /// Records the screen once. A no-op when a run was picked, and the first outcome otherwise, so
    /// going back to searching and then closing the window is not reported twice.
    /// </summary>
    public void Left(Screen screen, string how = null)
    {
        // Once a run is picked nothing is ever recorded, and the exchange lets only one caller
        // through even when several leave at once.
        if (RunStarted || Interlocked.Exchange(ref _done, 1) == 1)
        {
            return;
        }

        // Stop before reading Elapsed so the reported seconds do not keep growing.
        _shown.Stop();

        var properties = new Dictionary<string, string>
        {
            ["how"] = _how ?? how ?? How.NavigatedAway,
            ["skill"] = screen?.Skill,
            ["file_types"] = screen?.FileTypes,
            ["cost_note"] = screen?.CostNote ?? CostNote.None,
            ["pressed_run"] = RunPressed ? "true" : "false"
        };

        // Only when there is a skill instance to point at.
        if (!string.IsNullOrEmpty(screen?.SkillId))
        {
            properties["skill_id"] = screen.SkillId;
        }

        var metrics = new Dictionary<string, double>
        {
            ["seconds"] = Math.Round(_shown.Elapsed.TotalSeconds, 1),
            ["step_count"] = screen?.StepCount ?? 0,
            ["file_count"] = screen?.FileCount ?? 0,
            ["credits"] = screen?.Credits ?? 0
        };

        try
        {
            _telemetry?.TrackEvent("recipe_abandoned", TelemetryCategory.Usage, properties, metrics);
        }
        catch
        {
            // Telemetry must never break the screen it observes
        }
    }

    /// <summary>The screen's state at the stage it was reached, captured there so it survives the page changing.</summary>
    public sealed class Screen
    {
        public string Skill { get; init; }

        public string SkillId { get; init; }

        public string FileTypes { get; init; }

        public int FileCount { get; init; }

        public int StepCount { get; init; }

        public string CostNote { get; init; }

        public int Credits { get; init; }
    }

    /// <summary>
    /// What the recipe would have cost.
    /// </summary>
    public static class CostNote
    {
        public const string None = "none";

        public const string Credits = "credits";

        public const string NotEnoughCredits = "not_enough_credits";

        public const string Subscription = "subscription";
    }

    public static class How
    {
        public const string Back = "back";

        public const string StepsRemoved = "steps_removed";

        public const string FilesRemoved = "files_removed";

        public const string NewFiles = "new_files";

        public const string OtherRecipe = "other_recipe";

        /// <summary>The window closed while the screen was up.</summary>
        public const string WindowClosed = "window_closed";

        /// <summary>Everything else.</summary>
        public const string NavigatedAway = "navigated_away";
    }
}
