/*
 * Wraps the joke service's HTTP endpoints with WebClient and JavaScriptSerializer. GetRandomBatch
 * builds a query string for the random endpoint, while Listen, Vote, Report and Add post JSON
 * dictionaries through Post. Every request goes through NewClient, which builds a TimeoutWebClient
 * with a 12-second timeout and the device and app headers. The two paths handle HTTP errors
 * differently: Get turns a WebException into an ApiRequestException carrying the status, server
 * error code and retry delay, whereas Post returns the server's parsed error body as an ordinary
 * ApiGenericResponse and rethrows only when no body can be parsed.
 */
using System;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using System.Text;
using System.Net;
using System.IO;
using System.Web.Script.Serialization;

namespace RenvaTo
{
    /// <summary>
    /// Thrown by Get for failed GET requests. StatusCode is 0 when no HTTP response arrived, as
    /// with a timeout or connection failure, and ErrorCode falls back to "request_failed" when the
    /// server sent none.
    /// </summary>
    sealed class ApiRequestException:Exception
    {
        public int StatusCode{get;private set;}
        public string ErrorCode{get;private set;}
        /// <summary>
        /// Seconds taken from the server's retry_after field; 0 when the error body was missing or
        /// unreadable.
        /// </summary>
        public int RetryAfterSeconds{get;private set;}
        public ApiRequestException(string message,int statusCode,string errorCode,int retryAfterSeconds,Exception inner):base(message,inner){StatusCode=statusCode;ErrorCode=errorCode??"request_failed";RetryAfterSeconds=retryAfterSeconds;}
    }
    sealed class ApiClient
    {
        /// <summary>
        /// Sent as a header on every request and as the device_id body field by Listen; never null
        /// because the constructor replaces null with an empty string.
        /// </summary>
        private readonly string deviceId;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        public ApiClient(string deviceId)
        {
            this.deviceId = deviceId ?? "";
        }

        /// <summary>
        /// Asks for a batch of one and returns its first joke, or null when the server returned
        /// nothing usable.
        /// </summary>
        public JokeItem GetRandom(AppSettings settings, string pool, System.Collections.Generic.IList<long> exclude, int maxExclude)
        {
            System.Collections.Generic.List<JokeItem> batch = GetRandomBatch(settings, pool, exclude, maxExclude, 1);
            return batch.Count == 0 ? null : batch[0];
        }

        public System.Collections.Generic.List<JokeItem> GetRandomBatch(AppSettings settings, string pool, System.Collections.Generic.IList<long> exclude, int maxExclude, int limit)
        {
            // Clamps the requested count to 1..10, so 0 asks for 1 and 25 asks for 10.
            limit=Math.Max(1,Math.Min(10,limit));
            string url = AppInfo.ApiBaseUrl + "random.php?lang=pl&pool=" + Uri.EscapeDataString(pool) + "&limit=" + limit.ToString(CultureInfo.InvariantCulture);
            if (exclude != null && exclude.Count > 0)
            {
                System.Collections.Generic.List<string> ids = new System.Collections.Generic.List<string>();
                // Only the last keep entries of exclude are sent: with 50 ids and maxExclude 20
                // the loop starts at index 30 and sends ids 30..49 as one comma list. A maxExclude
                // of 0 or less starts at the end, adds nothing, and the parameter is left off.
                int keep = Math.Max(0, maxExclude);
                for (int i = Math.Max(0, exclude.Count - keep); i < exclude.Count; i++) ids.Add(exclude[i].ToString(CultureInfo.InvariantCulture));
                if (ids.Count > 0) url += "&exclude=" + Uri.EscapeDataString(string.Join(",", ids.ToArray()));
            }
            // settings is dereferenced here, so it must not be null; all tags go out as one
            // escaped comma-separated value.
            System.Collections.Generic.List<string> excludedTags=settings.ExcludedTags();
            if(excludedTags.Count>0)url+="&exclude_tags="+Uri.EscapeDataString(string.Join(",",excludedTags.ToArray()));
            string response = Get(url);
            ApiRandomResponse parsed = json.Deserialize<ApiRandomResponse>(response);
            // A null body, ok=false or a missing jokes list all become an empty list rather than
            // an exception; HTTP failures still throw from Get.
            if (parsed == null || !parsed.ok || parsed.jokes == null) return new System.Collections.Generic.List<JokeItem>();
            return parsed.jokes;
        }

        public ApiGenericResponse Listen(long jokeId)
        {
            return Post("listen.php", new System.Collections.Generic.Dictionary<string, object>
            {
                { "joke_id", jokeId },
                { "device_id", deviceId }
            });
        }

        /// <summary>
        /// The device_id in the body comes from this argument, while the header added by NewClient
        /// carries the constructor's deviceId.
        /// </summary>
        public ApiGenericResponse Vote(long jokeId, int vote, string deviceId)
        {
            return Post("vote.php", new System.Collections.Generic.Dictionary<string, object>
            {
                { "joke_id", jokeId },
                { "vote", vote },
                { "device_id", deviceId }
            });
        }

        public ApiGenericResponse Report(long jokeId, string deviceId, string reason, string comment)
        {
            return Post("report.php", new System.Collections.Generic.Dictionary<string, object>
            {
                { "joke_id", jokeId },
                { "device_id", deviceId },
                { "reason", reason },
                { "comment", comment ?? "" }
            });
        }

