/*
 * MediatR requests and handlers that the listener finds by their SqsMessage names when it scans
 * this assembly. Greet answers with a greeting or fails with a coded exception. Shout always
 * fails, and Shouted returns Unit. Relay sends a Shout to the service's own queue, so that the
 * shout's error comes back as a "shouted" message. Static fields let the tests see what the
 * handlers received and how often they ran.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using TelleRo.AmazonExtensions.Sqs;

namespace TelleRo.AmazonExtensions.Tests
{
    // Handlers as a service that uses the listener would write them.
    public class Greet : Command, IRequest<string>
    {
        public string Name { get; set; }
    }

    public class GreetHandler : IRequestHandler<Greet, string>
    {
        /// <summary>
        /// Static, so a test can read the Context the listener filled in after the handler has run
        /// on the host's side.
        /// </summary>
        public static Greet Last;

        [SqsMessage("greet")]
        public Task<string> Handle(Greet request, CancellationToken token)
        {
            Last = request;
            if (string.IsNullOrEmpty(request.Name))
            {
                // The listener tests expect code 2000 in the error reply for an empty name, so the
                // handler's own code is carried through.
                throw new ArgumentHandlerException(2000, "A name is needed.");
            }
            return Task.FromResult($"Hello, {request.Name}");
        }
    }

    public class Shout : Command, IRequest<string>
    {
        public string Name { get; set; }
    }

    public class ShoutHandler : IRequestHandler<Shout, string>
    {
        /// <summary>
        /// Counts every delivery across all tests, so a test records its starting value before it
        /// sends.
        /// </summary>
        public static int Calls;

        [SqsMessage("shout")]
        public Task<string> Handle(Shout request, CancellationToken token)
        {
            // Interlocked keeps the count exact if the listener runs deliveries on other threads.
            Interlocked.Increment(ref Calls);
            // Always throws. The listener tests expect code 1100 and this message text in the
            // resulting error reply.
            throw new InvalidOperationException($"cannot shout {request.Name}");
        }
    }

    public class Shouted : IRequest<Unit>
    {
    }

    public class ShoutedHandler : IRequestHandler<Shouted, Unit>
    {
        /// <summary>
        /// Returns Unit, which the listener tests expect to produce no reply at all.
        /// </summary>
        [SqsMessage("shouted")]
        public Task<Unit> Handle(Shouted request, CancellationToken token) => Task.FromResult(Unit.Value);
    }

    // Asks this service for a shout, whose error is to go back to whoever asked for the relay.
    public class Relay : Command, IRequest<Unit>
    {
        public string Name { get; set; }
    }

    public class RelayHandler : IRequestHandler<Relay, Unit>
    {
        /// <summary>
        /// The client registered with the host, so DefaultQueue is the service's own queue.
        /// </summary>
        private readonly ISqsClient _client;

        public RelayHandler(ISqsClient client)
        {
            _client = client;
        }

        [SqsMessage("relay")]
        public async Task<Unit> Handle(Relay request, CancellationToken token)
        {
            // ReplyTo is this service's queue and ReplyType is "shouted", so a failed shout
            // returns here as a Shouted message. Building the context from the relay's context
            // gives the shout a parent whose replyTo the error can follow back.
            await _client.Send(new SqsMessage<MessageBody<Shout>>
            {
                Version = "1", Type = "shout", ReplyTo = _client.DefaultQueue, ReplyType = "shouted",
                Data = new MessageBody<Shout> { Context = new MessageContext(request.Context), Data = new Shout { Name = request.Name } }
            }.GenerateId(), token);
            return Unit.Value;
        }
    }
}
