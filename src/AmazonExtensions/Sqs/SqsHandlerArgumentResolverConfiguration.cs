namespace TelleRo.AmazonExtensions.Sqs
{
    using System.Reflection;

    /// <summary>
    /// Defines the <see cref="SqsHandlerArgumentResolverConfiguration" />
    /// </summary>
    public class SqsHandlerArgumentResolverConfiguration
    {
        /// <summary>
        /// Gets or sets the Assemblies
        /// </summary>
        public Assembly[] Assemblies { get; set; }
    }
}
