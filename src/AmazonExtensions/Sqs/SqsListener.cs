/*
 * Runs a hosted background loop that receives one SQS message at a time, turns it into an
 * OperationInfo and dispatches it by type name. A message with an unknown version or type is
 * answered with an error or refused. A known type starts a task that is not awaited, so the loop
 * receives again while earlier handlers still run; _started holds each task by operation id until
 * it ends. Each task either forwards an error carried in the body to a parent operation, or sends
 * the body through MediatR in its own DI scope and replies with the result, then deletes or
 * refuses the message.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Amazon.SQS.Model;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace TelleRo.AmazonExtensions.Sqs
{
    public sealed class SqsListener : BackgroundService
    {
        /// <summary>
        /// Only messages without a version or with exactly this version are processed; anything
        /// else is answered with code 1000.
        /// </summary>
        private const string Version = "1";
        /// <summary>
        /// Timeout handed to ISqsClient.Refuse when a message is given back to the queue.
        /// </summary>
        private const int TimeoutVisibility = 2;

        private ILogger _logger;
        private ISqsClient _client;
        /// <summary>
        /// Handler tasks in flight keyed by operation id; added in DoRun and removed in Run's
        /// finally block, which runs on handler continuations while the loop keeps adding, hence
        /// the concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Task> _started = new ConcurrentDictionary<Guid, Task>();
        private IServiceProvider _services;
        private IHandlerArgumentResolver _resolver;

        public SqsListener(ILogger<SqsListener> logger, ISqsClient client, IHandlerArgumentResolver resolver, IServiceProvider services)
        {
            _logger = logger ?? throw new ArgumentNullException("Invalid application log.");
            _client = client ?? throw new ArgumentNullException("Invalid SQS клиент.");
            _services = services ?? throw new ArgumentNullException(nameof(services));
            _resolver = resolver ?? throw new ArgumentNullException("Invalid argument handler resolver.");
        }

        /// <summary>
        /// Loops until cancellation: a cancellation during receive or processing is logged, and the
        /// loop condition then ends the service. Any other error is logged and the loop pauses one
        /// second before receiving again, so a failing queue does not cause a tight retry loop.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // получение сообщений из очереди
                    var response = await _client.Receive(token: token);
                    if (response.Messages.Any())
                    {
                        foreach (var message in response.Messages)
                        {
                            // Process returns once a handler task has started, not when it
                            // finishes, so messages of one batch are started one after another
                            // without waiting for each other.
                            await Process(_client, message.ToOperationInfo(), token);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogDebug("Recieve sqs messages canceled.");
                }
                catch (Exception err)
                {
                    _logger.LogError(err, "Failed to process sqs message");
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Errors from the version check, type resolution or the unsupported-message reply are
        /// logged and swallowed so one bad message does not stop the loop; only cancellation is
        /// rethrown to ExecuteAsync.
        /// </summary>
        private async Task Process(ISqsClient client, OperationInfo info, CancellationToken token)
        {
            try
            {
                // A null version is accepted; a version such as "2" is answered with code 1000 and
                // not dispatched.
                if (info.Version != null && info.Version != Version)
                {
                    await Unsupported(client, info, 1000, $"Unsupported version '{info.Version}'.", token);
                    return;
                }

                if (!DoRun(client, info, token))
                {
                    await Unsupported(client, info, 1001, $"Unsupported type '{info.Type}'.", token);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception err)
            {
                _logger.LogError(err, "An exception occured while sqs message processing");
            }
        }

        /// <summary>
        /// Starts Run as soon as the type resolves and records its task; the task runs whether or
        /// not TryAdd succeeds, which fails only when the id is already present. Returns false only
        /// for an unresolved type, which the caller reports with code 1001.
        /// </summary>
        private bool DoRun(ISqsClient client, OperationInfo info, CancellationToken token)
        {
            var type = _resolver.Resolve(info.Type);
            if (type != null)
            {
                _started.TryAdd(info.Id, Run(client, type, info, token));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replies with the coded error when the message names a reply target; otherwise refuses it
        /// so it becomes visible again after the visibility timeout.
        /// </summary>
        private async Task Unsupported(ISqsClient client, OperationInfo info, int code, string message, CancellationToken token)
        {
            if (!await SendError(client, info, code, message, $"Service: {client.DefaultQueue}", token))
            {
                await Refuse(client, info, message, token);
            }
        }

        /// <summary>
        /// Handles one message end to end: on success and in each catch block the message is either
        /// deleted after a reply or refused. The finally block removes the task from _started even
        /// when a catch block itself throws.
        /// </summary>
        private async Task Run(ISqsClient client, Type type, OperationInfo info, CancellationToken token)
        {
            try
            {
                try
                {
                    // A body that already carries an error is not executed; the error is passed up
                    // to the parent operation instead.
                    if (!HasError(info, type))
                    {
                        var result = await Execute(info, type, token);
                        await SendResult(client, info, result, token);
                    }
                    else
                    {
                        await SendError(client, info, type, token);
                    }
                }
                catch (OperationCanceledException)
                {
                    _logger.LogDebug($"Operation '{info.Type}' with transaction id '{info.TransactionId}' canceled (ReceiptHandle={info.ReceiptHandle}).");
                    // A cancelled handler gives the message back for another attempt instead of
                    // deleting it.
                    await Refuse(client, info, "Operation cancelled.", token);
                }
                catch (ArgumentHandlerException err)
                {
                    _logger.LogWarning($"{err.Message} (Operation '{info.Type}' with transaction id '{info.TransactionId}').");

                    if (!await SendError(client, info, err.Code, err.Message, $"Service: {client.DefaultQueue}", token))
                    {
                        await Refuse(client, info, "Wrong handler argument.", token);
                    }
                }
                catch (Exception err)
                {
                    _logger.LogError(err, $"Failed to handle sqs operation '{info.Type}' with transaction id '{info.TransactionId}'");

                    // Unexpected failures are reported with code 1100 and the stack trace in the
                    // details.
                    if (!await SendError(client, info, 1100, err.Message, $"Service: {client.DefaultQueue}\r\n{err.StackTrace}", token))
                    {
                        await Refuse(client, info, "Processing error.", token);
                    }
                }
            }
            finally
            {
                _started.TryRemove(info.Id, out _);
            }
        }

        /// <summary>
        /// Deserializes the body as MessageBody of the handler type and checks its Error property.
        /// A null body, or the JSON text null, yields false; a body whose Error is an object yields
        /// true.
        /// </summary>
        private static bool HasError(OperationInfo info, Type type)
        {
            var msgType = typeof(MessageBody<>).MakeGenericType(type);
            var body = info.Body == null ? null : JsonConvert.DeserializeObject(info.Body, msgType);
            return body != null && msgType.GetProperty("Error")?.GetValue(body) != null;
        }

        /// <summary>
        /// Starts from fresh instances of the wrapper and the handler type, so a message without a
        /// body still sends an empty request; the type therefore needs a public parameterless
        /// constructor even when a body is present.
        /// </summary>
        private async Task<object> Execute(OperationInfo info, Type type, CancellationToken token)
        {
            _logger.LogDebug($"Operation type '{info.Type}' ({type.Name}) with transction id '{info.TransactionId}' started, {(info.Body == null ? "no data" : $"data:\r\n{info.Body}")}");

            var msgType = typeof(MessageBody<>).MakeGenericType(type);
            var wrap = Activator.CreateInstance(msgType);
            var body = Activator.CreateInstance(type);
            if (info.Body != null)
            {
                wrap = JsonConvert.DeserializeObject(info.Body, msgType);
                // The handler argument is the wrapper's Data; for a reference type a null Data
                // passes on null.
                body = Convert.ChangeType(msgType.GetProperty("Data")?.GetValue(wrap), type);
            }

            // Only Command types get a context: the wrapper's MessageContext, when present, goes
            // through info.ToContext and is set on the request's Context property, which such
            // types must declare.
            if (type.IsSubclassOf(typeof(Command)))
            {
                if (msgType.GetProperty("Context").GetValue(wrap) is MessageContext context)
                {
                    type.GetProperty("Context").SetValue(body, info.ToContext(context));
                    _logger.LogDebug($"Context command updated: {JsonConvert.SerializeObject(type.GetProperty("Context").GetValue(body))}");
                }
            }

            _logger.LogDebug($"Send mediator object: {JsonConvert.SerializeObject(body)} as Type={(body == null ? info.Type : body.GetType().Name)}");

            object response;
            // A new scope per message gives the mediator pipeline its own scoped services,
            // disposed once the handler returns.
            using (var scope = _services.CreateScope())
            {
                response = await scope.ServiceProvider.GetRequiredService<IMediator>().Send(body, token);
            }

            _logger.LogDebug($"Operation type '{info.Type}' ({type.Name}) with transaction id '{info.TransactionId}' finished.");
            return response;
        }

        /// <summary>
        /// Replies only when a reply queue is named and the handler returned a value; MediatR's
        /// Unit stands for no value, so such requests get no reply. The message is deleted in both
        /// cases once any send has succeeded.
        /// </summary>
        private async Task SendResult(ISqsClient client, OperationInfo info, object result, CancellationToken token)
        {
            if (!string.IsNullOrWhiteSpace(info.ReplyTo) && !(result is Unit))
            {
                var type = (!string.IsNullOrWhiteSpace(info.ReplyType) ? info.ReplyType : info.Type);
                _logger.LogDebug($"Reply result to '{info.ReplyTo}' operation type '{type}' with transactio id '{info.TransactionId}' data:\r\n{JsonConvert.SerializeObject(result)}.");
                await client.Send(info.ToResult(result), info.ToAttributes(), info.ReplyTo, token);
            }

            await Delete(client, info, token);
        }

        /// <summary>
        /// Sends a coded error to ReplyTo, deletes the message and returns true. It needs ReplyTo
        /// plus Type or ReplyType; otherwise it returns false without touching the message, so the
        /// caller can refuse it. The logged reply type is ReplyType when set, else Type.
        /// </summary>
        private async Task<bool> SendError(ISqsClient client, OperationInfo info, int code, string message, string details, CancellationToken token)
        {
            if (!string.IsNullOrWhiteSpace(info.ReplyTo) && !(string.IsNullOrWhiteSpace(info.Type) && string.IsNullOrWhiteSpace(info.ReplyType)))
            {
                var type = (!string.IsNullOrWhiteSpace(info.ReplyType) ? info.ReplyType : info.Type);
                _logger.LogDebug($"Reply error to {info.ReplyTo} operation type '{type}' with id '{info.TransactionId}'.");
                await client.Send(info.ToError(code, message, details), info.ToAttributes(), info.ReplyTo, token);
                await Delete(client, info, token);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forwards the error carried in the body to the parent recorded in the body's context,
        /// using the parent's ReplyTo and its ReplyType or Type; parent Type "A", ReplyType "B" and
        /// ReplyTo "q" send to "q" with type "B". The message is deleted whether or not a parent
        /// reply was possible.
        /// </summary>
        private async Task SendError(ISqsClient client, OperationInfo info, Type type, CancellationToken token)
        {
            var msgType = typeof(MessageBody<>).MakeGenericType(type);
            var body = JsonConvert.DeserializeObject(info.Body, msgType);
            var reqCtx = (MessageContext)msgType.GetProperty("Context").GetValue(body);
            var error = (Error)msgType.GetProperty("Error").GetValue(body);

            _logger.LogDebug($"Operation error type {info.Type}. Code={error.Code}. {error.Message}. {error.Details}");

            if (reqCtx != null && reqCtx.Parent != null)
            {
                var parentType = (string)reqCtx.Parent[OperationInfo.TypeAttributeName];
                var replyTo = (string)reqCtx.Parent[OperationInfo.ReplyToAttributeName];
                var replyType = (string)reqCtx.Parent[OperationInfo.ReplyTypeAttributeName];

                if (!string.IsNullOrWhiteSpace(replyTo) && !(string.IsNullOrWhiteSpace(parentType) && string.IsNullOrWhiteSpace(replyType)))
                {
                    var errorType = (!string.IsNullOrWhiteSpace(replyType) ? replyType : parentType);
                    _logger.LogDebug($"Reply error to {replyTo} operation type '{errorType}' with id '{info.TransactionId}'.");
                    var attributes = info.ToAttributes();
                    // Replaces the type copied from the current message so the parent's queue sees
                    // its own operation type.
                    attributes[OperationInfo.TypeAttributeName] = errorType;
                    await client.Send(info.ToError(reqCtx.Parent, error), attributes, replyTo, token);
                }
            }

            await Delete(client, info, token);
        }

        private async Task Delete(ISqsClient client, OperationInfo info, CancellationToken token)
        {
            _logger.LogDebug($"Delete message operation type '{info.Type}' with transaction id '{info.TransactionId}' (ReceiptHandle={info.ReceiptHandle})");
            await client.Delete(info.ReceiptHandle, token);
        }

        /// <summary>
        /// Changes the message's visibility instead of deleting it, so the queue delivers it again
        /// after TimeoutVisibility.
        /// </summary>
        private async Task Refuse(ISqsClient client, OperationInfo info, string reason, CancellationToken token)
        {
            _logger.LogDebug($"Refuse message type '{info.Type}' with id '{info.TransactionId}' (Timeout={TimeoutVisibility} ReceiptHandle={info.ReceiptHandle}), Reason: {reason}");
            await client.Refuse(info.ReceiptHandle, TimeoutVisibility, token);
        }

        public override void Dispose()
        {
            base.Dispose();
            _resolver = null;
            _client = null;
            _services = null;
            _logger = null;
        }
    }
}
