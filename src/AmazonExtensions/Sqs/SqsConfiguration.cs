namespace TelleRo.AmazonExtensions.Sqs
{
    /// <summary>
    /// Defines the <see cref="SqsConfiguration" />
    /// </summary>
    public class SqsConfiguration
    {
        /// <summary>
        /// Gets or sets the ServiceUrl
        /// </summary>
        public string ServiceUrl { get; set; }

        /// <summary>
        /// Gets or sets the Region
        /// </summary>
        public string Region { get; set; }

        /// <summary>
        /// Gets or sets the AccessKey
        /// </summary>
        public string AccessKey { get; set; }

        /// <summary>
        /// Gets or sets the SecretKey
        /// </summary>
        public string SecretKey { get; set; }

        /// <summary>
        /// Gets or sets the QueueName
        /// </summary>
        public string QueueName { get; set; }
    }
}
