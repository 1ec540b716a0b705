using System;
using System.Net;

namespace xScan
{
    /// <summary>
    /// A WebClient whose requests wait long enough for large PDF uploads.
    /// </summary>
    class ExtendedWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = 30 * 60 * 1000;
            return request;
        }
    }
}
