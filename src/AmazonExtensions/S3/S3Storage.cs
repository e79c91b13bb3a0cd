/*
 * Wraps Amazon S3 for uploading, downloading and deleting objects. The constructor validates the
 * endpoint and credentials once and keeps them in readonly fields. Every operation builds its own
 * AmazonS3Client (plus a TransferUtility where needed) from those fields and Config, uses it for
 * one call and disposes it. Failures other than cancellation are rewrapped as ApplicationException
 * naming the object, endpoint and bucket, while OperationCanceledException passes through
 * unchanged. The default-bucket methods check that DefaultBucket is non-empty and then delegate to
 * the bucket-taking overloads; S3Storage<T> only takes its settings from the S3 options of an
 * AwsConfiguration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Options;

namespace TelleRo.AmazonExtensions.S3
{
    public class S3Storage : DisposableObject, IS3Storage
    {
        private readonly string _accessKey;
        private readonly string _secretKey;
        private readonly string _defaultBucket;
        private readonly string _bucketSuffix;
        private readonly Dictionary<string, string> _buckets;
        private readonly string _externalUrl;

        public AmazonS3Config Config { get; private set; }

        /// <summary>
        /// Configured default bucket with the suffix appended: bucket "files" and suffix "-test"
        /// give "files-test". A null part concatenates as empty, so with neither set the result is
        /// an empty string.
        /// </summary>
        public string DefaultBucket => FullBucketName(_defaultBucket);

        private string FullBucketName(string bucket)
        {
            return bucket + _bucketSuffix;
        }

        public Dictionary<string,string> Buckets { get; set; }



        /// <summary>
        /// Rejects a null options object and a blank ServiceUrl, AccessKey or SecretKey; bucket,
        /// suffix, named buckets and external URL are optional and copied as given.
        /// </summary>
        public S3Storage(IOptions<S3Configuration> options)
        {
            if (options == null)
            {
                throw new ArgumentNullException("Invalid S3 configuration.");
            }

            var config = options.Value;
            if (string.IsNullOrWhiteSpace(config.ServiceUrl))
            {
                throw new ArgumentException("Invalid S3 address.");
            }

            if (string.IsNullOrWhiteSpace(config.AccessKey))
            {
                throw new ArgumentException("Invalid S3 access key.");
            }

            if (string.IsNullOrWhiteSpace(config.SecretKey))
            {
                throw new ArgumentException("Invalid S3 secret key.");
            }

            _accessKey = config.AccessKey;
            _secretKey = config.SecretKey;

            // Path-style addressing puts the bucket name in the URL path instead of the host name;
            // the region is fixed to us-east-1 whatever the settings say.
            Config = new AmazonS3Config
            {
                RegionEndpoint = RegionEndpoint.USEast1,
                ServiceURL = config.ServiceUrl,
                ForcePathStyle = true
            };

            // An explicit Bucket wins; only when it is null or empty and Buckets has a "Default"
            // entry is that entry used. With Bucket "" and Buckets {Default: "main"} the default
            // is "main"; with Bucket "docs" it stays "docs".
            _defaultBucket = string.IsNullOrEmpty(config.Bucket) && config.Buckets != null && config.Buckets.ContainsKey("Default") ? config.Buckets["Default"] : config.Bucket;
            _bucketSuffix = config.BucketSuffix;
            _buckets = config.Buckets;
            _externalUrl = config.ExternalUrl;
        }

        /// <summary>
        /// Joins external URL, bucket and path with slashes. Without a key the suffixed default
        /// bucket is used; a key is looked up in the configured Buckets and its value is used
        /// without the suffix. With ExternalUrl "E", default "files-test" and path "a/b.txt" the
        /// result is "E/files-test/a/b.txt"; an unknown key throws KeyNotFoundException.
        /// </summary>
        public string GetExternalUrl(string path, string bucketKey = null)
        {
            var bucket = bucketKey == null ? DefaultBucket : _buckets[bucketKey];
            return $"{_externalUrl}/{bucket}/{path}";
        }

        /// <summary>
        /// Uploads a local file; TransferUtility derives the object key from the file name.
        /// </summary>
        public async Task Upload(string filePath, string bucket, CancellationToken token)
        {
            try
            {
                using (var client = new AmazonS3Client(_accessKey, _secretKey, Config))
                using (var utility = new TransferUtility(client))
                {
                    await utility.UploadAsync(filePath, bucket, token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown as is so callers can tell it from a failure; the
                // general catch below would otherwise wrap it.
                throw;
            }
            catch (Exception err)
            {
                // The original exception is kept as the inner exception.
                throw new ApplicationException($"Failed to upload file '{filePath}' to S3 '{Config.ServiceURL}' bucket '{bucket}'", err);
            }
        }

        public async Task Upload(string fileId, string content, string bucket, CancellationToken token)
        {
            try
            {
                using (var client = new AmazonS3Client(_accessKey, _secretKey, Config))
                using (var utility = new TransferUtility(client))
                {
                    // The text goes through a StreamWriter with its default UTF-8 encoding.
                    // Flushing pushes the buffered characters into the memory stream, and
                    // rewinding to 0 makes the upload read from the start; without it the position
                    // sits at the end and no bytes would be read.
                    var stream = new MemoryStream();
                    var writer = new StreamWriter(stream);
                    await writer.WriteAsync(content);
                    await writer.FlushAsync();
                    stream.Position = 0;

                    // The object key is fileId.
                    await utility.UploadAsync(stream, bucket, fileId, token);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception err)
            {
                throw new ApplicationException($"Failed to upload file '{fileId}' to S3 '{Config.ServiceURL}' bucket '{bucket}'", err);
            }
        }

        /// <summary>
        /// Uploads from the stream's current position under key fileId; the stream is not disposed
        /// here.
        /// </summary>
        public async Task Upload(string fileId, Stream stream, string bucket, CancellationToken token)
        {
            try
            {
                using (var client = new AmazonS3Client(_accessKey, _secretKey, Config))
                using (var transfer = new TransferUtility(client))
                {
                    await transfer.UploadAsync(stream, bucket, fileId, token);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception err)
            {
                throw new ApplicationException($"Failed to upload file '{fileId}' to S3 '{Config.ServiceURL}' bucket '{bucket}'", err);
            }
        }

        /// <summary>
        /// Writes the object with key fileId to the local path saveAs.
        /// </summary>
        public async Task Download(string fileId, string saveAs, string bucket, CancellationToken token)
        {
            try
            {
                using (var client = new AmazonS3Client(_accessKey, _secretKey, Config))
                using (var transfer = new TransferUtility(client))
                {
                    await transfer.DownloadAsync(saveAs, bucket, fileId, token);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception err)
            {
                throw new ApplicationException($"Failed to download file '{fileId}' from S3 '{Config.ServiceURL}' bucket '{bucket}'", err);
            }
        }

        /// <summary>
        /// Deletion needs no TransferUtility, so only the client is created.
        /// </summary>
        public async Task Remove(string fileId, string bucket, CancellationToken token)
        {
            try
            {
                using (var client = new AmazonS3Client(_accessKey, _secretKey, Config))
                {
                    await client.DeleteObjectAsync(bucket, fileId, token);
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception err)
            {
                throw new ApplicationException($"Failed to remove file '{fileId}' from S3 '{Config.ServiceURL}' bucket '{bucket}'", err);
            }
        }


        /// <summary>
        /// The check runs outside any try block, so a missing default bucket fails with
        /// ArgumentNullException before a client is created and is not wrapped in
        /// ApplicationException.
        /// </summary>
        public async Task UploadToDefBucket(string filePath, CancellationToken token)
        {
            CheckDefaultBucket();
            await Upload(filePath, DefaultBucket, token);
        }

        public async Task UploadToDefBucket(string fileId, string content, CancellationToken token)
        {
            CheckDefaultBucket();
            await Upload(fileId, content, DefaultBucket, token);
        }

        public async Task UploadToDefBucket(string fileId, Stream stream, CancellationToken token)
        {
            CheckDefaultBucket();
            await Upload(fileId, stream, DefaultBucket, token);
        }

        public async Task DownloadFromDefBucket(string fileId, string saveAs, CancellationToken token)
        {
            CheckDefaultBucket();
            await Download(fileId, saveAs, DefaultBucket, token);
        }

        public async Task RemoveInDefBucket(string fileId, CancellationToken token)
        {
            CheckDefaultBucket();
            await Remove(fileId, DefaultBucket, token);
        }

        /// <summary>
        /// Tests the suffixed name, so a suffix alone makes DefaultBucket non-empty and the check
        /// passes.
        /// </summary>
        private void CheckDefaultBucket()
        {
            if (string.IsNullOrEmpty(DefaultBucket))
            {
                throw new ArgumentNullException("Default bucket is not configured");
            }
        }

        /// <summary>
        /// Drops Config after the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            Config = null;
        }
    }

    /// <summary>
    /// Builds the storage from the S3Options held in an AwsConfiguration, so the base constructor's
    /// validation applies to those settings.
    /// </summary>
    public class S3Storage<T> : S3Storage where T : AwsConfiguration
    {
        public S3Storage(IOptions<AwsConfiguration> awsConfig) : base(awsConfig.Value.S3Options)
        {
        }
    }
}
