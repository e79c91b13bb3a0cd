/*
 * Wraps AWS SDK SQS calls around one configured default queue. The constructor fails fast if any
 * of the five settings is blank. Each operation creates and disposes its own AmazonSQSClient from
 * the stored credentials and turns a queue name into a URL through a per-instance cache before
 * calling the SDK. Cancellation passes through unchanged, and any other failure is rethrown as a
 * plain Exception with the original as its inner exception. Receive, Delete and Refuse always act
 * on DefaultQueue, while Send can target any named queue.
 */
namespace TelleRo.AmazonExtensions.Sqs
{
    using Amazon.Runtime;
    using Amazon.SQS;
    using Amazon.SQS.Model;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Defines the <see cref="SqsClient" />
    /// </summary>
    public class SqsClient : DisposableObject, ISqsClient
    {
        /// <summary>
        /// Defines the _serviceUrl
        /// </summary>
        private readonly string _serviceUrl;

        /// <summary>
        /// Defines the _accessKey
        /// </summary>
        private readonly string _accessKey;

        /// <summary>
        /// Defines the _secretKey
        /// </summary>
        private readonly string _secretKey;

        /// <summary>
        /// Defines the _region
        /// </summary>
        private readonly string _region;

        /// <summary>
        /// Gets the DefaultQueue
        /// </summary>
        public string DefaultQueue { get; }

        /// <summary>
        /// Defines the _queueUrls
        /// </summary>
        private readonly IDictionary<string, string> _queueUrls = new Dictionary<string, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SqsClient"/> class.
        /// </summary>
        /// <param name="options">The options<see cref="IOptions{SqsConfiguration}"/></param>
        public SqsClient(IOptions<SqsConfiguration> options)
        {
            // Checks the wrapper itself before reading Value, so the settings checks below never
            // run on a null wrapper.
            if (options == null)
            {
                throw new ArgumentNullException("Invalid SQS configuration.");
            }
            SqsConfiguration config = options.Value;
            // The settings are checked in order and the first blank one throws. For example, with
            // both ServiceUrl and Region blank, only the ServiceUrl error is reported.
            if (string.IsNullOrWhiteSpace(config.ServiceUrl))
            {
                throw new ArgumentException("Invalid SQS ServiceUrl.");
            }
            _serviceUrl = config.ServiceUrl;
            if (string.IsNullOrWhiteSpace(config.AccessKey))
            {
                throw new ArgumentException("Invalid SQS AccessKey.");
            }
            _accessKey = config.AccessKey;
            if (string.IsNullOrWhiteSpace(config.SecretKey))
            {
                throw new ArgumentException("Invalid SQS SecretKey.");
            }
            _secretKey = config.SecretKey;
            if (string.IsNullOrWhiteSpace(config.Region))
            {
                throw new ArgumentException("Invalid SQS Region.");
            }
            _region = config.Region;
            if (string.IsNullOrWhiteSpace(config.QueueName))
            {
                throw new ArgumentException("Invalid SQS QueueName.");
            }
            DefaultQueue = config.QueueName;
        }

        /// <summary>
        /// The Create
        /// </summary>
        /// <returns>The <see cref="AmazonSQSClient"/></returns>
        private AmazonSQSClient Create()
        {
            // ServiceURL sends requests to an explicit endpoint instead of a region-derived one,
            // and AuthenticationRegion sets the region used to sign them.
            return new AmazonSQSClient(_accessKey, _secretKey, new AmazonSQSConfig
            {
                ServiceURL = _serviceUrl,
                AuthenticationRegion = _region
            });
        }

