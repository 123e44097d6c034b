using System;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Use this to subscribe to chat messages broad cast. Either override you current callback, or
    /// optionally, combine them so you receive callbacks.
    /// </summary>
    /// <param name="hue">A hex value, intedned to work with slimdx/direct2d series of api's as
    /// color. the first byte is alpha(normally set to 0x18) while the last three, are
    /// hue, such as {hue = 0xff0000},</param>
    /// <param name="gamerTag">The name of the person who sent the message</param>
    /// <param name="message">The message.</param>
    /// <param name="time">The date time (server time the message was published encoded into UTC)</param>
    public delegate void ChatMessageCallback(byte hue, String gamerTag, String message, DateTime time);
}
