/*
 * A read-only view of available network sessions that internal code can still extend through Add,
 * with an IsMore flag that only internal code sets.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.Net
{
    public sealed class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        public bool IsMore { get; internal set; }

        internal AvailableNetworkSessionCollection()
            : base(new List<AvailableNetworkSession>())
        {
        }

        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> list)
            : base(list)
        {
        }

        internal void Add(AvailableNetworkSession item)
        {            
            // Items is the wrapped list, so the public read-only view shows the new entry at once.
            Items.Add(item);
        }
    }
}
