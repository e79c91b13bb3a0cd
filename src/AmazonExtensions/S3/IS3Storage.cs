/*
 * Defines object storage over S3: upload from a local file, a string or a stream, download to a
 * local path, and delete, each either into a named bucket or into DefaultBucket through the
 * DefBucket variants. GetExternalUrl builds an address for a stored path under a bucket, Config
 * exposes the client settings, and implementations are disposable.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Amazon.S3;

namespace TelleRo.AmazonExtensions.S3
{
    public interface IS3Storage : IDisposable
    {
        AmazonS3Config Config { get; }
        string DefaultBucket { get; }

        string GetExternalUrl(string path, string bucketKey = null);

        Task Upload(string filePath, string bucket, CancellationToken token);

        Task Upload(string fileId, string content, string bucket, CancellationToken token);

        Task Upload(string fileId, Stream stream, string bucket, CancellationToken token);

        Task Download(string fileId, string saveAs, string bucket, CancellationToken token);

        Task Remove(string fileId, string bucket, CancellationToken token);

        Task UploadToDefBucket(string filePath, CancellationToken token);

        Task UploadToDefBucket(string fileId, string content, CancellationToken token);

        Task UploadToDefBucket(string fileId, Stream stream, CancellationToken token);

        Task DownloadFromDefBucket(string fileId, string saveAs, CancellationToken token);

        Task RemoveInDefBucket(string fileId, CancellationToken token);
    }
}
