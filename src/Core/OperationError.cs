using System;

namespace Prirenix.Core
{
    /// <summary>
    /// Thrown when an operation's file holds no operation.
    /// </summary>
    public class OperationError : Exception
    {
        public OperationError() {}
    }
}
