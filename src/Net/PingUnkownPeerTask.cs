/*
 * Holds the target endpoint and ping count, both fixed in the constructor, plus a sent count,
 * interval and last-ping time that start at zero.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;

namespace Microsoft.Xna.Framework.Net
{
	class PingUnkownPeerTask
	{
		internal int NumberOfPingsSent;
		internal TimeSpan Interval;
		internal TimeSpan EllapsedAtLastPing;
		internal readonly int NumberOfPingsToSend;
		internal readonly IPEndPoint IPEndPoint;

		internal PingUnkownPeerTask(IPEndPoint ip, int numberOfPingsToSend)
		{
			this.NumberOfPingsToSend = numberOfPingsToSend;
			this.IPEndPoint = ip;
		}
	}
}
