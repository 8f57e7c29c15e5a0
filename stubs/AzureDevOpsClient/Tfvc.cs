// Stand-in for the Azure DevOps client library's TFVC part (Microsoft.TeamFoundation.SourceControl.WebApi):
// only the members the extension calls, doing the REST calls of Azure DevOps.
namespace Microsoft.TeamFoundation.SourceControl.WebApi
{
    using System;
    using System.Collections.Generic;
    using System.Net.Http;
    using System.Threading.Tasks;
    using Microsoft.VisualStudio.Services.Common;
    using Microsoft.VisualStudio.Services.WebApi;

    /// <summary>
    /// In the client library this is a flags enum with more members, where 0 is None, Add is 1 and
    /// Edit is 2; here Add is 0 and Edit is 1.
    /// </summary>
    public enum VersionControlChangeType
    {
        Add,
        Edit
    }

    public enum ItemContentType
    {
        RawText,
        Base64Encoded
    }

    public class FileContentMetadata
    {
        public int Encoding { get; set; }

        public string ContentType { get; set; }
    }

    public class ItemContent
    {
        public string Content { get; set; }

        public ItemContentType ContentType { get; set; }
    }

    public class TfvcItem
    {
        public string Path { get; set; }

        public bool IsFolder { get; set; }

        public FileContentMetadata ContentMetadata { get; set; }

        public int ChangesetVersion { get; set; }
    }

    public class TfvcChange
    {
        public VersionControlChangeType ChangeType { get; set; }

        public TfvcItem Item { get; set; }

        public ItemContent NewContent { get; set; }
    }

    public class TfvcChangesetRef
    {
        public int ChangesetId { get; set; }

        public string Comment { get; set; }
    }

    public class TfvcChangeset : TfvcChangesetRef
    {
        public IEnumerable<TfvcChange> Changes { get; set; }
    }

    public class TfvcHttpClient : VssHttpClientBase
    {
        public TfvcHttpClient(Uri baseUrl, VssBasicCredential credentials) : base(baseUrl, credentials)
        {
        }

        public Task<TfvcItem> GetItemAsync(string path)
        {
            return SendAsync<TfvcItem>(HttpMethod.Get, "_apis/tfvc/items?api-version=5.1&path=" + Uri.EscapeDataString(path));
        }

        public Task<TfvcChangesetRef> CreateChangesetAsync(TfvcChangeset changeset)
        {
            return SendAsync<TfvcChangesetRef>(HttpMethod.Post, "_apis/tfvc/changesets?api-version=5.1", changeset);
        }
    }
}
