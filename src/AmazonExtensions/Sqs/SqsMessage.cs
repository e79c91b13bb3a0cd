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
            set => Header["version"] = value;
        }

        public string Type
        {
            set => Header["type"] = value;
        }

        public Guid? TransactionId
        {
            set => Header["transactionId"] = value.ToString();
        }

        public string ReplyType
        {
            set => Header["replyType"] = value;
        }

        public string ReplyTo
        {
            set => Header["replyTo"] = value;
        }

        public T Data { get; set; }

        public string SentTo { get; set; }

        public SqsMessage()
        {
            Header = new Dictionary<string, string>();
        }

        public SqsMessage<T> GenerateId()
        {
            TransactionId = Guid.NewGuid();
            return this;
        }

        public override string ToString()
        {
            return $"dest:{SentTo ?? "self"} header: {string.Join(";", Header.Select(x=> x.Key + ":" + x.Value))} body:{Data}";
        }
    }
}
