using System;
namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Does not fully mirror the xbla property types, only the basic ones. No support for DateTime, as CLR uses Int32
    /// (Unix Time) to dlescribe it. We can serialize number of ticks, but then
    /// the property would not show up in the leaderboards under the right index.
    /// </summary>
    internal enum PropertyType : byte
    {
        /// <summary>
        /// The values are written as a byte, so the numbering is fixed once the data has been
        /// stored.
        /// </summary>
        DateTime = 0,//note that we actually apply an Enum to the serialized int32 representing DateTime
        Double = 1,
        Int32 = 2,
        Int64 = 3,
        LeaderboardOutcome = 4, //do not use this for serialization - this is an enum of type outcome
        Single = 5,
        Stream = 6,
        String = 7,
        TimeSpan = 8, //this is an int64 internally.
    }
}
