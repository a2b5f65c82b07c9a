namespace Mibemex.Patcher
{
    /// <summary>
    /// Each name is the HTTP verb that HTTPFetcher sends.
    /// </summary>
    public enum HTTPMethod
    {
        POST
    }
}
