using System;
using System.Net.Http;

namespace MMLibW
{
    /// <summary>
    /// Plain HTTP calls to the web service.
    /// </summary>
    public class WebServiceRestClient
    {
        private static readonly HttpClient httpClient = new HttpClient();

        public string endPoint = "";

        /// <summary>
        /// Returns the body of a GET of endPoint. A transport error or a status other than success
        /// sets errorInd and message, and returns "".
        /// </summary>
        public string GetRequest(string parameters, string contentType, ref bool errorInd, ref string message)
        {
            try
            {
                using (HttpResponseMessage response = httpClient.GetAsync(endPoint).GetAwaiter().GetResult())
                {
                    string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        errorInd = true;
                        message = $"Service call failed: {(int)response.StatusCode} {response.ReasonPhrase}";
                        return "";
                    }
                    return body;
                }
            }
            catch (Exception ex)
            {
                errorInd = true;
                message = "Service call failed: " + ex.Message;
                return "";
            }
        }
    }
}
