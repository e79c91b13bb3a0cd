namespace TelleRo.AmazonExtensions.Sqs
{
    /// <summary>
    /// Defines the <see cref="Error" />
    /// </summary>
    public class Error
    {
        /// <summary>
        /// Gets or sets the Code
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Gets or sets the Message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the Details
        /// </summary>
        public string Details { get; set; }
    }
}
