// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
using System.Diagnostics;

namespace FalconUDP
{
    /// <summary>
    /// The bytes a FalconPeer sent and received in the last whole second.
    /// </summary>
    public class Statistics
    {
        private readonly Stopwatch clock;
        private long second;
        private int sent, received, sentLastSecond, receivedLastSecond;

        internal Statistics(Stopwatch clock)
        {
            this.clock = clock;
        }

        public int BytesSentPerSecond => Roll().sentLastSecond;
        public int BytesReceivedPerSecond => Roll().receivedLastSecond;

        internal void AddBytesSent(int count) => Roll().sent += count;
        internal void AddBytesReceived(int count) => Roll().received += count;

        private Statistics Roll()
        {
            long now = this.clock.ElapsedMilliseconds / 1000;
            if (now != this.second)
            {
                // the second that just ended becomes the last whole second; after a gap nothing was counted
                bool previous = now == this.second + 1;
                this.sentLastSecond = previous ? this.sent : 0;
                this.receivedLastSecond = previous ? this.received : 0;
                this.sent = 0;
                this.received = 0;
                this.second = now;
            }
            return this;
        }
    }
}
