/*
 * Exposes HTTP GET, POST, PUT and DELETE calls and a file download as static entry points that
 * take and return unmanaged string pointers. Each entry point converts its pointer arguments to
 * strings, builds an Authorization header if needed, and hands off to PerformHttp or DownloadFile.
 * Both helpers accept a server certificate only when there are no SSL policy errors, and they fold
 * every outcome into one HttpResultRecord serialized as JSON. Both also set the process-wide
 * ServicePointManager protocol list before each call, so that setting changes for every request in
 * the process, not just these.
 */
namespace HttpsRequestWithCertCheck
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Runtime.InteropServices;
    using System.Text;
    using Newtonsoft.Json;

    /// <summary>
    /// Result shape returned to native callers as JSON, for example
    /// {"ResponseStatus":0,"ResponseCode":200,"ResponseBody":"..."} for a successful request.
    /// </summary>
    public class HttpResultRecord
    {
        /// <summary>
        /// The WebExceptionStatus cast to int: 0 for Success, 7 for ProtocolError (an HTTP error
        /// response), 16 for UnknownError, which covers any non-web exception.
        /// </summary>
        public int ResponseStatus { get; set; }

        /// <summary>
        /// Numeric HTTP status, or 0 when no HTTP response was read, such as after a connection
        /// failure or a successful download.
        /// </summary>
        public int ResponseCode { get; set; }

        /// <summary>
        /// Response text, a non-web exception's message, or an empty string; never null once built
        /// by the helpers below.
        /// </summary>
        public string ResponseBody { get; set; }
    }

    public class HttpsRequestWithCertCheck
    {
        /// <summary>
        /// Accepts the certificate only when chain building, name matching and presence checks all
        /// report no SslPolicyErrors; any flag set makes the TLS handshake fail.
        /// </summary>
        protected static bool ValidateRemoteCertificate(object aSender, X509Certificate aCertificate, X509Chain aChain, SslPolicyErrors aPolicyErrors)
        {
            return aPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends one request and always returns JSON rather than throwing, because every exception
        /// is caught below. aTimeout is in milliseconds, as HttpWebRequest.Timeout expects.
        /// </summary>
        protected static string PerformHttp(string aMethod, string aUrl, string aBody, string aAuthorizationHeader, string aContentType, int aTimeout)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Starts as UnknownError so any path that never assigns a status reports 16.
            WebExceptionStatus exceptionStatus = WebExceptionStatus.UnknownError;
            HttpStatusCode? statusCode = null;
            string responseBody = null;

            try
            {
                // The cast is inside the outer try, so a malformed URL or a non-HTTP scheme ends
                // up in the generic catch with its message as the body.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(aUrl);
                request.Method = aMethod;
                request.ContentType = aContentType;
                request.Timeout = aTimeout;
                // The callback is attached to this request object only, so each call registers it
                // exactly once.
                request.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                // A null or empty header is skipped; the Basic and Bearer wrappers always pass a
                // non-empty value because of their prefixes.
                if (!string.IsNullOrEmpty(aAuthorizationHeader)) 
                    request.Headers["Authorization"] = aAuthorizationHeader;

                try
                {
                    // A body is written only when non-empty, so GET and DELETE, which pass null,
                    // never open a request stream.
                    if (!string.IsNullOrEmpty(aBody))
                    {
                        // The body is sent as UTF-8 bytes regardless of the content type the
                        // caller declares.
                        byte[] bodyArray = new UTF8Encoding().GetBytes(aBody);

                        // The request stream must be disposed before GetResponse, which completes
                        // the upload.
                        using (Stream requestStream = request.GetRequestStream())
                        {
                            requestStream.Write(bodyArray, 0, bodyArray.Length);
                        }
                    }           

                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            // Status and body are set only after the response stream opens, so a
                            // failure while reading leaves the UnknownError default and the outer
                            // catch's message.
                            exceptionStatus = WebExceptionStatus.Success;
                            statusCode = response.StatusCode;
                            responseBody = reader.ReadToEnd();
                        }
                    }
                }
                catch (WebException e)
                {
                    // Every WebException status is kept, including timeout and trust failures, but
                    // only a ProtocolError carries a readable HTTP response.
                    exceptionStatus = e.Status;

                    if (exceptionStatus == WebExceptionStatus.ProtocolError)
                    {
                        // For a 404, for example, this gives ResponseStatus 7, ResponseCode 404
                        // and the server's error page as the body.
                        HttpWebResponse response = e.Response as HttpWebResponse;

                        if (response != null)
                        {
                            statusCode = response.StatusCode;

                            // An exception thrown while reading this error stream escapes to the
                            // outer catch, which replaces the status with UnknownError.
                            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                            {
                                responseBody = reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any non-web exception, such as a bad URI or an I/O error, is reported as 16 with
                // code 0 and the exception message.
                exceptionStatus = WebExceptionStatus.UnknownError;
                responseBody = e.Message;
            }

            // Null status becomes 0 and a null body becomes "", so the JSON never contains nulls.
            HttpResultRecord result = new HttpResultRecord()
            {
                ResponseStatus = (int) exceptionStatus,
                ResponseCode = (int) (statusCode ?? 0),
                ResponseBody = responseBody ?? "",
            };

            return JsonConvert.SerializeObject(result);
        }

        /// <summary>
        /// Downloads aUrl to the file path aDestination through WebClientEx, so the same
        /// certificate rule and timeout apply. A successful download reports status 0 with code 0
        /// and an empty body, because no HTTP status is read on that path.
        /// </summary>
        protected static string DownloadFile(string aUrl, string aDestination, int aTimeout)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            WebExceptionStatus exceptionStatus = WebExceptionStatus.UnknownError;
            HttpStatusCode? statusCode = null;
            string responseBody = null;

            try
            {
                // Timeout is assigned at construction because WebClientEx reads it when WebClient
                // creates the request inside DownloadFile.
                using (WebClientEx client = new WebClientEx() { Timeout = aTimeout })
                { 
                    client.DownloadFile(aUrl, aDestination);
                    exceptionStatus = WebExceptionStatus.Success;
                }
            }
            catch (WebException e)
            {
                exceptionStatus = e.Status;

                // Error handling matches PerformHttp: only a ProtocolError with an HttpWebResponse
                // yields a status code and an error body.
                if (exceptionStatus == WebExceptionStatus.ProtocolError)
                {
                    HttpWebResponse response = e.Response as HttpWebResponse;

                    if (response != null)
                    {
                        statusCode = response.StatusCode;

                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            responseBody = reader.ReadToEnd();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Invalid paths, unwritable destinations and other non-web failures end up here
                // with the exception message as the body.
                exceptionStatus = WebExceptionStatus.UnknownError;
                responseBody = e.Message;
            }

            HttpResultRecord result = new HttpResultRecord()
            {
                ResponseStatus = (int) exceptionStatus,
                ResponseCode = (int) (statusCode ?? 0),
                ResponseBody = responseBody ?? "",
            };

            return JsonConvert.SerializeObject(result);
        }


        /// <summary>
        /// Like every public entry point, this reads its arguments with PtrToStringAuto and returns
        /// a buffer from StringToHGlobalUni that the native caller owns and must release with
        /// FreeHGlobal or an equivalent.
        /// </summary>
        public static IntPtr HttpDeleteBasicAuth(IntPtr aUrl, IntPtr aAuthUsername, IntPtr aAuthPassword, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string username = Marshal.PtrToStringAuto(aAuthUsername);
            string password = Marshal.PtrToStringAuto(aAuthPassword);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            // Credentials are joined as user:password and encoded as ASCII, so any non-ASCII
            // character becomes '?'. For example, "a" and "b" give "a:b", bytes 61 3A 62, and the
            // header "Basic YTpi".
            byte[] basicAuthenticationBytes = System.Text.Encoding.ASCII.GetBytes(String.Concat(username, ":", password));
            string basicAuthenticationString = "Basic " + Convert.ToBase64String(basicAuthenticationBytes);

            // DELETE passes a null body, so no request stream is written.
            string jsonRecord = PerformHttp("DELETE", url, null, basicAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        /// <summary>
        /// The token is sent as given after the "Bearer " prefix, with no encoding.
        /// </summary>
        public static IntPtr HttpDeleteBearerAuth(IntPtr aUrl, IntPtr aAuthBearerToken, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string bearer = Marshal.PtrToStringAuto(aAuthBearerToken);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string bearerAuthenticationString = "Bearer " + bearer;

            string jsonRecord = PerformHttp("DELETE", url, null, bearerAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        /// <summary>
        /// Passing a null header makes PerformHttp omit Authorization entirely.
        /// </summary>
        public static IntPtr HttpDeleteNoAuth(IntPtr aUrl, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string jsonRecord = PerformHttp("DELETE", url, null, null, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        /// <summary>
        /// Returns the same JSON shape as the request calls, produced by DownloadFile.
        /// </summary>
        public static IntPtr HttpDownloadFile(IntPtr aUrl, IntPtr aDestination, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string destination = Marshal.PtrToStringAuto(aDestination);

            string jsonRecord = DownloadFile(url, destination, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }


        /// <summary>
        /// Same Basic header construction as the DELETE variant, using the GET method.
        /// </summary>
        public static IntPtr HttpGetBasicAuth(IntPtr aUrl, IntPtr aAuthUsername, IntPtr aAuthPassword, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string username = Marshal.PtrToStringAuto(aAuthUsername);
            string password = Marshal.PtrToStringAuto(aAuthPassword);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            byte[] basicAuthenticationBytes = System.Text.Encoding.ASCII.GetBytes(String.Concat(username, ":", password));
            string basicAuthenticationString = "Basic " + Convert.ToBase64String(basicAuthenticationBytes);

            // GET passes a null body, so content type is only a request header here.
            string jsonRecord = PerformHttp("GET", url, null, basicAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        public static IntPtr HttpGetBearerAuth(IntPtr aUrl, IntPtr aAuthBearerToken, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string bearer = Marshal.PtrToStringAuto(aAuthBearerToken);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string bearerAuthenticationString = "Bearer " + bearer;

            string jsonRecord = PerformHttp("GET", url, null, bearerAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        public static IntPtr HttpGetNoAuth(IntPtr aUrl, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string jsonRecord = PerformHttp("GET", url, null, null, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }


        /// <summary>
        /// POST writes the body as UTF-8 when it is non-empty; an empty body sends no payload.
        /// </summary>
        public static IntPtr HttpPostBasicAuth(IntPtr aUrl, IntPtr aBody, IntPtr aAuthUsername, IntPtr aAuthPassword, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string body = Marshal.PtrToStringAuto(aBody);
            string username = Marshal.PtrToStringAuto(aAuthUsername);
            string password = Marshal.PtrToStringAuto(aAuthPassword);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            // Same ASCII Basic encoding as above; the worked "a:b" to "YTpi" example applies.
            byte[] basicAuthenticationBytes = System.Text.Encoding.ASCII.GetBytes(String.Concat(username, ":", password));
            string basicAuthenticationString = "Basic " + Convert.ToBase64String(basicAuthenticationBytes);

            string jsonRecord = PerformHttp("POST", url, body, basicAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        /// <summary>
        /// Combines a body with a bearer header; a null or empty body posts no payload.
        /// </summary>
        public static IntPtr HttpPostBearerAuth(IntPtr aUrl, IntPtr aBody, IntPtr aAuthBearerToken, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string body = Marshal.PtrToStringAuto(aBody);
            string bearer = Marshal.PtrToStringAuto(aAuthBearerToken);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string bearerAuthenticationString = "Bearer " + bearer;

            string jsonRecord = PerformHttp("POST", url, body, bearerAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        /// <summary>
        /// No Authorization header is sent, but the body and content type are forwarded as given.
        /// </summary>
        public static IntPtr HttpPostNoAuth(IntPtr aUrl, IntPtr aBody, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string body = Marshal.PtrToStringAuto(aBody);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string jsonRecord = PerformHttp("POST", url, body, null, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }


        /// <summary>
        /// PUT follows the POST path in PerformHttp and differs only in the method string.
        /// </summary>
        public static IntPtr HttpPutBasicAuth(IntPtr aUrl, IntPtr aBody, IntPtr aAuthUsername, IntPtr aAuthPassword, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string body = Marshal.PtrToStringAuto(aBody);
            string username = Marshal.PtrToStringAuto(aAuthUsername);
            string password = Marshal.PtrToStringAuto(aAuthPassword);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            byte[] basicAuthenticationBytes = System.Text.Encoding.ASCII.GetBytes(String.Concat(username, ":", password));
            string basicAuthenticationString = "Basic " + Convert.ToBase64String(basicAuthenticationBytes);

            string jsonRecord = PerformHttp("PUT", url, body, basicAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        /// <summary>
        /// The body is written only when non-empty, as with POST.
        /// </summary>
        public static IntPtr HttpPutBearerAuth(IntPtr aUrl, IntPtr aBody, IntPtr aAuthBearerToken, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string body = Marshal.PtrToStringAuto(aBody);
            string bearer = Marshal.PtrToStringAuto(aAuthBearerToken);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string bearerAuthenticationString = "Bearer " + bearer;

            string jsonRecord = PerformHttp("PUT", url, body, bearerAuthenticationString, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }

        /// <summary>
        /// Unauthenticated PUT; the timeout is passed through in milliseconds.
        /// </summary>
        public static IntPtr HttpPutNoAuth(IntPtr aUrl, IntPtr aBody, IntPtr aContentType, int aTimeout)
        {
            string url = Marshal.PtrToStringAuto(aUrl);
            string body = Marshal.PtrToStringAuto(aBody);
            string contentType = Marshal.PtrToStringAuto(aContentType);

            string jsonRecord = PerformHttp("PUT", url, body, null, contentType, aTimeout);
            return Marshal.StringToHGlobalUni(jsonRecord);
        }
    }

    // We need to overload WebClient to perform the TLS checkers
    // Or else it uses the default .Net checkers
    class WebClientEx : WebClient
    {
        /// <summary>
        /// Timeout in milliseconds, copied onto each request this client creates; DownloadFile
        /// always sets it from its caller's value.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Same rule as the request path: the certificate passes only when there are no policy
        /// errors.
        /// </summary>
        protected static bool ValidateRemoteCertificate(object aSender, X509Certificate aCertificate, X509Chain aChain, SslPolicyErrors aPolicyErrors)
        {
            return aPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Each request WebClient creates gets the strict callback and the download's timeout
        /// before it is sent; later WebClient settings are applied to the returned request as usual.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            // The request is created directly from the address rather than through the base class,
            // and cast to HttpWebRequest, so it exposes the per-request certificate callback.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(address);
            request.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            request.Timeout = Timeout;

            return request;
        }
    }
}
