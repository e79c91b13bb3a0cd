namespace TelleRo.AmazonExtensions.Sqs
{
    /// <summary>
    /// Defines the <see cref="Command" />
    /// </summary>
    public abstract class Command
    {
        public MessageContext Context { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Command"/> class.
        /// </summary>
        protected Command()
        {
            // Every command starts with an empty context that has no parent, so Context is
            // non-null unless a caller replaces it.
            this.Context = new MessageContext();
        }
    }
}
