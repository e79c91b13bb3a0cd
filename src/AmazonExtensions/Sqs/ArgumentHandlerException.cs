namespace TelleRo.AmazonExtensions.Sqs
{
    using System;

    /// <summary>
    /// Defines the <see cref="ArgumentHandlerException" />
    /// </summary>
    public sealed class ArgumentHandlerException : Exception
    {
        /// <summary>
        /// Gets the Code
        /// </summary>
        public int Code { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ArgumentHandlerException"/> class.
        /// </summary>
        /// <param name="code">The code<see cref="int"/></param>
        /// <param name="message">The message<see cref="string"/></param>
        public ArgumentHandlerException(int code, string message)
            : base(message)
        {
            // The numeric code is kept apart from the message text, so callers can read it without
            // parsing the message.
            this.Code = code;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ArgumentHandlerException"/> class.
        /// </summary>
        /// <param name="code">The code<see cref="int"/></param>
        /// <param name="message">The message<see cref="string"/></param>
        /// <param name="inner">The inner<see cref="Exception"/></param>
        public ArgumentHandlerException(int code, string message, Exception inner)
            : base(message, inner)
        {
            // Same as the constructor above, but the causing exception is kept as InnerException.
            this.Code = code;
        }
    }
}
