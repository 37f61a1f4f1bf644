using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace melinked_data
{
    public class clsHttpConnect
    {
        /// <summary>
        /// GETs the url and returns the body as text; a failed request or a non-success status throws.
        /// The headers are sent as given, without validation.
        /// </summary>
        public async Task<string> GetUrlString(string url, string userAgent, Dictionary<string, string> headers)
        {
            using (HttpClient client = new HttpClient())
            {
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
                foreach (KeyValuePair<string, string> h in headers)
                {
                    client.DefaultRequestHeaders.TryAddWithoutValidation(h.Key, h.Value);
                }

                using (HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
