namespace Mibemex.Patcher.WebAPIs
{
    /// <summary>
    /// One kind of work against the patch server: the progress window hooks the events, then
    /// starts it with Download().
    /// </summary>
    public interface IWebAPI
    {
        event HTTPFetcher.HTTPDownloadProgressDelegate DownloadProgress;
        event HTTPFetcher.HTTPDownloadCompleteDelegate DownloadComplete;

        void Download();
    }
}
