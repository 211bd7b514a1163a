/*
 * Groups the settings for three file storage back ends: Amazon S3, Azure Blob Storage, and a file
 * system setting held as a string.
 */
namespace PrilaNex.AppModel
{
    public class BlobStorageProvidersConfig
    {
        public AmazonS3BucketInfo AmazonS3 { get; set; }
        public AzureBlobStorageInfo AzureBlob { get; set; }
        public string FileSystem { get; set; }
    }
}
