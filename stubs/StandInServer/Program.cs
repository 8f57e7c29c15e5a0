// Stand-in servers on this machine, not the products: the Azure DevOps REST routes the extension calls (work items,
// seeded from workitems.json, and TFVC, items stored as files under the data folder) and the GitHub git data API
// routes Octokit calls for one commit (a bare git repository driven by the git command).
// Start: StandInServer --urls http://127.0.0.1:8091 --Data <folder> --Pat <PAT> --GitHubToken <token>
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
WebApplication app = builder.Build();
string data = Path.GetFullPath(app.Configuration["Data"]);
string basicPat = Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + app.Configuration["Pat"]));
string gitHubToken = app.Configuration["GitHubToken"];
string workItemsFile = Path.Combine(data, "workitems.json"), tfvcFile = Path.Combine(data, "tfvc.json");
Directory.CreateDirectory(data);
if (!File.Exists(workItemsFile))
{
    File.Copy(Path.Combine(AppContext.BaseDirectory, "workitems.json"), workItemsFile);
}
foreach (string name in new[] { "AUTHOR", "COMMITTER" })
{
    Environment.SetEnvironmentVariable("GIT_" + name + "_NAME", "Stand-in GitHub");
    Environment.SetEnvironmentVariable("GIT_" + name + "_EMAIL", "stand-in@localhost");
}
object sync = new object();

IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
JsonNode Load(string file) => JsonNode.Parse(File.Exists(file) ? File.ReadAllText(file) : "{\"items\":{}}");
void Save(string file, JsonNode node) => File.WriteAllText(file, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
JsonNode WorkItem(JsonNode store, int id) => store["items"].AsArray().FirstOrDefault(i => (int)i["id"] == id);
IResult UnknownWorkItem(int id) => Error(404, $"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");
string TfvcKey(string path) => path.TrimEnd('/').ToLowerInvariant();

// A PAT as basic auth for Azure DevOps, a token for GitHub; else 401.
app.Use(async (context, next) =>
{
    string expected = context.Request.Path.StartsWithSegments("/api/v3") ? gitHubToken : basicPat;
    string authorization = context.Request.Headers.Authorization;
    if (authorization == null || authorization.Substring(authorization.IndexOf(' ') + 1) != expected)
    {
        await Error(401, "Bad credentials").ExecuteAsync(context);
        return;
    }
    await next();
});

// Azure DevOps: work items.
app.MapGet("/{collection}/_apis/connectionData", () => Results.Json(new { authenticatedUser = new { providerDisplayName = "PAT" } }));
app.MapGet("/{collection}/_apis/wit/workitems/{id:int}", (int id) =>
{
    JsonNode item = WorkItem(Load(workItemsFile), id);
    return item == null ? UnknownWorkItem(id) : Results.Json(item);
});
app.MapGet("/{collection}/_apis/wit/workitems", (string ids) =>
{
    JsonNode store = Load(workItemsFile);
    List<int> wanted = ids.Split(',').Select(int.Parse).ToList();
    int missing = wanted.FirstOrDefault(id => WorkItem(store, id) == null);
    return missing != 0 ? UnknownWorkItem(missing) : Results.Json(new { count = wanted.Count, value = wanted.Select(id => WorkItem(store, id)) });
});
app.MapGet("/{collection}/{project}/_apis/wit/workitemtypes/{type}/states", (string type) =>
{
    JsonArray states = Load(workItemsFile)["states"][type]?.AsArray();
    return states == null ? Error(404, $"VS402323: Work item type {type} does not exist.") : Results.Json(new { count = states.Count, value = states.Select(s => new { name = (string)s }) });
});
app.MapMethods("/{collection}/_apis/wit/workitems/{id:int}", new[] { "PATCH" }, async (int id, HttpRequest request) =>
{
    JsonArray operations = (await JsonNode.ParseAsync(request.Body)).AsArray();
    lock (sync)
    {
        JsonNode store = Load(workItemsFile), item = WorkItem(store, id);
        if (item == null)
        {
            return UnknownWorkItem(id);
        }
        foreach (JsonNode operation in operations)
        {
            string path = (string)operation["path"];
            // The op field is never read, so a remove or test on a /fields/ path sets the value.
            // Azure DevOps instead removes or tests it.
            if (path == "/relations/-")
            {
                item["relations"].AsArray().Add(operation["value"].DeepClone());
            }
            else if (path.StartsWith("/fields/"))
            {
                item["fields"][path.Substring(8)] = operation["value"].DeepClone();
            }
            else
            {
                return Error(400, $"The path {path} is not supported.");
            }
        }
        // The rev is left unchanged, unlike Azure DevOps, which increments a work item's rev on
        // every update.
        Save(workItemsFile, store);
        return Results.Json(item);
    }
});

// Azure DevOps: TFVC. tfvc.json keeps each item's path and the changeset that last changed it; files lie under tfvc/.
app.MapGet("/{collection}/_apis/tfvc/items", (string path) =>
{
    JsonNode item = Load(tfvcFile)["items"][TfvcKey(path)];
    return item == null ? Error(404, $"TF401174: The item {path} could not be found.") : Results.Json(item);
});
app.MapPost("/{collection}/_apis/tfvc/changesets", async (HttpRequest request) =>
{
    JsonNode changeset = await JsonNode.ParseAsync(request.Body);
    lock (sync)
    {
        JsonNode store = Load(tfvcFile);
        JsonObject items = store["items"].AsObject();
        foreach (JsonNode change in changeset["changes"].AsArray())
        {
            string path = (string)change["item"]["path"], changeType = (string)change["changeType"];
            // Every change type other than edit is handled as an add. So a delete or rename of an
            // existing path gets TF10169 here, whereas Azure DevOps performs it.
            if (items.ContainsKey(TfvcKey(path)) != (changeType == "edit"))
            {
                return Error(400, changeType == "edit" ? $"TF14087: Cannot edit {path}: it does not exist." : $"TF10169: {path} already exists.");
            }
        }
        int changesetId = ((int?)store["lastChangeset"] ?? 0) + 1;
        foreach (JsonNode change in changeset["changes"].AsArray())
        {
            string path = (string)change["item"]["path"], file = Path.Combine(data, "tfvc", path.TrimStart('$', '/'));
            bool isFolder = (bool?)change["item"]["isFolder"] ?? false;
            if (isFolder)
            {
                Directory.CreateDirectory(file);
            }
            else
            {
                string content = (string)change["newContent"]["content"];
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllBytes(file, (string)change["newContent"]["contentType"] == "base64Encoded" ? Convert.FromBase64String(content) : Encoding.UTF8.GetBytes(content));
            }
            items[TfvcKey(path)] = new JsonObject { ["path"] = path.TrimEnd('/'), ["isFolder"] = isFolder, ["changesetVersion"] = changesetId };
        }
        store["lastChangeset"] = changesetId;
        Save(tfvcFile, store);
        return Results.Json(new { changesetId, comment = (string)changeset["comment"] });
    }
});

// GitHub: the git data API of one repository per owner/name, created with an initial commit on the first branch asked for.
string Git(string repository, byte[] input, Dictionary<string, string> environment, params string[] arguments)
{
    var start = new ProcessStartInfo("git") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
    start.ArgumentList.Add("--git-dir=" + repository);
    arguments.ToList().ForEach(start.ArgumentList.Add);
    foreach (KeyValuePair<string, string> variable in environment ?? new Dictionary<string, string>())
    {
        start.Environment[variable.Key] = variable.Value;
    }
    using Process git = Process.Start(start);
    git.StandardInput.BaseStream.Write(input ?? Array.Empty<byte>());
    git.StandardInput.Close();
    string output = git.StandardOutput.ReadToEnd(), error = git.StandardError.ReadToEnd();
    git.WaitForExit();
    return git.ExitCode == 0 ? output.Trim() : throw new InvalidOperationException(error);
}
string Repository(string owner, string name, string branch = null)
{
    string repository = Path.Combine(data, "github", owner, name + ".git");
    if (!Directory.Exists(repository) && branch != null)
    {
        Git(repository, null, null, "init", "--bare", "--quiet", repository);
        string tree = Git(repository, null, null, "mktree");
        Git(repository, null, null, "update-ref", "refs/heads/" + branch, Git(repository, Encoding.UTF8.GetBytes("Initial commit"), null, "commit-tree", tree));
    }
    return repository;
}
object Reference(string branch, string sha) => new { @ref = "refs/heads/" + branch, @object = new { type = "commit", sha } };
string Branch(string reference) => Uri.UnescapeDataString(reference).Substring("heads/".Length);

RouteGroupBuilder gitData = app.MapGroup("/api/v3/repos/{owner}/{name}/git");
gitData.MapGet("/refs/{**reference}", (string owner, string name, string reference) =>
{
    // Asking for a branch of an unknown owner/name creates a bare repository whose branch points
    // at an empty initial commit. GitHub instead answers 404 for an unknown repository.
    string branch = Branch(reference), repository = Repository(owner, name, branch);
    return Reference(branch, Git(repository, null, null, "rev-parse", "--verify", "refs/heads/" + branch));
});
gitData.MapGet("/commits/{sha}", (string owner, string name, string sha) =>
{
    string repository = Repository(owner, name);
    return new { sha, tree = new { sha = Git(repository, null, null, "rev-parse", sha + "^{tree}") }, message = Git(repository, null, null, "log", "-1", "--format=%B", sha) };
});
gitData.MapPost("/blobs", async (string owner, string name, HttpRequest request) =>
{
    JsonNode blob = await JsonNode.ParseAsync(request.Body);
    string content = (string)blob["content"];
    byte[] bytes = (string)blob["encoding"] == "base64" ? Convert.FromBase64String(content) : Encoding.UTF8.GetBytes(content);
    return Results.Json(new { sha = Git(Repository(owner, name), bytes, null, "hash-object", "-w", "--stdin") }, statusCode: 201);
});
gitData.MapPost("/trees", async (string owner, string name, HttpRequest request) =>
{
    JsonNode tree = await JsonNode.ParseAsync(request.Body);
    string repository = Repository(owner, name), index = Path.GetTempFileName();
    var environment = new Dictionary<string, string> { ["GIT_INDEX_FILE"] = index };
    File.Delete(index);
    try
    {
        Git(repository, null, environment, "read-tree", (string)tree["base_tree"] ?? "--empty");
        foreach (JsonNode item in tree["tree"].AsArray())
        {
            Git(repository, null, environment, "update-index", "--add", "--cacheinfo", $"{item["mode"]},{item["sha"]},{item["path"]}");
        }
        // The response lists no tree entries, unlike GitHub, which returns the entries of the new
        // tree.
        return Results.Json(new { sha = Git(repository, null, environment, "write-tree"), tree = Array.Empty<object>(), truncated = false }, statusCode: 201);
    }
    finally
    {
        File.Delete(index);
    }
});
gitData.MapPost("/commits", async (string owner, string name, HttpRequest request) =>
{
    JsonNode commit = await JsonNode.ParseAsync(request.Body);
    string tree = (string)commit["tree"], message = (string)commit["message"];
    List<string> arguments = new List<string> { "commit-tree", tree };
    foreach (JsonNode parent in commit["parents"].AsArray())
    {
        arguments.AddRange(new[] { "-p", (string)parent });
    }
    string sha = Git(Repository(owner, name), Encoding.UTF8.GetBytes(message), null, arguments.ToArray());
    return Results.Json(new { sha, tree = new { sha = tree }, message }, statusCode: 201);
});
gitData.MapMethods("/refs/{**reference}", new[] { "PATCH" }, async (string owner, string name, string reference, HttpRequest request) =>
{
    string sha = (string)(await JsonNode.ParseAsync(request.Body))["sha"], branch = Branch(reference);
    // The branch moves to any sha with no fast-forward check, and force is never read. GitHub
    // rejects a non-fast-forward update with 422 unless force is true.
    Git(Repository(owner, name), null, null, "update-ref", "refs/heads/" + branch, sha);
    return Reference(branch, sha);
});

app.Run();
