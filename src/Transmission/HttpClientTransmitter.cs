using BusinessIntelligenceCollection.Collection;
using BusinessIntelligenceCollection.ProxyImpl;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace BusinessIntelligenceCollection.Transmission
{
    /// <summary>
    /// Posts hits to the collection server over one shared HttpClient. The Uri is set by
    /// BITrackingManager.InitWebPost and is shared by every manager.
    /// </summary>
    internal sealed class HttpClientTransmitter
    {
        internal static HttpClientTransmitter Context { get; } = new HttpClientTransmitter();

        private readonly HttpClient _httpClient = new HttpClient();

        internal Uri Uri { get; set; }

        private HttpClientTransmitter() { }

        /// <summary>
        /// Sends the configuration hit and the event hit in one form-encoded body. Success on a 2xx
        /// answer; any other answer or a failed post is InternetIoError.
        /// </summary>
        internal async Task<BIErrorCode> BIHTTPPost(BI_SUBJECTS subject, string category, BI_BEHAVIOR action, BI_PAGES page, int appId, string label, uint count)
        {
            string body = HitDataContract.Builder(IUserConfiguration.Context.ConfigurationInfo) + "&"
                + HitDataContract.Builder(subject, category, action, page, $"{appId}", label, count);

            try
            {
                using (StringContent content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded"))
                using (HttpResponseMessage response = await _httpClient.PostAsync(Uri, content))
                {
                    return response.IsSuccessStatusCode ? BIErrorCode.Success : BIErrorCode.InternetIoError;
                }
            }
            catch (Exception)
            {
                return BIErrorCode.InternetIoError;
            }
        }
    }
}
