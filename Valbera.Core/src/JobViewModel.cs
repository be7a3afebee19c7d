using System.ComponentModel;
using System.Runtime.CompilerServices;
using Valbera.Integration;

namespace Valbera.Core
{
    /// <summary>
    /// The state of one job of a run, as the runner updates it. Every change is raised through
    /// <see cref="PropertyChanged"/>, which is how the hosts (the CLI's and the desktop app's
    /// runners) follow a job.
    /// </summary>
    public class JobViewModel : INotifyPropertyChanged
    {
        private JobStates _state;
        private int? _progress;
        private string _step;
        private string _failedMessage;
        private string _failedFile;
        private Exception _exception;
        private string _outputLabel;
        private OutputDisplayTypes _outputDisplayType;
        private int _consumptionCredits;
        private string _solutionId;

        public JobViewModel(int order)
        {
            Order = order;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public int Order { get; set; }
        public Guid SessionId { get; set; }
        public CancellationTokenSource CancellationTokenSource { get; set; }
        public JobResultFile[] InputFiles { get; set; }
        /// <summary>
        /// Added to as outputs are saved; the runner raises the change itself.
        /// </summary>
        public List<JobResultFile> OutputFiles { get; set; }

        public JobStates State { get => _state; set => _Set(ref _state, value); }
        public int? Progress { get => _progress; set => _Set(ref _progress, value); }
        public string Step { get => _step; set => _Set(ref _step, value); }
        public string FailedMessage { get => _failedMessage; set => _Set(ref _failedMessage, value); }
        public string FailedFile { get => _failedFile; set => _Set(ref _failedFile, value); }
        public Exception Exception { get => _exception; set => _Set(ref _exception, value); }
        public string OutputLabel { get => _outputLabel; set => _Set(ref _outputLabel, value); }
        public OutputDisplayTypes OutputDisplayType { get => _outputDisplayType; set => _Set(ref _outputDisplayType, value); }
        public int ConsumptionCredits { get => _consumptionCredits; set => _Set(ref _consumptionCredits, value); }
        public string SolutionId { get => _solutionId; set => _Set(ref _solutionId, value); }

        private void _Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
