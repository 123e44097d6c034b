/*
 * Carries the outcome of a network operation: a success flag, a failure message and an optional
 * typed value, all settable only through the constructors.
 */
namespace Microsoft.Xna.Framework.Net
{
	public class NetOperationResult<TReturnValue>
	{
		public bool Success { get; private set; }
		public string NonSuccessMessage { get; private set; }
		public TReturnValue ReturnValue { get; private set; }
		/// <summary>
		/// Shared instance with a null message and ReturnValue left at its type's default.
		/// </summary>
		public static readonly NetOperationResult<TReturnValue> SuccessResult = new NetOperationResult<TReturnValue>(true, null);

		public NetOperationResult(bool success, string nonSuccessMessage)
		{
			this.Success = success;
			this.NonSuccessMessage = nonSuccessMessage;
		}

		public NetOperationResult(bool success, string nonSuccessMessage, TReturnValue returnValue)
			: this(success, nonSuccessMessage)
		{
			this.ReturnValue = returnValue;
		}
	}
}
