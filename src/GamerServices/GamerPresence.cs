/*
 * Exposes a presence mode and value whose getters and setters all throw NotSupportedException, so
 * no presence state is ever stored or read.
 */
#region Using Statements
using System;
#endregion

namespace Microsoft.Xna.Framework.GamerServices
{
	public sealed class GamerPresence
	{
		public GamerPresenceMode PresenceMode
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public int PresenceValue
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}
	}
}
