/*
 * Fixed list of eight nullable integer session properties, where null means unset. WriteToPacket
 * and ReadFromPacket carry them as a count followed by one Int32 each, with PseudoNullValue
 * standing in for null. MatchesSearchProperties treats the set values of a search as filters on a
 * game's values. The list never changes size: the IList members that would add or remove entries
 * throw NotSupportedException, and only the indexers and Update change values.
 */
using System;
using FalconUDP;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Xna.Framework.Net
{
    public class NetworkSessionProperties : IList<int?>
    {
        const int PropertyCount = 8;
        /// <summary>
        /// Sentinel written in place of null, so any stored value equal to it reads back as null.
        /// </summary>
        const int PseudoNullValue = int.MinValue + 1;

        List<int?> properties;

        public int Count { get { return PropertyCount; } }


        /// <summary>
        /// Constructs a new NetworkSessionProperties object.
        /// </summary>
        public NetworkSessionProperties()
        {
            // Starts with eight null entries, so Count and the indexer cover indices 0 to 7 from
            // the start.
            this.properties = new List<int?>(new int?[PropertyCount]);
        }

        internal void WriteToPacket(Packet packet)
        {
            // Count is always 8. It is written as a UInt16 so the reader knows how many Int32
            // values follow.
            packet.WriteUInt16((ushort)Count);

            foreach (int? prop in properties)
            {
                if (prop.HasValue)
                {
                    packet.WriteInt32(prop.Value);
                }
                else
                {
                    packet.WriteInt32(PseudoNullValue);
                }
            }
        }

        internal static NetworkSessionProperties ReadFromPacket(Packet packet)
        {
            NetworkSessionProperties messageProperties = new NetworkSessionProperties();

            ushort propCount = packet.ReadUInt16();

            for (int i = 0; i < propCount; i++)
            {
                int value = packet.ReadInt32();

                // Values beyond the eighth are still read, so the packet position ends past them,
                // but they are dropped. If fewer than eight arrive, the remaining entries stay
                // null.
                if (i >= PropertyCount)
                    continue;

                if (value == PseudoNullValue)
                    messageProperties.properties[i] = null;
                else
                    messageProperties.properties[i] = value;
            }

            return messageProperties;
        }

        public void Update(List<Tuple<int,int?>> newValues)
        {
            foreach( var newValue in newValues )
            {
                // Each tuple is (index, value). An index outside 0 to 7 makes the list indexer
                // throw ArgumentOutOfRangeException, and the entries applied before it stay
                // changed.
                this.properties[newValue.Item1] = newValue.Item2;
            }
        }
	
        /// <summary>
        /// A null search matches every game. Each search value that is set must equal the game's
        /// value, and unset search values match anything. Example: a search with index 0 set to 5
        /// matches a game whose index 0 is 5, and fails against 4 or null.
        /// </summary>
        internal bool MatchesSearchProperties(NetworkSessionProperties searchProperties)
        {
            if (searchProperties == null) return true;


            for (int i = 0; i < Math.Min(this.Count, searchProperties.Count); i++)
            {
                int? gameProperty = properties[i];
                int? searchProperty = searchProperties[i];

                if (searchProperty.HasValue)
                {
                    if (!gameProperty.HasValue)
                        return false;

                    if (searchProperty.Value != gameProperty.Value)
                        return false;
                }
            }

            return true;
        }

        #region IList<int?> Members

        public int? this[int i]
        {
            get { return properties[i]; }
            set { properties[i] = value; }
        }

        #endregion

        #region IEnumerable<int?> Members

        public IEnumerator<int?> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator<int?> IEnumerable<int?>.GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        #endregion

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        #endregion
        
        #region IList<int?> Members

        int IList<int?>.IndexOf(int? item)
        {
            return properties.IndexOf(item);
        }

        void IList<int?>.Insert(int index, int? item)
        {
            throw new NotSupportedException();
        }

        void IList<int?>.RemoveAt(int index)
        {
            throw new NotSupportedException();
        }

        int? IList<int?>.this[int index]
        {
            get { return properties[index]; }
            set { properties[index] = value; }
        }

        #endregion

        #region ICollection<int?> Members

        void ICollection<int?>.Add(int? item)
        {
            throw new NotSupportedException();
        }

        void ICollection<int?>.Clear()
        {
            throw new NotSupportedException();
        }

        bool ICollection<int?>.Contains(int? item)
        {
            return properties.Contains(item);
        }

        void ICollection<int?>.CopyTo(int?[] array, int arrayIndex)
        {
            properties.CopyTo(array, arrayIndex);
        }

        int ICollection<int?>.Count
        {
            get { return PropertyCount; }
        }

        bool ICollection<int?>.IsReadOnly
        {
            get { return false; }
        }

        bool ICollection<int?>.Remove(int? item)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
