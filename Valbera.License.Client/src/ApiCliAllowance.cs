using System;

namespace Valbera.License.Client
{
    /// <summary>
    /// Free-tier CLI allowance of an activation: the runs used and the limit.
    /// </summary>
    public sealed class ApiCliAllowance
    {
        public int Used { get; set; }
        public int Limit { get; set; }

        /// <summary>
        /// Clamps at zero: Used 7 and Limit 5 give 0, not -2.
        /// </summary>
        public int RunsLeft() => Math.Max(0, this.Limit - this.Used);
        public bool HasRunsLeft() => this.Used < this.Limit;
    }
}
