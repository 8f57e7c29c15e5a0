// Stand-in for the Azure DevOps client library's work item tracking (Microsoft.TeamFoundation.WorkItemTracking.WebApi):
// only the members the extension calls, doing the REST calls of Azure DevOps.
namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    using System.Collections.Generic;

    public enum WorkItemExpand
    {
        None,
        Relations,
        Fields,
        Links,
        All
    }

    public class WorkItem
    {
        public int? Id { get; set; }

        public IDictionary<string, object> Fields { get; set; }
    }

    /// <summary>
    /// The client library's WorkItemStateColor also carries Color and Category; this stub keeps
    /// only Name.
    /// </summary>
    public class WorkItemStateColor
    {
        public string Name { get; set; }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
    using Microsoft.VisualStudio.Services.Common;
    using Microsoft.VisualStudio.Services.WebApi;
    using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

    public class WorkItemTrackingHttpClient : VssHttpClientBase
    {
        public WorkItemTrackingHttpClient(Uri baseUrl, VssBasicCredential credentials) : base(baseUrl, credentials)
        {
        }

        public Task<WorkItem> GetWorkItemAsync(int id)
        {
            return SendAsync<WorkItem>(HttpMethod.Get, "_apis/wit/workitems/" + id + "?api-version=5.1");
        }

        /// <summary>
        /// In the client library the second parameter is a field list and expand comes later; here
        /// expand is second.
        /// </summary>
        public async Task<List<WorkItem>> GetWorkItemsAsync(IEnumerable<int> ids, WorkItemExpand? expand = null)
        {
            string route = "_apis/wit/workitems?api-version=5.1&ids=" + string.Join(",", ids) + (expand == null ? "" : "&$expand=" + expand);
            return (await SendAsync<VssJsonCollectionWrapper<List<WorkItem>>>(HttpMethod.Get, route).ConfigureAwait(false)).Value;
        }

        public async Task<List<WorkItemStateColor>> GetWorkItemTypeStatesAsync(string project, string type)
        {
            string route = Uri.EscapeDataString(project) + "/_apis/wit/workitemtypes/" + Uri.EscapeDataString(type) + "/states?api-version=5.1-preview.1";
            return (await SendAsync<VssJsonCollectionWrapper<List<WorkItemStateColor>>>(HttpMethod.Get, route).ConfigureAwait(false)).Value;
        }

        public Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id)
        {
            return SendAsync<WorkItem>(new HttpMethod("PATCH"), "_apis/wit/workitems/" + id + "?api-version=5.1", document, "application/json-patch+json");
        }
    }
}
