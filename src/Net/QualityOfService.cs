/*
 * Keeps the minimum and the running average of reported round-trip times; IsAvaliable becomes true
 * with the first sample.
 */
using System;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class QualityOfService
    {
        private TimeSpan TotalRoundTripTime = TimeSpan.Zero;
        private int numberOfRoundTripTimes = 0;
	
        public TimeSpan AverageRoundTripTime { get; private set; }
        public TimeSpan MinimumRoundTripTime { get; private set; }
        public bool IsAvaliable { get; private set; }
	
        public QualityOfService ()
        {
            // Minus one tick marks that no sample has arrived yet, which lets AddRoundTripTime
            // recognise its first call.
            this.MinimumRoundTripTime = TimeSpan.Zero.Subtract(TimeSpan.FromTicks(1));
            this.IsAvaliable = false;
        }

        internal void AddRoundTripTime(TimeSpan rtt)
        {
            if (this.MinimumRoundTripTime < TimeSpan.Zero) {
                this.MinimumRoundTripTime = rtt;
                this.IsAvaliable = true;
            } else if (rtt < this.MinimumRoundTripTime) {
                this.MinimumRoundTripTime = rtt;
            }

            this.TotalRoundTripTime = this.TotalRoundTripTime.Add(rtt);
            this.numberOfRoundTripTimes++;
            // The average is total ticks divided by the sample count, truncated. For example, 10
            // ms and 15 ms give 250000 / 2 = 125000 ticks, which is 12.5 ms.
            this.AverageRoundTripTime = TimeSpan.FromTicks(this.TotalRoundTripTime.Ticks / this.numberOfRoundTripTimes);
        }
    }
}
