using System.Text;
using Newtonsoft.Json;

namespace ChatManagerShared
{
    /// <summary>Calls to the inbox web app.</summary>
    public class ApiHelper
    {
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Uploads a base64 file to the inbox web app (Cfg.BaseUrl + url) for the current tenant and
        /// returns the reply's body, a JSON record {Filename, OriginalName, FileSize}, or "" when
        /// there is nothing to upload or the upload fails.
        /// </summary>
        public async Task<string> Base64ToMyObsalinFileAsync(string url, string mimeType, string base64, string fileName, bool flag)
        {
            if (string.IsNullOrEmpty(base64))
                return "";
            try
            {
                string json = JsonConvert.SerializeObject(new
                {
                    ChatM.CurrentUser.TenantId,
                    ChatM.CurrentUser.Secret,
                    MimeType = mimeType,
                    Base64 = base64,
                    FileName = fileName,
                    Flag = flag
                });
                using var response = await Http.PostAsync(ChatM.Cfg.BaseUrl + url, new StringContent(json, Encoding.UTF8, "application/json"));
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