        /// <summary>
        /// Language is fixed to "pl"; a null nick or terms version is sent as an empty string,
        /// while text and deviceId are sent as given.
        /// </summary>
        public ApiGenericResponse Add(string text, string nick, string deviceId, bool rightsConfirmed, string termsVersion)
        {
            return Post("add.php", new System.Collections.Generic.Dictionary<string, object>
            {
                { "text", text },
                { "language", "pl" },
                { "author_nick", nick ?? "" },
                { "device_id", deviceId },
                { "rights_confirmed", rightsConfirmed },
                { "terms_version", termsVersion ?? "" }
            });
        }

        /// <summary>
        /// Unlike GetRandomBatch, the parsed result is returned unchecked, so it may be null.
        /// </summary>
        public ApiHealthResponse Health()
        {
            string response = Get(AppInfo.ApiBaseUrl + "health.php");
            return json.Deserialize<ApiHealthResponse>(response);
        }

        private string Get(string url)
        {
            try
            {
                using (WebClient client = NewClient())
                {
                    return client.DownloadString(url);
                }
            }
            catch (WebException ex)
            {
                // Uses the server's JSON error text as the message when present, otherwise the
                // WebException's own message.
                ApiGenericResponse err = ReadError(ex);
                HttpWebResponse http=ex.Response as HttpWebResponse;
                // Timeouts and connection failures carry no HttpWebResponse, which gives status
                // code 0.
                int code=http==null?0:(int)http.StatusCode;
                throw new ApiRequestException((err != null && !string.IsNullOrEmpty(err.error)) ? err.error : ex.Message,code,err==null?null:err.error,err==null?0:err.retry_after,ex);
            }
        }

        private ApiGenericResponse Post(string endpoint, System.Collections.Generic.Dictionary<string, object> data)
        {
            try
            {
                using (WebClient client = NewClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    string payload = json.Serialize(data);
                    string response = client.UploadString(AppInfo.ApiBaseUrl + endpoint, "POST", payload);
                    ApiGenericResponse parsed = json.Deserialize<ApiGenericResponse>(response);
                    // A body that deserializes to null becomes a failed response with error
                    // "bad_response", so callers can always read ok.
                    if (parsed == null) { parsed = new ApiGenericResponse(); parsed.ok = false; parsed.error = "bad_response"; }
                    return parsed;
                }
            }
            catch (WebException ex)
            {
                ApiGenericResponse err = ReadError(ex);
                // An HTTP error status with a parseable JSON body is returned as a normal result,
                // so callers must check ok and error; only errors without a readable body
                // propagate.
                if (err != null) return err;
                throw;
            }
        }

        /// <summary>
        /// Reads the error response body as UTF-8 JSON. A missing response or any failure while
        /// reading or parsing yields null, so the caller can fall back to the original
        /// WebException.
        /// </summary>
        private ApiGenericResponse ReadError(WebException ex)
        {
            try
            {
                if (ex == null || ex.Response == null) return null;
                using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                {
                    string body = reader.ReadToEnd();
                    return json.Deserialize<ApiGenericResponse>(body);
                }
            }
            catch { return null; }
        }

        private WebClient NewClient()
        {
            // The 12000 ms value is applied by TimeoutWebClient both to the request timeout and to
            // stream reads and writes.
            TimeoutWebClient client = new TimeoutWebClient(12000);
            client.Encoding = Encoding.UTF8;
            client.Headers[HttpRequestHeader.UserAgent] = "WO-Dowcipy/" + AppInfo.Version + " (https://vendor.example/)";
            client.Headers[HttpRequestHeader.Accept] = "application/json";
            client.Headers[AppInfo.DeviceHeader] = deviceId;
            client.Headers[AppInfo.AppHeader] = AppInfo.Version;
            return client;
        }
    }

    /// <summary>
    /// WebClient has no timeout setting of its own, so GetWebRequest is overridden to set one on
    /// each request it creates.
    /// </summary>
    sealed class TimeoutWebClient : WebClient
    {
        private readonly int timeoutMs;
        public TimeoutWebClient(int timeoutMs)
        {
            this.timeoutMs = timeoutMs;
        }
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            request.Timeout = timeoutMs;
            HttpWebRequest http = request as HttpWebRequest;
            // ReadWriteTimeout exists only on HttpWebRequest; other request types keep only
            // Timeout.
            if (http != null) http.ReadWriteTimeout = timeoutMs;
            return request;
        }
    }

    sealed class OfflineCacheData
    {
        public int format { get; set; }
        public string key { get; set; }
        public System.Collections.Generic.List<JokeItem> jokes { get; set; }
    }

    /// <summary>
    /// JSON shape of one joke from the random endpoint; up_votes and down_votes feed the global
    /// quality score in HumorPreferenceProfile.
    /// </summary>
    sealed class JokeItem
    {
        public long id { get; set; }
        public string text { get; set; }
        public string pool { get; set; }
        public string language { get; set; }
        public System.Collections.Generic.List<string> tags { get; set; }
        public int up_votes { get; set; }
        public int down_votes { get; set; }
    }

    sealed class ApiRandomResponse
    {
        public bool ok { get; set; }
        public System.Collections.Generic.List<JokeItem> jokes { get; set; }
    }

    /// <summary>
    /// Result of every POST endpoint and the shape used to parse error bodies; Get copies
    /// retry_after into ApiRequestException.RetryAfterSeconds.
    /// </summary>
    sealed class ApiGenericResponse
    {
        public bool ok { get; set; }
        public string error { get; set; }
        public string message { get; set; }
        public int retry_after { get; set; }
        public bool already_reported { get; set; }
    }

    sealed class ApiHealthResponse
    {
        public bool ok { get; set; }
        public string db { get; set; }
        public string version { get; set; }
    }
}
