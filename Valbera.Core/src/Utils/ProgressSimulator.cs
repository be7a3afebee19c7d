/*
 * Fakes progress for work that reports none: a timer ticks 100 times over the given duration and
 * reports each step through Progress<int>, shaped by an easing function that maps elapsed fraction
 * to completed fraction.
 */
using System;
using System.Timers;

namespace Valbera.Core.Utils
{
    public class ProgressSimulator : Progress<int>
    {
        private readonly System.Timers.Timer _timer;
        private double _value;
        private readonly double _totalTicks;
        private readonly EasingFunction _easingFunction;

        private static double LinearEasing(double t) => t;

        public delegate double EasingFunction(double t);

        public ProgressSimulator(double duration = 10, EasingFunction easingFunction = null)
        {
            _totalTicks = 100;
            // Example: 10 seconds gives a 100 ms interval.
            var interval = (duration * 1000) / _totalTicks;  // Calculate interval in milliseconds
            _timer = new System.Timers.Timer(interval);
            _timer.Elapsed += (sender, e) => Update();
            _easingFunction = easingFunction ?? LinearEasing;
            _timer.Start();
        }

        private void Update()
        {
            _value++;
            // Each tick reports the eased fraction as a truncated whole percent, reaching 100 on
            // the last tick.
            var easedProgress = _easingFunction(_value / _totalTicks) * 100;
            ((IProgress<int>)this).Report((int)easedProgress);

            if (_value >= _totalTicks)
            {
                _timer.Stop();
            }
        }

        // Method to reset or stop the timer if needed
        public void Stop()
        {
            _timer.Stop();
            _value = 0;
        }
    }

    public static class EasingFunctions
    {
        public static double DualLinearEasing(double t)
        {
            var pivot = 0.25f;
            if (t <= pivot)
            {
                // Example: t = 0.1 gives 0.1 / 0.25 * 0.75 = 0.3, so the first quarter of the time
                // fills three quarters of the bar; after t = 0.25 the value rises linearly from
                // 0.75 to 1.
                return t / pivot * 0.75f;
            }

            var startValue = 0.75;
            var endValue = 1.0;
            var localT = (t - pivot) / (1 - pivot);
            return startValue + (endValue - startValue) * localT;
        }
    }
}
