using System;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.SQS;
using Amazon.SQS.Model;
using TelleRo.AmazonExtensions.S3;
using TelleRo.AmazonExtensions.Sqs;

namespace TelleRo.AmazonExtensions.Tests
{
    // The SQS/S3 stand-in (fauxqs, started by stubs/start.sh) on this machine, and fresh queues and buckets in it.
    internal static class StandIn
    {
        /// <summary>
        /// FAUXQS_PORT overrides the port, and 4566 is used when it is unset.
        /// </summary>
        public static readonly string ServiceUrl = $"http://localhost:{Environment.GetEnvironmentVariable("FAUXQS_PORT") ?? "4566"}";

        public static SqsConfiguration Sqs(string queue) => new SqsConfiguration
        {
            ServiceUrl = ServiceUrl, Region = "us-east-1", AccessKey = "test", SecretKey = "test", QueueName = queue
        };

        /// <summary>
        /// ExternalUrl is set to the endpoint itself, so S3Storage has a base for public URLs.
        /// </summary>
        public static S3Configuration S3(string bucket) => new S3Configuration
        {
            ServiceUrl = ServiceUrl, AccessKey = "test", SecretKey = "test", Bucket = bucket, ExternalUrl = ServiceUrl
        };

        private static AmazonSQSClient SqsAdmin() =>
            new AmazonSQSClient("test", "test", new AmazonSQSConfig { ServiceURL = ServiceUrl, AuthenticationRegion = "us-east-1" });

        public static async Task<string> Queue()
        {
            // "q" plus a 32-hex-digit Guid gives a name no other test uses.
            var name = "q" + Guid.NewGuid().ToString("N");
            using var client = SqsAdmin();
            // A one-second receive wait makes each Receive long-poll briefly, which keeps the
            // tests' polling loops close to their deadlines.
            await client.CreateQueueAsync(new CreateQueueRequest(name) { Attributes = { ["ReceiveMessageWaitTimeSeconds"] = "1" } });
            return name;
        }

        // Messages in the queue, visible or in flight.
        public static async Task<int> Count(string queue)
        {
            using var client = SqsAdmin();
            var url = (await client.GetQueueUrlAsync(queue)).QueueUrl;
            var attributes = await client.GetQueueAttributesAsync(url, new() { "All" });
            // Adding in-flight messages means a received but undeleted message still counts.
            return attributes.ApproximateNumberOfMessages + attributes.ApproximateNumberOfMessagesNotVisible;
        }

        public static async Task<string> Bucket()
        {
            var name = "b" + Guid.NewGuid().ToString("N");
            // Path-style addressing puts the bucket in the URL path instead of a subdomain of
            // localhost.
            using var client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = ServiceUrl, ForcePathStyle = true });
            await client.PutBucketAsync(name);
            return name;
        }
    }
}
