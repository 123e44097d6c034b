/*
 * Shows gamers read-only to callers, while the internal methods change the wrapped list in place,
 * so every holder sees each change.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Read-only to callers; the library adds and removes gamers in place.
    /// </summary>
    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        public GamerCollection()
            : base(new List<T>())
        {
        }

        /// <summary>
        /// ReadOnlyCollection wraps the given list without copying it, so later changes made
        /// through that list also appear here.
        /// </summary>
        internal GamerCollection(List<T> list)
            : base(list)
        {
        }

        internal void AddGamer(T gamer)
        {
            Items.Add(gamer);
        }

        internal void RemoveGamer(T gamer)
        {
            Items.Remove(gamer);
        }

        internal void RemoveGamerAt(int index)
        {
            Items.RemoveAt(index);
        }
    }
}
