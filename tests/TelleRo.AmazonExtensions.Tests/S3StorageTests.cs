using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using TelleRo.AmazonExtensions.S3;
using Xunit;

namespace TelleRo.AmazonExtensions.Tests
{
    /// <summary>
    /// Round-trips files, strings and streams through S3Storage and checks how the default bucket
    /// and public URLs come from the configuration. The theory runs once through the default-bucket
    /// methods and once through the methods that take an explicit bucket. Both runs use the same
    /// fresh bucket and the same downloaded-content checks.
    /// </summary>
    public class S3StorageTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task FileStringAndStreamComeBackAndAreRemoved(bool inDefaultBucket)
        {
            // Each run creates its own bucket, so the default bucket and the explicit one are the
            // same name in both branches.
            var bucket = await StandIn.Bucket();
            using var storage = new S3Storage(Options.Create(StandIn.S3(bucket)));
            var dir = Directory.CreateTempSubdirectory().FullName;
            var file = Path.Combine(dir, "file.txt");
            File.WriteAllText(file, "from a file");
            // Random(1) gives the same bytes every run. 100,000 bytes checks that a binary stream
            // larger than a short string survives unchanged.
            var bytes = new byte[100_000];
            new Random(1).NextBytes(bytes);

            if (inDefaultBucket)
            {
                // Uploading from a path stores the object under the file's name, which is why it
                // is downloaded below as "file.txt".
                await storage.UploadToDefBucket(file, default);
                await storage.UploadToDefBucket("string.txt", "from a string", default);
                await storage.UploadToDefBucket("stream.bin", new MemoryStream(bytes), default);
            }
            else
            {
                await storage.Upload(file, bucket, default);
                await storage.Upload("string.txt", "from a string", bucket, default);
                await storage.Upload("stream.bin", new MemoryStream(bytes), bucket, default);
            }

            // Each object is saved beside the sources as "down-" plus its id, then read back as
            // raw bytes.
            async Task<byte[]> Download(string id)
            {
                var saveAs = Path.Combine(dir, "down-" + id);
                await (inDefaultBucket ? storage.DownloadFromDefBucket(id, saveAs, default) : storage.Download(id, saveAs, bucket, default));
                return File.ReadAllBytes(saveAs);
            }

            Assert.Equal("from a file", System.Text.Encoding.UTF8.GetString(await Download("file.txt")));
            Assert.Equal("from a string", System.Text.Encoding.UTF8.GetString(await Download("string.txt")));
            Assert.Equal(bytes, await Download("stream.bin"));

            await (inDefaultBucket ? storage.RemoveInDefBucket("string.txt", default) : storage.Remove("string.txt", bucket, default));
            // Downloading a removed object is expected to surface as ApplicationException.
            await Assert.ThrowsAsync<ApplicationException>(() => Download("string.txt"));
        }

        [Fact]
        public async Task DefaultBucketAndExternalUrlFollowTheConfiguration()
        {
            // Builds storage whose configuration differs only in Bucket, the Buckets map and
            // BucketSuffix. ExternalUrl is fixed so the URLs can be compared exactly.
            static S3Storage Storage(string bucket, Dictionary<string, string> buckets, string suffix)
            {
                var config = StandIn.S3(bucket);
                config.Buckets = buckets;
                config.BucketSuffix = suffix;
                config.ExternalUrl = "https://files.example";
                return new S3Storage(Options.Create(config));
            }

            var buckets = new Dictionary<string, string> { ["Default"] = "fallback", ["Images"] = "images" };
            // The explicit Bucket wins and gets the suffix appended: "main" + "-dev" = "main-dev".
            Assert.Equal("main-dev", Storage("main", buckets, "-dev").DefaultBucket);
            // With no Bucket, the "Default" entry of Buckets is used and suffixed: "fallback" +
            // "-dev" = "fallback-dev".
            Assert.Equal("fallback-dev", Storage(null, buckets, "-dev").DefaultBucket);
            // With neither setting, construction still succeeds and the ArgumentNullException
            // appears only when the default bucket is used.
            await Assert.ThrowsAsync<ArgumentNullException>(() => Storage(null, null, null).UploadToDefBucket("a.txt", "a", default));

            var storage = Storage(null, buckets, null);
            // The URL is ExternalUrl, then the bucket, then the id, joined by slashes.
            Assert.Equal("https://files.example/fallback/a.txt", storage.GetExternalUrl("a.txt"));
            // A key passed as the second argument selects that entry of Buckets, here "Images" →
            // "images".
            Assert.Equal("https://files.example/images/a.txt", storage.GetExternalUrl("a.txt", "Images"));
            Assert.Equal("https://files.example/fallback-dev/a.txt", Storage(null, buckets, "-dev").GetExternalUrl("a.txt"));
        }
    }
}
