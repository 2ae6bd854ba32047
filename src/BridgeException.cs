using System;

namespace PelriZo.InSitu
{
    /// <summary>A failure carrying a code that ends up, verbatim, in the page's rejection.</summary>
    internal sealed class BridgeException : Exception
    {
        /// <summary>
        /// The code doubles as the exception message, so logs show the same text the page receives.
        /// </summary>
        public BridgeException(string code) : base(code)
        {
            Code = code;
        }

        public BridgeException(string code, Exception innerException) : base(code, innerException)
        {
            Code = code;
        }

        public string Code { get; private set; }
    }
}
