/*
 * Builds an outgoing SQS message: write-only properties store version, type, transaction id and
 * reply routing in the Header dictionary under OperationInfo attribute names, next to a typed Data
 * payload and an optional destination. The non-generic form fixes the payload to MessageBody.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TelleRo.AmazonExtensions.Sqs
{
    public class SqsMessage : SqsMessage<MessageBody>
    {
    }

    public class SqsMessage<T> where T: MessageBody
    {
        public IDictionary<string, string> Header { get; }

        public string Version
        {
            set => Header[OperationInfo.VersionAttributeName] = value;
        }

        public string Type
        {
            set => Header[OperationInfo.TypeAttributeName] = value;
        }

        public Guid? TransactionId
        {
            // A null id stores an empty string, since a Nullable without a value prints as empty.
            set => Header[OperationInfo.TransactionIdAttributeName] = value.ToString();
        }

        public string ReplyType
        {
            set => Header[OperationInfo.ReplyTypeAttributeName] = value;
        }

        public string ReplyTo
        {
            set => Header[OperationInfo.ReplyToAttributeName] = value;
        }

        public T Data { get; set; }

        public string SentTo { get; set; }

        public SqsMessage()
        {
            Header = new Dictionary<string, string>();
        }

        /// <summary>
        /// Sets a new random transaction id and returns the same instance for chaining.
        /// </summary>
        public SqsMessage<T> GenerateId()
        {
            TransactionId = Guid.NewGuid();
            return this;
        }

        public override string ToString()
        {
            // With no SentTo and headers a=1 and b=2 this gives "dest:self header: a:1;b:2 body:"
            // followed by Data's text, or nothing when Data is null.
            return $"dest:{SentTo ?? "self"} header: {string.Join(";", Header.Select(x=> x.Key + ":" + x.Value))} body:{Data}";
        }
    }
}
