/*
 * Queue operations over SQS: receiving a batch, sending a typed message body either as a prepared
 * SqsMessage or with string attributes to a named queue, deleting by receipt handle, and refusing
 * a message with a visibility timeout. DefaultQueue names this client's own queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Amazon.SQS.Model;

namespace TelleRo.AmazonExtensions.Sqs
{
    public interface ISqsClient : IDisposable
    {
        string DefaultQueue { get; }

        Task<ReceiveMessageResponse> Receive(int count = 1, CancellationToken token = default(CancellationToken));

        Task<SendMessageResponse> Send<T>(SqsMessage<T> message, CancellationToken token = default(CancellationToken)) where T : MessageBody;

        Task<SendMessageResponse> Send<T>(T obj, IDictionary<string, string> attributes, string queueName, CancellationToken token = default(CancellationToken)) where T : MessageBody;

        Task<DeleteMessageResponse> Delete(string receiptHandle, CancellationToken token = default(CancellationToken));

        Task<ChangeMessageVisibilityResponse> Refuse(string receiptHandle, int timeout = 0, CancellationToken token = default(CancellationToken));
    }
}
