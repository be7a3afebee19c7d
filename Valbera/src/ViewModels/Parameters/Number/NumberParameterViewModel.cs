using System;
using System.Globalization;
using System.Reactive.Linq;
using Valbera.Core.Plugins.Manifests.Parameters.Number;
using Valbera.Theme;
using ReactiveUI;
using ReactiveUI.SourceGenerators;

namespace Valbera.ViewModels.Parameters.Number
{
    public partial class NumberParameterViewModel : ParameterViewModel
    {
        [Reactive]
        private double _value;

        [Reactive]
        private double _minimum;

        [Reactive]
        private double _maximum;
        
        [Reactive]
        private double _increment = 1;
        
        [Reactive]
        private string _suffix;
        
        [Reactive]
        private string _prefix;
        
        [ObservableAsProperty]
        public partial string FormatString { get; }

        public NumberParameterViewModel(NumberParameter parameter) : base(parameter)
        {
            Value = parameter.Value;
            Minimum = parameter.Minimum;
            Maximum = parameter.Maximum;
            Increment = parameter.Increment;
            Prefix = parameter.Prefix;
            Suffix = parameter.Suffix;

            // Each change is snapped and written back to Value; the write-back fires again, but a
            // value already on a step snaps to itself, so the loop settles after one more pass.
            this.WhenAnyValue(x => x.Value)
                .Select(x => ValueToNearestIncrement(x, Minimum, Maximum, Increment))
                .Do(e => Value = e)
                .Subscribe();

            // The display format shows as many decimals as the increment has: an increment of 0.25
            // gives "F2", and 5 gives "F0".
            _formatStringHelper = this.WhenAnyValue(x => x.Increment)
                .Select(e => $"F{GetDecimalCount(e)}")
                .ToProperty(
                    this,
                    x => x.FormatString,
                    initialValue: "F0"
                );
        }
        
        /// <summary>
        /// Counts digits after the point in the invariant-culture text, so 0.125 gives 3; a value
        /// printed in exponent form has no point and gives 0.
        /// </summary>
        private int GetDecimalCount(double number)
        {
            var str = number.ToString(CultureInfo.InvariantCulture);
            if (str.Contains('.'))
            {
                return str.Split('.')[1].Length;
            }
            return 0;
        }
    
        /// <summary>
        /// Clamps to [min, max], rounds to the nearest multiple of increment counted from zero,
        /// then clamps again. With min 1, max 10 and increment 4, the value 9.5 becomes 8.
        /// </summary>
        private static double ValueToNearestIncrement(double value, double min, double max, double increment)
        {
            
            // 1. Clamp the value between min and max
            double clampedValue = Math.Max(min, Math.Min(max, value));
            
            // 2. Calculate how many 'steps' from zero the value is
            // We round to find the nearest integer step
            double steps = Math.Round(clampedValue / increment);

            // 3. Multiply by increment to get the value back
            double result = steps * increment;

            // Final safety clamp to ensure the result itself doesn't exceed bounds 
            // (can happen if min/max aren't multiples of increment)
            result = Math.Max(min, Math.Min(max, result));

            return result;
        }
    }
}
