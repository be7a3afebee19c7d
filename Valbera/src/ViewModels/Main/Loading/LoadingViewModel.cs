/*
 * Drives one shared loading indicator that successive operations take over in turn. Activate
 * copies an operation's label, progress value and cancellation source into the bound properties
 * and listens to its Progress<int> reports. Deactivate stops listening and writes the last value
 * back to that operation's object. Each non-null cancellation source added since the last cancel
 * is kept in a list, so one cancel command cancels all of them. Visibility flags for the label,
 * the percentage and the cancel button are derived from the reactive properties.
 */
using System.Reactive.Linq;

namespace Valbera.ViewModels.Main.Loading
{
    public partial class LoadingViewModel : ViewModelBase
    {
        private IDisposable? _progressSubscription;
        private LoadingViewModel? _current;
        private List<CancellationTokenSource> _ctsList = [];

        /// <summary>
        /// Only stores values, with no derived flags or command, so Activate can read them as the
        /// description of one operation.
        /// </summary>
        public LoadingViewModel(string? label, Progress<int>? progress, CancellationTokenSource? cts)
        {
            Progress = progress;
            ProgressLabel = label;
            Cts = cts;
        }

        public LoadingViewModel()
        {
            // Progress is read when a value arrives, not watched; a label shows when there is no
            // Progress or the value is 1 to 99, so a value of 100 with Progress set hides it.
            _showProgressLabelHelper = this
                .WhenAnyValue(e => e.ProgressLabel, e => e.ProgressValue)
                .Select(e => !string.IsNullOrEmpty(e.Property1) && (Progress == null || e.Property2 is > 0 and < 100))
                .ToProperty(this, e => e.ShowProgressLabel, false);
            _showProgressValueHelper = this
                .WhenAnyValue(e => e.ProgressValue)
                .Select(e => e > 0 && e < 100)
                .ToProperty(this, e => e.ShowProgressValue, false);
            _showCancelHelper = this
                .WhenAnyValue(e => e.Cts, e => e.IsCancelled)
                .Select(e => e.Property1 != null && e.Property2 == false)
                .ToProperty(this, e => e.ShowCancel, false);
            CancelCommand = ReactiveCommand.Create(Cancel);
        }


        private void Cancel()
        {
            IsCancelled = true;
            // Swapping in an empty list first means each source is cancelled at most once.
            var ctsList = _ctsList;
            _ctsList = [];
            foreach (var cts in ctsList)
            {
                if (!cts.IsCancellationRequested)
                {
                    cts?.Cancel();
                }
            }
        }

        public void Activate(LoadingViewModel next)
        {
            var last = _current;

            _current = next;
            Progress = next.Progress;
            ProgressLabel = next.ProgressLabel;
            ProgressValue = next.ProgressValue;
            Cts = next.Cts;
            if (Cts != null)
            {
                _ctsList.Add(Cts);
            }

            // If the user cancelled while an earlier operation was active, the new one is
            // cancelled too, because its source was just added to the list.
            if (last != null && IsCancelled)
            {
                Cancel();
            }
            else
            {
                IsCancelled = false;
            }

            // Only one subscription exists at a time, so reports from the previous operation stop
            // updating ProgressValue.
            _progressSubscription?.Dispose();
            if (next.Progress != null)
            {
                _progressSubscription = Observable.FromEventPattern<int>(
                        e => next.Progress.ProgressChanged += e,
                        e => next.Progress.ProgressChanged -= e)
                    .Select(e => e.EventArgs)
                    .Subscribe(e =>
                    {
                        ProgressValue = e;
                    });
            }
        }

        public void Deactivate()
        {
            _progressSubscription?.Dispose();
            if (_current != null)
            {
                // Stores the last value on the operation's object so a later Activate with it
                // restores that progress.
                _current.ProgressValue = ProgressValue;
                _current = null;
            }
        }
        public ReactiveCommand<Unit, Unit> CancelCommand { get; set;}

        public Progress<int>? Progress { get; set; }

        [Reactive] public partial int ProgressValue { get; set;}
        [Reactive] public partial string? ProgressLabel { get;  set;}
        [Reactive] public partial CancellationTokenSource? Cts { get; set;}
        [Reactive] public partial bool IsCancelled { get; set; }
        [ObservableAsProperty(ReadOnly = false)] public partial bool ShowProgressLabel { get;  }
        [ObservableAsProperty(ReadOnly = false)] public partial bool ShowCancel { get; }
        [ObservableAsProperty(ReadOnly = false)] public partial bool ShowProgressValue { get; }
    }
}
