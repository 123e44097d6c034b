namespace Microsoft.Xna.Framework.Net
{

    /// <summary>
    /// Used by asyncronous network calls, when the operation succeeds, then result is set to success and the 
    /// TReturnData is set to the returned data.
    /// </summary>
    /// <typeparam name="TReturnValue">Return data</typeparam>
    public delegate void NetOperationCallback<TReturnValue>(NetOperationResult<TReturnValue> result);
}