        /// <summary>
        /// The Receive
        /// </summary>
        /// <param name="count">The count<see cref="int"/></param>
        /// <param name="token">The token<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task{ReceiveMessageResponse}"/></returns>
        public async Task<ReceiveMessageResponse> Receive(int count = 1, CancellationToken token = default)
        {
            try
            {
                using AmazonSQSClient client = Create();

                // The SQS request APIs take a queue URL rather than a name, so the name is
                // resolved first.
                string queueUrl = await GetQueueUrl(client, DefaultQueue, token);

                // Asking for "All" message attributes makes SQS return the custom headers that
                // ToOperationInfo reads. Without it, MessageAttributes would come back empty and
                // every header would be null. SQS accepts a count from 1 to 10.
                return await client.ReceiveMessageAsync(new ReceiveMessageRequest
                {
                    QueueUrl = queueUrl,
                    MaxNumberOfMessages = count,
                    MessageAttributeNames = new List<string> { "All" }
                }, token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as is, so callers can tell a requested stop apart from
                // a real failure.
                throw;
            }
            catch (Exception ex)
            {
                // Wrapping keeps the SDK exception as InnerException for diagnosis.
                throw new Exception("Error in receive message.", ex);
            }
        }

        /// <summary>
        /// The Send
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="message">The message<see cref="SqsMessage{T}"/></param>
        /// <param name="token">The token<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task{SendMessageResponse}"/></returns>
        public async Task<SendMessageResponse> Send<T>(SqsMessage<T> message, CancellationToken token = default)
            where T : MessageBody
        {
            // Unpacks the envelope into the overload below. A null SentTo ends up on DefaultQueue
            // through GetQueueUrl.
            return await Send<T>(message.Data, message.Header, message.SentTo, token);
        }

        /// <summary>
        /// The Send
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj">The obj<see cref="T"/></param>
        /// <param name="attributes">The attributes<see cref="IDictionary{string, string}"/></param>
        /// <param name="queueName">The queueName<see cref="string"/></param>
        /// <param name="token">The token<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task{SendMessageResponse}"/></returns>
        public async Task<SendMessageResponse> Send<T>(T obj, IDictionary<string, string> attributes, string queueName, CancellationToken token = default)
            where T : MessageBody
        {
            try
            {
                using var client = Create();

                var queueUrl = await GetQueueUrl(client, queueName, token);

                // The body is JSON with camelCase names and null members left out. A null obj
                // sends a null body.
                var sendMessageRequest = new SendMessageRequest()
                {
                    QueueUrl = queueUrl,
                    MessageBody = obj == null ? null : JsonConvert.SerializeObject(obj, new JsonSerializerSettings
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver(),
                        NullValueHandling = NullValueHandling.Ignore
                    })
                };

                // Attributes with null values are skipped, since SQS rejects empty attribute
                // values. For example, a dictionary with a null version, a transaction id and a
                // type adds only the last two.
                foreach (KeyValuePair<string, string> attr in attributes.Where(x => x.Value != null))
                {
                    // Every header is sent with the String data type, which matches
                    // FindAttributeStringValue on the receiving side.
                    sendMessageRequest.MessageAttributes.Add(attr.Key, new MessageAttributeValue
                    {
                        DataType = "String",
                        StringValue = attr.Value
                    });
                }

                return await client.SendMessageAsync(sendMessageRequest, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in send message.", ex);
            }
        }

        /// <summary>
        /// The Delete
        /// </summary>
        /// <param name="receiptHandle">The receiptHandle<see cref="string"/></param>
        /// <param name="token">The token<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task{DeleteMessageResponse}"/></returns>
        public async Task<DeleteMessageResponse> Delete(string receiptHandle, CancellationToken token = default)
        {
            try
            {
                using AmazonSQSClient client = Create();

                // Deleting acts on DefaultQueue, so the receipt handle must come from a Receive on
                // that same queue.
                string queueUrl = await GetQueueUrl(client, DefaultQueue, token);

                // Deleting removes the message for good. Without this call, the message becomes
                // visible again once its visibility timeout ends and is delivered again.
                return await client.DeleteMessageAsync(new DeleteMessageRequest
                {
                    QueueUrl = queueUrl,
                    ReceiptHandle = receiptHandle
                }, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in send message.", ex);
            }
        }

        /// <summary>
        /// The Refuse
        /// </summary>
        /// <param name="receiptHandle">The receiptHandle<see cref="string"/></param>
        /// <param name="timeout">The timeout<see cref="int"/></param>
        /// <param name="token">The token<see cref="CancellationToken"/></param>
        /// <returns>The <see cref="Task{ChangeMessageVisibilityResponse}"/></returns>
        public async Task<ChangeMessageVisibilityResponse> Refuse(string receiptHandle, int timeout = 0, CancellationToken token = default)
        {
            try
            {
                using AmazonSQSClient client = Create();

                string queueUrl = await GetQueueUrl(client, DefaultQueue, token);

                // Refusing changes the message's visibility timeout. The default of 0 makes it
                // visible again at once for another consumer, while a larger value delays
                // redelivery by that many seconds.
                return await client.ChangeMessageVisibilityAsync(new ChangeMessageVisibilityRequest
                {
                    QueueUrl = queueUrl,
                    ReceiptHandle = receiptHandle,
                    VisibilityTimeout = timeout
                }, token);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new Exception("Error in send message.", ex);
            }
        }

        private async Task<string> GetQueueUrl(IAmazonSQS client, string queueName, CancellationToken token)
        {
            // A null name means the default queue. This is what lets Send run without a target.
            queueName ??= DefaultQueue;
            // URLs are cached per instance by queue name. For example, two sends to the same queue
            // make only one GetQueueUrl request, and later calls skip the network lookup.
            if (!_queueUrls.ContainsKey(queueName))
            {
                GetQueueUrlResponse response = await client.GetQueueUrlAsync(queueName, token);
                // The URL is cached before it is returned, so the next call for this name takes
                // the cached branch.
                _queueUrls[queueName] = response.QueueUrl;
                return response.QueueUrl;
            }
            return _queueUrls[queueName];
        }
    }
}
