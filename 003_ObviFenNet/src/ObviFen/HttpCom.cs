/*
 * Sends the app's HTTP requests through one HttpClient per instance, whose handler follows
 * redirects and keeps the server's cookies in a container that GetCookie can read. Requests go to
 * paths relative to the base address, and POST bodies are multipart forms that always carry a
 * _method field set to POST plus the given string fields. The JSON variants place Accept and
 * X-Requested-With headers on the client's defaults only while a request is being started, then
 * clear them. Outside debug mode, failures become an empty string or an empty byte array instead
 * of exceptions, and the synchronous wrappers block on the async versions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObviFen
{
    public class HttpCom
    {
        /// <summary>
        /// Switched on only through the subclass. When true, caught exceptions are rethrown instead
        /// of being replaced by empty results.
        /// </summary>
        protected bool _debugMode = false;

        private readonly string _baseUrl;
        private readonly HttpClient _client;
        private CookieContainer _cookieContainer;

        public HttpCom(string baseUrl, TimeSpan timeout)
        {
            _baseUrl = baseUrl;
            // The trailing slash matters when relative URLs are resolved: with a base path of
            // /api/ a relative "x" resolves to /api/x, whereas a base ending in /api would resolve
            // it to /x.
            if (!_baseUrl.EndsWith("/"))
            {
                _baseUrl += "/";
            }
            _cookieContainer = new CookieContainer();
            HttpClientHandler handler = new HttpClientHandler
            {
                CookieContainer = _cookieContainer,
                AllowAutoRedirect = true
            };
            _client = new HttpClient(handler);
            _client.BaseAddress = new Uri(_baseUrl);
            _client.Timeout = timeout;
        }

        public string GetJson(string url)
        {
            // Blocks the calling thread until the async call completes; exceptions arrive wrapped
            // in an AggregateException.
            return GetJsonAsync(url).Result;
        }

        public async Task<string> GetJsonAsync(string url)
        {
            // The headers go on the client's defaults and are cleared as soon as GetAsync hands
            // back its task, not when the response arrives. ClearHeader removes every default
            // header, not only these two.
            AddHeader();
            Task<string> json = GetAsync(url);
            ClearHeader();
            return await json.ConfigureAwait(false);
        }

        public async Task<byte[]> GetFile(string url)
        {
            try
            {
                HttpResponseMessage responseMessage = await _client.GetAsync(url);
                // A non-success status is turned into an exception, so outside debug mode it
                // yields an empty array just like a network failure.
                responseMessage.EnsureSuccessStatusCode();
                return await responseMessage.Content.ReadAsByteArrayAsync();
            }
            catch (Exception)
            {
                if (_debugMode)
                {
                    throw;
                }
                return new byte[] { };
            }
        }

        public async Task<byte[]> DownloadFileAsync(string url, Dictionary<string, string> stringDatas)
        {
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StringContent("POST"), "_method");
                if (stringDatas != null)
                {
                    foreach (var datasForm in stringDatas)
                    {
                        content.Add(new StringContent(datasForm.Value), datasForm.Key);
                    }
                }

                try
                {
                    HttpResponseMessage response = await _client.PostAsync(url, content).ConfigureAwait(false);
                    // Unlike PostAsync, the status code is checked here, so an error status gives
                    // an empty array outside debug mode.
                    response.EnsureSuccessStatusCode();
                    return await response.Content.ReadAsByteArrayAsync();
                }
                catch (Exception)
                {
                    if (_debugMode)
                    {
                        throw;
                    }
                    return new byte[] { };
                }
            }
        }
        
        public string Post(string url, Dictionary<string, string> stringDatas)
        {
            return PostAsync(url, stringDatas).Result;
        }

        public async Task<string> PostAsync(string url, Dictionary<string, string> stringDatas)
        {
            string jsonStringResult = string.Empty;
            using (var content = new MultipartFormDataContent())
            {
                content.Add(new StringContent("POST"), "_method");

                if (stringDatas != null)
                {
                    foreach (var datasForm in stringDatas)
                    {
                        content.Add(new StringContent(datasForm.Value), datasForm.Key);
                    }
                }

                try
                {
                    HttpResponseMessage response = await _client.PostAsync(url, content).ConfigureAwait(false);
                    // The status code is not checked, so the body of an error response is returned
                    // like a normal reply and left for the caller to parse.
                    jsonStringResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (_debugMode)
                    {
                        throw;
                    }
                    jsonStringResult = string.Empty;
                }
            }
            return jsonStringResult;
        }

        public string PostJson(string url, Dictionary<string, string> stringDatas)
        {
            return PostJsonAsync(url, stringDatas).Result;
        }

        /// <summary>
        /// Returns the task without awaiting it, so ClearHeader runs right after PostAsync has
        /// started the request.
        /// </summary>
        public Task<string> PostJsonAsync(string url, Dictionary<string, string> stringDatas)
        {
            AddHeader();
            Task<string> json = PostAsync(url, stringDatas);
            ClearHeader();
            return json;
        }

        internal string GetCookie(string cookieName)
        {
            // Only cookies that match the base URL are searched. The first one with exactly this
            // name wins, and a missing cookie gives an empty string rather than null.
            CookieCollection cookies = _cookieContainer.GetCookies(new Uri(_baseUrl));
            foreach (Cookie cookie in cookies)
            {
                if (cookie.Name == cookieName)
                {
                    return cookie.Value;
                }
            }
            return string.Empty;
        }

        private void AddHeader()
        {
            _client.DefaultRequestHeaders.Add("Accept", "application/json");
            _client.DefaultRequestHeaders.Add("X-Requested-With", "XMLHttpRequest");
        }

        private void ClearHeader()
        {
            _client.DefaultRequestHeaders.Clear();
        }

        private string Get(string url)
        {
            return GetAsync(url).Result;
        }

        protected static string CheckRedirect(string url)
        {
            // Uses a separate client with redirects turned off so the 301 or 302 response itself
            // can be inspected, and blocks on .Result until it arrives.
            HttpClient client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false
            });
            HttpResponseMessage result = client.GetAsync(url).Result;
            if (result.StatusCode == HttpStatusCode.Moved || result.StatusCode == HttpStatusCode.Found)
            {
                // Keeps only the scheme and host of Location and drops any port, path and query.
                // Any other status, including other redirect codes, returns url unchanged.
                return result.Headers.Location.Scheme + "://" + result.Headers.Location.Host;
            }
            return url;
        }

        private async Task<string> GetAsync(string url)
        {
            string jsonStringResult = string.Empty;
            try
            {
                HttpResponseMessage response = await _client.GetAsync(url).ConfigureAwait(false);
                jsonStringResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                if (_debugMode)
                {
                    throw;
                }
                jsonStringResult = string.Empty;
            }

            return jsonStringResult;
        }

    }
}
