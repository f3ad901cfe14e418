/*
 * Sends HTTP requests that reuse the state of a WebView2 page. webRequest copies the page's URL,
 * user agent and cookies into an HttpWebRequest. readRequest and HttpUploadFile send such requests
 * and read their bodies. sendFormData posts multipart content through HttpClient and returns a
 * ResponseData. readRequest keeps its request in a field, so overlapping calls on one instance
 * overwrite each other's request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Text;
using Microsoft.Web.WebView2.WinForms;
using System.Net.Http;
using MimeTypes;

namespace solvetra.WelteTix
{
    public class GeneralFunctions2
    {
        private HttpWebRequest http_wr;

        public async Task<string> readRequest(string url, string accept = null, string method = "GET", string sendData = null, WebView2 driver = null, string[] headers = null)
        {
            // webRequest sets referer, cookies and headers first; the method and Accept must then
            // be set before GetRequestStream below commits the request.
            this.http_wr = await webRequest(url, driver, headers);
            this.http_wr.Method = method;
            if (accept != null)
            {
                this.http_wr.Accept = accept;
            }

            // A body needs a method such as POST, because HttpWebRequest throws
            // ProtocolViolationException for a body on GET. Errors while writing the body are
            // outside the try and propagate.
            if(sendData != null)
            {
                Stream requestStream = this.http_wr.GetRequestStream();
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(sendData);
                requestStream.Write(bytes, 0, bytes.Length);
                requestStream.Close();
            }
            string s = null;
            WebResponse response = null;
            try
            {
                // GetResponse throws WebException for error statuses such as 404, so those land in
                // the catch and the method returns null, the same as for a network failure.
                response = this.http_wr.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                s = reader.ReadToEnd();
                reader.Close();
            }
            catch
            {
                // response is non-null here only if reading the body failed after GetResponse
                // succeeded.
                if (response != null)
                {
                    response.Close();
                    response = null;
                }
            }

            return s;
        }

        public async Task<HttpWebRequest> webRequest(string url, WebView2 driver, string[] headers = null)
        {
            HttpWebRequest http_wr = (HttpWebRequest)WebRequest.Create(url);
            // NoCacheNoStore makes each call go to the server instead of a local cache.
            System.Net.Cache.HttpRequestCachePolicy httpRequestCachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
            http_wr.CachePolicy = httpRequestCachePolicy;
            if (driver != null)
            {
                http_wr.Referer = driver.Source.AbsoluteUri;
                // ExecuteScriptAsync returns the result as JSON, so a user agent abc comes back as
                // "\"abc\"" and Trim strips the quotes.
                var userAgent = await driver.ExecuteScriptAsync("navigator.userAgent");
                http_wr.UserAgent = userAgent.Trim(new char[] { '\"' });

                // Only cookies that the page's cookie manager returns for the current URL are
                // copied; each keeps its path, domain, expiry and flags.
                var cookies = await driver.CoreWebView2.CookieManager.GetCookiesAsync(driver.Source.AbsoluteUri);
                if (http_wr.CookieContainer == null)
                    http_wr.CookieContainer = new CookieContainer();
            
                string cookieString = "";
                foreach (var cookie in cookies)
                {
                    if(cookieString != "")
                    {
                        cookieString += "; ";
                    }
                    cookieString += cookie.Name + "="+ cookie.Value;
                    var cc = new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain);
                    cc.Expires = cookie.Expires;
                    cc.HttpOnly = cookie.IsHttpOnly;
                    cc.Secure = cookie.IsSecure;
                    http_wr.CookieContainer.Add(cc);

                    // Token cookies are echoed as headers: XSRF-TOKEN as X-XSRF-TOKEN and
                    // CSRF-TOKEN as X-CSRF-TOKEN.
                    if(cookie.Name == "XSRF-TOKEN")
                    {
                        http_wr.Headers.Add("X-XSRF-TOKEN", cookie.Value);
                    }

                    if (cookie.Name == "CSRF-TOKEN")
                    {
                        http_wr.Headers.Add("X-CSRF-TOKEN", cookie.Value);
                    }

                    // TabID is sent as a header under its own name.
                    if (cookie.Name == "TabID")
                    {
                        http_wr.Headers.Add(cookie.Name, cookie.Value);
                    }
                }
            }

            if (headers != null)
            {
                for (int i = 0; i < headers.Length; ++i)
                {
                    // Each entry must be a "Name: value" line. Restricted headers such as
                    // User-Agent or Referer are rejected by this collection and throw
                    // ArgumentException.
                    http_wr.Headers.Add(headers[i]);
                }
            }

            return http_wr;
        }


        /// <summary>
        /// Writes one file as a hand-built multipart/form-data body and returns whether the
        /// response could be read. The method contains no await, so it runs synchronously on the
        /// caller's thread. Failures before the try, such as a missing file, propagate instead of
        /// returning false.
        /// </summary>
        public async Task<bool> HttpUploadFile(HttpWebRequest wr, string file, string paramName, string contentType)
        {
            // The boundary is a run of dashes followed by the current tick count in hex.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // The leading CRLF before the first boundary is allowed as preamble; these bytes match
            // the trailer except for its closing "--".
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            wr.Method = "POST";
            wr.KeepAlive = true;

            Stream rs = wr.GetRequestStream();
            rs.Write(boundarybytes, 0, boundarybytes.Length);

            string formitemtemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n";
            string fileName = Path.GetFileName(file);
            // The MIME type comes from the file extension, so report.pdf is sent as
            // application/pdf.
            var mimeType = MimeTypeMap.GetMimeType(fileName);

            string formitem = string.Format(formitemtemplate, paramName, fileName, mimeType);
            byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
            rs.Write(formitembytes, 0, formitembytes.Length);

            FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            // Streams the file in 4096-byte chunks, so memory use does not grow with file size.
            while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
            {
                rs.Write(buffer, 0, bytesRead);
            }

            fileStream.Close();

            // The closing boundary ends with "--", which marks that no further parts follow.
            byte[] trailerbytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            rs.Write(trailerbytes, 0, trailerbytes.Length);
            rs.Close();
            WebResponse http_wrp = null;

            try
            {
                // An error status throws here and yields false; on success the body is only
                // written to the console.
                http_wrp = wr.GetResponse();
                StreamReader streamReader = new StreamReader(http_wrp.GetResponseStream());
                System.Console.WriteLine(string.Format("File uploaded, server response is: {0}", streamReader.ReadToEnd()));
                streamReader.Close();

            }
            catch (Exception exception)
            {
                new LogWriter("Error uploading file" + exception, false);
                if (http_wrp != null)
                {
                    http_wrp.Close();
                    http_wrp = null;
                }
                return false;
            }
    
            return true; 
        }

        /// <summary>
        /// Posts optional headers and multipart content, then returns the status, final URI, body
        /// and success flag; error statuses do not throw. The handler is disposed together with the
        /// HttpClient, so each call needs a new handler.
        /// </summary>
        public async Task<ResponseData> sendFormData(string url, HttpClientHandler handler, List<KeyValuePair<string, string>> headers = null, MultipartFormDataContent formData = null)
        {
            // Create a request message
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri(url));

            if (headers != null)
            {
                foreach (var header in headers)
                {
                    // TryAddWithoutValidation skips format checks, but content headers such as
                    // Content-Type are refused on request headers and silently dropped, so they
                    // must be set on formData.
                    request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }

            if (formData != null)
            {
                request.Content = formData;
            }

            // Create an HttpClient with the handler
            using (var client = new HttpClient(handler))
            {
                // Send the request
                HttpResponseMessage response = await client.SendAsync(request);

                // Read the response content as a string
                string stringContent = await response.Content.ReadAsStringAsync();
                bool isSuccess = response.IsSuccessStatusCode;
                // After redirects, this is the URI of the last request, which may differ from url.
                string requestUri = response.RequestMessage.RequestUri.ToString();
                var status = response.StatusCode;
               
                response.Dispose();

                // Return the response data
                return new ResponseData(status, requestUri, stringContent, isSuccess);
            }
        }
    }

    /// <summary>
    /// Holds the values read from a response before that response is disposed.
    /// </summary>
    public class ResponseData
    {
        public System.Net.HttpStatusCode status { get; set; }
        public string requestUri { get; set; }
        public string stringContent { get; set; }
        public bool isSuccess { get; set; }

        public ResponseData(System.Net.HttpStatusCode status, string requestUri, string stringContent, bool isSuccess)
        {
            this.status = status;
            this.requestUri = requestUri; 
            this.stringContent = stringContent;
            this.isSuccess = isSuccess;
        }
    }
}
