/*
 * Settings read by S3Storage: endpoint, credentials, a default bucket with an optional suffix,
 * named buckets (a "Default" entry backs up an empty Bucket) and the base of external URLs.
 */
using System.Collections.Generic;

namespace TelleRo.AmazonExtensions.S3
{
    public class S3Configuration
    {
        public string ServiceUrl { get; set; }

        public string AccessKey { get; set; }

        public string SecretKey { get; set; }

        public string Bucket { get; set; }

        public string BucketSuffix { get; set; }

        public Dictionary<string, string> Buckets { get; set; }

        public string ExternalUrl { get; set; }
    }
}
