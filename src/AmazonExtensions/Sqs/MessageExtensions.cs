/*
 * Reads a received SQS Message into an OperationInfo. Each header comes from a string message
 * attribute whose name OperationInfo defines. A missing attribute becomes null, except the
 * transaction id, which falls back to a new GUID string so every operation carries one.
 */
namespace TelleRo.AmazonExtensions.Sqs
{
    using Amazon.SQS.Model;
    using System;

    /// <summary>
    /// Defines the <see cref="MessageExtensions" />
    /// </summary>
    internal static class MessageExtensions
    {
        /// <summary>
        /// The FindAttributeStringValue
        /// </summary>
        /// <param name="message">The message<see cref="Message"/></param>
        /// <param name="name">The name<see cref="string"/></param>
        /// <returns>The <see cref="string"/></returns>
        public static string FindAttributeStringValue(this Message message, string name)
        {
            // Returns null when the attribute is absent, so a missing header is never an exception
            // here.
            if (message.MessageAttributes.TryGetValue(name, out MessageAttributeValue val))
            {
                return val.StringValue;
            }
            return null;
        }

        /// <summary>
        /// The ToOperationInfo
        /// </summary>
        /// <param name="message">The message<see cref="Message"/></param>
        /// <returns>The <see cref="OperationInfo"/></returns>
        public static OperationInfo ToOperationInfo(this Message message)
        {
            // Id is a new GUID on every call and is not read from the message. An empty body
            // becomes null, so the body deserialization in OperationInfo.ToResult and ToError is
            // skipped for it.
            return new OperationInfo
            {
                Id = Guid.NewGuid(),
                Version = message.FindAttributeStringValue(OperationInfo.VersionAttributeName),
                TransactionId = message.FindAttributeStringValue(OperationInfo.TransactionIdAttributeName) ?? Guid.NewGuid().ToString(),
                Type = message.FindAttributeStringValue(OperationInfo.TypeAttributeName),
                ReplyTo = message.FindAttributeStringValue(OperationInfo.ReplyToAttributeName),
                ReplyType = message.FindAttributeStringValue(OperationInfo.ReplyTypeAttributeName),
                Body = string.IsNullOrEmpty(message.Body) ? null : message.Body,
                ReceiptHandle = message.ReceiptHandle
            };
        }
    }
}
