/*
 * Exercises SqsClient against a fresh queue. The tests cover sending a typed message and reading
 * back its body and attributes, returning a message to the queue, deleting it, dropping attributes
 * that have no value, and the error raised for a queue that does not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using TelleRo.AmazonExtensions.Sqs;
using Xunit;

namespace TelleRo.AmazonExtensions.Tests
{
    public class SqsClientTests
    {
        [Fact]
        public async Task SendsReceivesRefusesAndDeletes()
        {
            var queue = await StandIn.Queue();
            // The queue name from StandIn.Queue becomes the client's default queue, which Receive
            // reads from.
            using var client = new SqsClient(Options.Create(StandIn.Sqs(queue)));
            var id = Guid.NewGuid();

            await client.Send(new SqsMessage<MessageBody<string>>
            {
                Version = "1", Type = "order", TransactionId = id, ReplyTo = "replies", ReplyType = "order-done",
                Data = new MessageBody<string>("ten apples")
            });

            var message = Assert.Single((await client.Receive()).Messages);
            Assert.Equal("ten apples", JsonConvert.DeserializeObject<MessageBody<string>>(message.Body).Data);
            // Dictionary equality means exactly these five camelCase attributes are sent, with the
            // transaction id written as its Guid string.
            Assert.Equal(
                new Dictionary<string, string>
                {
                    ["version"] = "1", ["type"] = "order", ["transactionId"] = id.ToString(), ["replyTo"] = "replies", ["replyType"] = "order-done"
                },
                message.MessageAttributes.ToDictionary(x => x.Key, x => x.Value.StringValue));

            // A delay of 0 makes the refused message visible again at once, so the next Receive
            // returns the same MessageId.
            await client.Refuse(message.ReceiptHandle, 0);
            var again = Assert.Single((await client.Receive()).Messages);
            Assert.Equal(message.MessageId, again.MessageId);

            await client.Delete(again.ReceiptHandle);
            // Count includes in-flight messages, so zero shows the delete removed the message
            // rather than merely hiding it.
            Assert.Equal(0, await StandIn.Count(queue));
        }

        [Fact]
        public async Task AttributeWithoutValueIsLeftOut()
        {
            var queue = await StandIn.Queue();
            using var client = new SqsClient(Options.Create(StandIn.Sqs(queue)));

            // This overload takes a raw body, an attribute map and a queue name.
            await client.Send(new MessageBody<string>("x"), new Dictionary<string, string> { ["type"] = "note", ["version"] = null }, queue);

            var message = Assert.Single((await client.Receive()).Messages);
            // The attribute with a null value is left out of the sent message rather than sent
            // empty.
            Assert.Equal(new[] { "type" }, message.MessageAttributes.Keys);
        }

        [Fact]
        public async Task SendingToMissingQueueFails()
        {
            using var client = new SqsClient(Options.Create(StandIn.Sqs("queue")));

            // ThrowsAsync requires exactly System.Exception, not a subclass, carrying the fixed
            // message below.
            var error = await Assert.ThrowsAsync<Exception>(() =>
                client.Send(new MessageBody(), new Dictionary<string, string>(), "missing" + Guid.NewGuid().ToString("N")));

            Assert.Equal("Error in send message.", error.Message);
        }
    }
}
