// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
using System;

namespace FalconUDP
{
    /// <summary>
    /// The outcome of an operation: Success, or else why not and the exception if there was one.
    /// </summary>
    public class FalconOperationResult
    {
        public FalconOperationResult(bool success, string nonSuccessMessage, Exception ex = null)
        {
            this.Success = success;
            this.NonSuccessMessage = nonSuccessMessage;
            this.Exception = ex;
        }

        public bool Success { get; private set; }
        public string NonSuccessMessage { get; private set; }
        public Exception Exception { get; private set; }
    }

    /// <summary>
    /// The outcome of an operation that returns a value when it succeeds.
    /// </summary>
    public class FalconOperationResult<T> : FalconOperationResult
    {
        public FalconOperationResult(bool success, T returnValue)
            : base(success, null)
        {
            this.ReturnValue = returnValue;
        }

        public FalconOperationResult(bool success, string nonSuccessMessage, Exception ex = null)
            : base(success, nonSuccessMessage, ex)
        {
        }

        public T ReturnValue { get; private set; }
    }
}
