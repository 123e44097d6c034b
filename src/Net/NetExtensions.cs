/*
 * Adds lookup helpers to gamer collections. They match gamers by object identity or by integer Id,
 * using a linear scan.
 */
using System;
using Microsoft.Xna.Framework.GamerServices;
namespace Microsoft.Xna.Framework.Net
{
    internal static class NetExtensions
    {
        /// <summary>
        /// Compares references rather than Ids, so a different object with the same Id counts as
        /// absent.
        /// </summary>
        internal static bool Contains(this GamerCollection<NetworkGamer> collection, NetworkGamer gamer)
        {
            foreach(NetworkGamer g in collection)
            {
                if(Object.ReferenceEquals(g, gamer))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns the first gamer whose Id matches. On no match, or on an empty collection, gamer
        /// is null and the result is false.
        /// </summary>
        internal static bool TryFindNetworkGamer(this GamerCollection<NetworkGamer> collection, int gamerId, out NetworkGamer gamer)
        {
            foreach (NetworkGamer g in collection) 
            {
                if(g.Id == gamerId)
                {
                    gamer = g;
                    return true;
                }
            }

            gamer = null;
            return false;
        }

        /// <summary>
        /// Runs the same scan for local gamers, so callers get a LocalNetworkGamer without casting.
        /// </summary>
        internal static bool TryLocalFindNetworkGamer(this GamerCollection<LocalNetworkGamer> collection, int gamerId, out LocalNetworkGamer gamer)
        {
            foreach (LocalNetworkGamer g in collection) 
            {
                if(g.Id == gamerId)
                {
                    gamer = g;
                    return true;
                }
            }

            gamer = null;
            return false;
        }
    }

}
