namespace TelleRo.AmazonExtensions.Sqs
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines the <see cref="OperationInfo" />
    /// </summary>
    internal class OperationInfo
    {
        /// <summary>
        /// Defines the OperationIdAttributeName
        /// </summary>
        public const string OperationIdAttributeName = "operationId";

        /// <summary>
        /// Defines the VersionAttributeName
        /// </summary>
        public const string VersionAttributeName = "version";

        /// <summary>
        /// Defines the TransactionIdAttributeName
        /// </summary>
        public const string TransactionIdAttributeName = "transactionId";

        /// <summary>
        /// Defines the TypeAttributeName
        /// </summary>
        public const string TypeAttributeName = "type";

        /// <summary>
        /// Defines the ReplyToAttributeName
        /// </summary>
        public const string ReplyToAttributeName = "replyTo";

        /// <summary>
        /// Defines the ReplyTypeAttributeName
        /// </summary>
        public const string ReplyTypeAttributeName = "replyType";

        /// <summary>
        /// Gets or sets the Id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets the Version
        /// </summary>
        public string Version { get; internal set; }

        /// <summary>
        /// Gets or sets the TransactionId
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Gets or sets the Type
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the ReplyTo
        /// </summary>
        public string ReplyTo { get; set; }

        /// <summary>
        /// Gets or sets the ReplyType
        /// </summary>
        public string ReplyType { get; set; }

        /// <summary>
        /// Gets or sets the Body
        /// </summary>
        public string Body { get; set; }

        /// <summary>
        /// Gets or sets the ReceiptHandle
        /// </summary>
        public string ReceiptHandle { get; set; }

        /// <summary>
        /// The ToResult
        /// </summary>
        /// <param name="result">The result<see cref="object"/></param>
        /// <returns>The <see cref="MessageBody{object}"/></returns>
        public MessageBody<object> ToResult(object result)
        {
            // The incoming body is parsed only to carry its Context into the reply; its Data and
            // Error are dropped. Malformed JSON in Body throws here.
            var body = this.Body == null ? null : JsonConvert.DeserializeObject<MessageBody>(this.Body);
            return new MessageBody<object>()
            {
                Context = body?.Context,
                Data = result
            };
        }

        /// <summary>
        /// The ToError
        /// </summary>
        /// <param name="code">The code<see cref="int"/></param>
        /// <param name="message">The message<see cref="string"/></param>
        /// <param name="details">The details<see cref="string"/></param>
        /// <returns>The <see cref="MessageBody"/></returns>
        public MessageBody ToError(int code, string message, string details)
        {
            // Same parsing as ToResult: the reply keeps the request's context, has no Data, and
            // carries an Error built from the arguments.
            var body = this.Body == null ? null : JsonConvert.DeserializeObject<MessageBody>(this.Body);
            return new MessageBody()
            {
                Context = body?.Context,
                Error = new Error
                {
                    Code = code,
                    Message = message,
                    Details = details
                }
            };
        }

        /// <summary>
        /// The ToError
        /// </summary>
        /// <param name="context">The context<see cref="MessageContext"/></param>
        /// <param name="error">The error<see cref="Error"/></param>
        /// <returns>The <see cref="MessageBody"/></returns>
        public MessageBody ToError(MessageContext context, Error error)
        {
            // Uses the given context as is; Body is not read.
            return new MessageBody()
            {
                Context = context,
                Error = error
            };
        }

        /// <summary>
        /// The ToContext
        /// </summary>
        /// <returns>The <see cref="Dictionary{string, object}"/></returns>
        public Dictionary<string, object> ToContext()
        {
            // Plain dictionary of the routing values. Unlike ToContext(parent), it leaves out
            // operationId and has no parent. Any value may be null.
            return new Dictionary<string, object>()
            {
                { VersionAttributeName, this.Version },
                { TransactionIdAttributeName, this.TransactionId },
                { TypeAttributeName, this.Type },
                { ReplyTypeAttributeName, this.ReplyType },
                { ReplyToAttributeName, this.ReplyTo }
            };
        }

        /// <summary>
        /// The ToContext
        /// </summary>
        /// <param name="parent">The parent<see cref="MessageContext"/></param>
        /// <returns>The <see cref="MessageContext"/></returns>
        public MessageContext ToContext(MessageContext parent)
        {
            // The new context is a child of parent. operationId is stored as the Guid itself, and
            // the other values are strings that may be null. Assigning through the indexer means a
            // repeated key would overwrite rather than throw.
            return new MessageContext(parent)
            {
                [OperationIdAttributeName] = this.Id,
                [VersionAttributeName] = this.Version,
                [TransactionIdAttributeName] = this.TransactionId,
                [TypeAttributeName] = this.Type,
                [ReplyTypeAttributeName] = this.ReplyType,
                [ReplyToAttributeName] = this.ReplyTo
            };
        }

        /// <summary>
        /// The ToAttributes
        /// </summary>
        /// <returns>The <see cref="Dictionary{string, string}"/></returns>
        public Dictionary<string, string> ToAttributes()
        {
            // For an outgoing reply, type is set from ReplyType, so the receiver sees the
            // requested reply type as the message type. For example, Type "a" with ReplyType "b"
            // sends type "b". replyTo and replyType are not forwarded, and null values are dropped
            // by SqsClient.Send.
            return new Dictionary<string, string>()
            {
                { VersionAttributeName, this.Version },
                { TransactionIdAttributeName, this.TransactionId },
                { TypeAttributeName, this.ReplyType }
            };
        }
    }
}
