/*
 * Checks how the settings classes feed S3Storage and SqsClient. One test builds an
 * AwsConfiguration with shared keys, an S3 section that has no keys of its own, and an SQS section
 * that does. It then confirms the shared keys fill only the section that lacks them. The other
 * test changes one setting at a time and checks the exception type and exact message each
 * constructor throws.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using TelleRo.AmazonExtensions.S3;
using TelleRo.AmazonExtensions.Sqs;
using Xunit;

namespace TelleRo.AmazonExtensions.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public async Task SharedKeysFlowIntoSectionsThatLackThem()
        {
            // A fresh bucket per run means the upload and download below cannot collide with other
            // tests.
            var bucket = await StandIn.Bucket();
            var sqs = StandIn.Sqs("queue");
            // The SQS section gets its own keys so the last assertion can show that shared keys do
            // not overwrite keys a section already has.
            sqs.AccessKey = "own";
            sqs.SecretKey = "own-secret";
            var aws = new AwsConfiguration
            {
                AccessKey = "shared",
                SecretKey = "shared-secret",
                S3 = new S3Configuration { ServiceUrl = StandIn.ServiceUrl, Bucket = bucket },
                Sqs = sqs
            };

            // The generic S3Storage reads its S3 section out of the whole AwsConfiguration. A
            // successful round trip therefore shows that the section was picked out and given
            // working keys.
            using var storage = new S3Storage<AwsConfiguration>(Options.Create(aws));
            await storage.UploadToDefBucket("a.txt", "through AwsConfiguration", default);
            var saveAs = Path.GetTempFileName();
            await storage.DownloadFromDefBucket("a.txt", saveAs, default);

            Assert.Equal("through AwsConfiguration", File.ReadAllText(saveAs));
            // The S3 section never set keys, so these values can only have come from the shared
            // AccessKey and SecretKey.
            Assert.Equal(("shared", "shared-secret"), (aws.S3Options.Value.AccessKey, aws.S3Options.Value.SecretKey));
            Assert.Equal(("own", "own-secret"), (aws.SqsOptions.Value.AccessKey, aws.SqsOptions.Value.SecretKey));
        }

        [Fact]
        public void MissingSettingsAreRefused()
        {
            // A null options object is rejected at construction with ArgumentNullException, before
            // any setting is read.
            Assert.Throws<ArgumentNullException>(() => new S3Storage(null));
            Assert.Throws<ArgumentNullException>(() => new SqsClient(null));

            // The cases include empty strings, a single space and null, so all three kinds of
            // blank value are expected to be refused with the same wording.
            foreach (var (change, message) in new (Action<S3Configuration>, string)[]
            {
                (c => c.ServiceUrl = null, "Invalid S3 address."),
                (c => c.AccessKey = " ", "Invalid S3 access key."),
                (c => c.SecretKey = "", "Invalid S3 secret key.")
            })
            {
                // A fresh valid configuration per case leaves exactly one bad setting, so the
                // message must name that setting.
                var config = StandIn.S3("bucket");
                change(config);
                Assert.Equal(message, Assert.Throws<ArgumentException>(() => new S3Storage(Options.Create(config))).Message);
            }

            foreach (var (change, message) in new (Action<SqsConfiguration>, string)[]
            {
                (c => c.ServiceUrl = null, "Invalid SQS ServiceUrl."),
                (c => c.AccessKey = "", "Invalid SQS AccessKey."),
                (c => c.SecretKey = " ", "Invalid SQS SecretKey."),
                (c => c.Region = null, "Invalid SQS Region."),
                (c => c.QueueName = "", "Invalid SQS QueueName.")
            })
            {
                var config = StandIn.Sqs("queue");
                change(config);
                Assert.Equal(message, Assert.Throws<ArgumentException>(() => new SqsClient(Options.Create(config))).Message);
            }
        }
    }
}
