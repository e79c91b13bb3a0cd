namespace TelleRo.AmazonExtensions
{
    using TelleRo.AmazonExtensions.S3;
    using TelleRo.AmazonExtensions.Sqs;
    using Microsoft.Extensions.Options;

    /// <summary>
    /// Defines the <see cref="AwsConfiguration" />
    /// </summary>
    public class AwsConfiguration
    {
        /// <summary>
        /// Gets or sets the AccessKey
        /// </summary>
        public string AccessKey { get; set; }

        /// <summary>
        /// Gets or sets the SecretKey
        /// </summary>
        public string SecretKey { get; set; }

        /// <summary>
        /// Gets or sets the Sqs
        /// </summary>
        public SqsConfiguration Sqs { get; set; }

        /// <summary>
        /// Gets or sets the S3
        /// </summary>
        public S3Configuration S3 { get; set; }

        /// <summary>
        /// Gets the SqsOptions
        /// </summary>
        public IOptions<SqsConfiguration> SqsOptions
        {
            get
            {
                // The getter fills the Sqs object in place, so the fallback keys stay on it after
                // the first read. Only null keys are replaced, not empty ones. A null Sqs section
                // throws here.
                var cfg = this.Sqs;
                cfg.AccessKey ??= this.AccessKey;
                cfg.SecretKey ??= this.SecretKey;

                return Options.Create(cfg);
            }
        }

        /// <summary>
        /// Gets the S3Options
        /// </summary>
        public IOptions<S3Configuration> S3Options
        {
            get
            {
                // Works the same way as SqsOptions: S3 takes the top-level keys only where its own
                // keys are null, and the change stays on the S3 object.
                var cfg = this.S3;
                cfg.AccessKey ??= this.AccessKey;
                cfg.SecretKey ??= this.SecretKey;

                return Options.Create(cfg);
            }
        }
    }
}
