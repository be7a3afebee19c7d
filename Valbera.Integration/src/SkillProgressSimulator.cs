/*
 * Reports fake progress through an IProgress<int> once a second until stopped. StartNew creates
 * and starts one, and SetComplete stops the timer and reports 100.
 */
using System;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Valbera.Integration
{
    public class SkillProgressSimulator : ISkillProgress
    {
        private readonly Timer _timer;
        private readonly IProgress<int> _progress;
        private int _counter = 0;

        public SkillProgressSimulator(IProgress<int> progress)
        {
            _timer = new Timer(1000) {};
            _progress = progress;

            _timer.Elapsed += (sender, e) =>
            {
                // Counts 1 to 100, then the next tick reports 0 and counting restarts; ticks
                // arrive on thread pool threads.
                progress.Report(_counter = _counter == 100 ? 0 : _counter + 1);
            };
        }

        public static ISkillProgress StartNew(IProgress<int> progress)
        {
            var simulator = new SkillProgressSimulator(progress);
            simulator.Start();
            return simulator;
        }

        public void Start()
        {
            _timer.Start();
        }

        public void Stop() => _timer.Stop();

        public void SetComplete()
        {
            _timer.Stop();
            _progress.Report(100);
        }
    }
}
