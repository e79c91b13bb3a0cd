namespace TelleRo.AmazonExtensions.Sqs
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Defines the <see cref="MessageBody" />
    /// </summary>
    [DataContract]
    public class MessageBody
    {
        /// <summary>
        /// Gets or sets the Context
        /// </summary>
        [DataMember(Name = "Context")]
        public MessageContext Context { get; set; }

        /// <summary>
        /// Gets or sets the Error
        /// </summary>
        [DataMember(Name = "Error")]
        public Error Error { get; set; }
    }

    /// <summary>
    /// Defines the <see cref="MessageBody{T}" />
    /// </summary>
    /// <typeparam name="T"></typeparam>
    [DataContract]
    public class MessageBody<T> : MessageBody
    {
        /// <summary>
        /// Gets or sets the Data
        /// </summary>
        [DataMember(Name = "Data")]
        public T Data { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBody{T}"/> class.
        /// </summary>
        public MessageBody() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageBody{T}"/> class.
        /// </summary>
        /// <param name="data">The data<see cref="T"/></param>
        public MessageBody(T data)
        {
            // Only Data is set. Context and Error from the base class stay null until assigned.
            this.Data = data;
        }
    }
}
