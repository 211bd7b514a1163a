/*
 * Keeps one download token timeout for the whole process, and the instance setter writes that
 * shared static value.
 */
namespace PrilaNex.Web
{
    public class FileDownloadValidationConfig
    {
        public static double DownloadTokenTimeout { get; private set; }

        public void SetDownloadTokenTimeout(double time)
        {
            DownloadTokenTimeout = time;
        }
    }

}
