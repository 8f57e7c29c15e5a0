// Stand-in for the Azure DevOps client library (Microsoft.TeamFoundationServer.Client, not served here): only the
// members the extension calls, doing the Azure DevOps REST calls with HttpClient and Newtonsoft.Json, the PAT as basic auth.
namespace Microsoft.VisualStudio.Services.Common
{
    using System;
    using System.Text;

    public class VssBasicCredential
    {
        public VssBasicCredential(string userName, string password)
        {
            Parameter = Convert.ToBase64String(Encoding.UTF8.GetBytes(userName + ":" + password));
        }

        internal string Parameter { get; }
    }

    public class VssUnauthorizedException : Exception
    {
        public VssUnauthorizedException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Services.Common;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json.Serialization;

    public class VssConnection
    {
        private readonly Uri baseUrl;
        private readonly VssBasicCredential credentials;

        public VssConnection(Uri baseUrl, VssBasicCredential credentials)
        {
            this.baseUrl = baseUrl;
            this.credentials = credentials;
        }

        /// <summary>Connects (as the real client does on first use, so a wrong PAT fails here) and gives the client.</summary>
        public T GetClient<T>() where T : VssHttpClientBase
        {
            T client = (T)Activator.CreateInstance(typeof(T), baseUrl, credentials);
            client.SendAsync<JObject>(HttpMethod.Get, "_apis/connectionData").GetAwaiter().GetResult();
            return client;
        }
    }

    public abstract class VssHttpClientBase
    {
        private static readonly HttpClient Http = new HttpClient();

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            Converters = { new StringEnumConverter(new CamelCaseNamingStrategy()) },
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly Uri baseUrl;
        private readonly VssBasicCredential credentials;

        protected VssHttpClientBase(Uri baseUrl, VssBasicCredential credentials)
        {
            this.baseUrl = baseUrl;
            this.credentials = credentials;
        }

        internal async Task<T> SendAsync<T>(HttpMethod method, string route, object body = null, string mediaType = "application/json")
        {
            var request = new HttpRequestMessage(method, new Uri(baseUrl.AbsoluteUri.TrimEnd('/') + "/" + route));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials.Parameter);
            if (body != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(body, Settings), Encoding.UTF8, mediaType);
            }
            using (HttpResponseMessage response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new VssUnauthorizedException("VS30063: You are not authorized to access " + baseUrl + ".");
                }
                if (!response.IsSuccessStatusCode)
                {
                    // Any other failure becomes an InvalidOperationException carrying the body's
                    // message field, unlike the Azure DevOps client, which throws
                    // VssServiceException types.
                    throw new InvalidOperationException((string)JObject.Parse(text)["message"]);
                }
                return JsonConvert.DeserializeObject<T>(text, Settings);
            }
        }

        internal class VssJsonCollectionWrapper<T>
        {
            public T Value { get; set; }
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    using System.Collections.Generic;
    using Newtonsoft.Json;

    /// <summary>
    /// Only Add and Replace exist here, while the Azure DevOps client's Operation also has Remove,
    /// Move, Copy and Test.
    /// </summary>
    public enum Operation
    {
        Add,
        Replace
    }

    public class JsonPatchOperation
    {
        [JsonProperty("op")]
        public Operation Operation { get; set; }

        public string Path { get; set; }

        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}
