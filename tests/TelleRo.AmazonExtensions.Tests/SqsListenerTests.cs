using System;
using System.Linq;
using System.Threading.Tasks;
using Amazon.SQS.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using TelleRo.AmazonExtensions.Sqs;
using Xunit;

namespace TelleRo.AmazonExtensions.Tests
{
    // A service host with the listener on its own queue; replies go to a client queue.
    public class SqsListenerTests : IAsyncLifetime
    {
        private IHost _host;
        private string _service;
        private string _client;
        private SqsClient _replies;

        public async Task InitializeAsync()
        {
            _service = await StandIn.Queue();
            _client = await StandIn.Queue();
            // Its default queue is the client queue, so Receive and Delete on it read replies.
            _replies = new SqsClient(Options.Create(StandIn.Sqs(_client)));
            // The host's only SQS options point at the service queue, and AddSqsListener scans
            // this assembly for the SqsMessage handlers.
            _host = new HostBuilder()
                .ConfigureServices(services => services
                    .AddLogging()
                    .AddSingleton(Options.Create(StandIn.Sqs(_service)))
                    .AddSqsClient()
                    .AddSqsListener(typeof(SqsListenerTests).Assembly))
                .Build();
            await _host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _host.StopAsync();
            _host.Dispose();
            _replies.Dispose();
        }

        /// <summary>
        /// SentTo sends the message to the service queue even though the sending client's default
        /// queue is the client queue. The "caller" entry becomes the parent context that the
        /// handler sees.
        /// </summary>
        private Task Send(string type, object data, string replyTo, string replyType, string version = "1", Guid? id = null, Error error = null)
        {
            var context = new MessageContext { ["caller"] = "test" };
            return _replies.Send(new SqsMessage<MessageBody<object>>
            {
                Version = version, Type = type, ReplyTo = replyTo, ReplyType = replyType, TransactionId = id ?? Guid.NewGuid(),
                SentTo = _service, Data = new MessageBody<object> { Context = context, Data = data, Error = error }
            });
        }

        /// <summary>
        /// Each Receive long-polls for up to a second on these queues, so the loop ends near the
        /// deadline and returns null if no reply arrived. The reply is deleted so a later call
        /// cannot see it again.
        /// </summary>
        private async Task<Message> Reply(int seconds = 10)
        {
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until;)
            {
                var message = (await _replies.Receive()).Messages.FirstOrDefault();
                if (message != null)
                {
                    await _replies.Delete(message.ReceiptHandle);
                    return message;
                }
            }
            return null;
        }

        private static async Task<bool> Within(int seconds, Func<Task<bool>> condition)
        {
            // Checks the condition every 100 ms until it holds or the time runs out.
            for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(100))
            {
                if (await condition())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts visible and in-flight messages, so it holds only once the listener has deleted
        /// the message, not just received it.
        /// </summary>
        private Task<bool> ServiceQueueEmpties() => Within(5, async () => await StandIn.Count(_service) == 0);

        [Fact]
        public async Task ResultIsRepliedWithReplyTypeAndTransaction()
        {
            var id = Guid.NewGuid();
            await Send("greet", new { Name = "Ann" }, _client, "greet-result", id: id);

            var reply = await Reply();
            Assert.Equal("Hello, Ann", JsonConvert.DeserializeObject<MessageBody<string>>(reply.Body).Data);
            Assert.Equal("greet-result", reply.MessageAttributes["type"].StringValue);
            Assert.Equal(id.ToString(), reply.MessageAttributes["transactionId"].StringValue);
            Assert.True(await ServiceQueueEmpties());

            var context = GreetHandler.Last.Context;
            // The listener fills the handler's context with the message's type and replyTo, and
            // the sender's context becomes its Parent.
            Assert.Equal(("greet", _client), (context["type"], context["replyTo"]));
            Assert.Equal("test", context.Parent["caller"]);
        }

        [Fact]
        public async Task UnitResultSendsNoReply()
        {
            await Send("shouted", new { }, _client, "shouted-result");

            Assert.True(await ServiceQueueEmpties());
            // Two seconds with nothing on the client queue shows a Unit result produces no reply.
            Assert.Null(await Reply(2));
        }

        /// <summary>
        /// Expected codes: 1000 for an unsupported version, 1001 for an unknown or missing type,
        /// 2000 from the handler's own exception, and 1100 for any other handler exception.
        /// </summary>
        [Theory]
        [InlineData("greet", "2", "Ann", 1000)]
        [InlineData("wave", "1", "Ann", 1001)]
        [InlineData(null, "1", "Ann", 1001)]
        [InlineData("greet", "1", "", 2000)]
        [InlineData("shout", "1", "Ann", 1100)]
        public async Task FailuresAreRepliedAsErrors(string type, string version, string name, int code)
        {
            await Send(type, new { Name = name }, _client, "answer", version);

            var reply = await Reply();
            Assert.Equal(code, JsonConvert.DeserializeObject<MessageBody>(reply.Body).Error.Code);
            // Even an error reply carries the sender's ReplyType as its type.
            Assert.Equal("answer", reply.MessageAttributes["type"].StringValue);
            Assert.True(await ServiceQueueEmpties());
        }

        [Fact]
        public async Task FailureWithoutReplyToIsRefusedAndComesBack()
        {
            // Calls is shared by all tests, so only growth from this starting value counts.
            var calls = ShoutHandler.Calls;
            await Send("shout", new { Name = "Ann" }, null, null);

            // With no ReplyTo the failure cannot be answered, so the message is refused and
            // delivered again; a second call inside eight seconds proves the redelivery.
            Assert.True(await Within(8, () => Task.FromResult(ShoutHandler.Calls >= calls + 2)));
        }

        [Fact]
        public async Task ErrorReplyIsForwardedToTheParentsReplyTo()
        {
            await Send("relay", new { Name = "Ann" }, _client, "relay-result");

            // The chain runs: relay sends shout to the service queue, shout fails with 1100, the
            // error returns as "shouted", and the listener forwards it to the relay's replyTo
            // under the relay's reply type.
            var reply = await Reply();
            var error = JsonConvert.DeserializeObject<MessageBody>(reply.Body).Error;
            Assert.Equal((1100, "cannot shout Ann"), (error.Code, error.Message));
            Assert.Equal("relay-result", reply.MessageAttributes["type"].StringValue);
            Assert.True(await ServiceQueueEmpties());

            // An error reply with no parent to forward it to is dropped, not left to come back.
            await Send("shouted", null, null, null, error: error);
            // An empty service queue, counting in-flight messages, shows this message was deleted
            // rather than refused for redelivery.
            Assert.True(await ServiceQueueEmpties());
        }

        [Fact]
        public void OneMessageNameForTwoHandlersIsRefused()
        {
            var assembly = typeof(SqsListenerTests).Assembly;
            // Listing the assembly twice registers every SqsMessage name twice.
            var options = Options.Create(new SqsHandlerArgumentResolverConfiguration { Assemblies = new[] { assembly, assembly } });

            Assert.Throws<InvalidOperationException>(() => new HandlerArgumentResolver(options));
        }
    }
}
