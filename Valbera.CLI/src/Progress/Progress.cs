/*
 * Adapts a typed IProgress to a progress bar by converting each reported value to an int with
 * Convert.ToInt32.
 */
using System;

namespace Valbera.CLI.Progress;
internal class Progress<T> : IProgress<T>
{
    readonly ProgressBarManager.ProgressBar _progressBar;

    public Progress(ProgressBarManager.ProgressBar progressBar)
    {
        _progressBar = progressBar;
    }
    public void Report(T value)
    {
        _progressBar.Report(Convert.ToInt32(value));
    }
}
