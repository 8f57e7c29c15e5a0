/*
 * Builds one commit on a configured GitHub branch that holds the selected workflow export, SQL
 * scripts and files, then moves the branch to that commit. UploadWorkflowToGitHub first gathers
 * every file into a dictionary keyed by repository path. It then uploads each file as a base64
 * blob and builds a tree on top of the branch head's tree. Next it creates a commit whose only
 * parent is that head and updates the reference. CreateReadme supplies the workflow's Readme.md.
 * Every Octokit call is made synchronously by blocking on its task, and the repository, branch,
 * server URI and token come from the web.config app settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Configuration;
using System.Web.Hosting;
using DataModelSearcherApp;
using Octokit;
using Workflow = SelleZo.Sequence.Runtime.Workflow;

namespace SelleZo.Sequence.AppStudio.Vsts
{
    public class GitHubHandler
    {
        public void UploadWorkflowToGitHub(Workflow workflow, IEnumerable<int> workItemIds, string comment, string externalResourcesPath, List<FilePathes> selectedFiles, List<SqlScript> selectedScripts, string workflowsFolderName, bool includeWF, List<string> allFiles)
        {
            VstsHandler vstsHandler = new VstsHandler();
            string rootPath = vstsHandler.GetRootFolderName();
            // The selected files' VstsPath values lose this prefix to become repository paths,
            // e.g. with ProjectName MyProject, $/MyProject/ is stripped.
            string visualStudioProjectPath = "$/" + WebConfigurationManager.AppSettings["ProjectName"] + "/";
            // Keys are repository paths, and Dictionary.Add throws ArgumentException on a
            // duplicate. So two sources that map to the same path stop the upload before anything
            // is sent to GitHub.
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

            if (includeWF)
            {
                string workflowPath = rootPath + "/" + workflowsFolderName + "/" + workflow.Space.Name + "/" + workflow.Name;
                files.Add(workflowPath + "/WorkflowPackage.zip", vstsHandler.ExportWorkflow(workflow, HostingEnvironment.MapPath("~/Shared Resources"), externalResourcesPath));
                files.Add(workflowPath + "/Documentation.html", Encoding.UTF8.GetBytes(vstsHandler.GetWorkflowDocumentation(workflow, externalResourcesPath)));
                files.Add(workflowPath + "/Readme.md", Encoding.UTF8.GetBytes(CreateReadme(rootPath, allFiles, workflow.Name)));
            }

            foreach (SqlScript script in selectedScripts)
            {
                // The type is compared after ToLower: view goes to Views, userdefinedfunction goes
                // to Functions, and every other type goes to Stored Procedures.
                string folder = script.Type.ToLower() == "view" ? "Views" : script.Type.ToLower() == "userdefinedfunction" ? "Functions" : "Stored Procedures";
                files.Add(rootPath + "/" + folder + "/" + script.UniqueName + ".sql", Encoding.UTF8.GetBytes(script.SQL));
            }

            foreach (FilePathes file in selectedFiles)
            {
                // Example: VstsPath $/MyProject/Docs/ loses the prefix to give Docs/, TrimEnd
                // gives Docs, and file a.txt becomes Docs/a.txt. A VstsPath shorter than the
                // prefix makes Substring throw.
                files.Add(file.VstsPath.Substring(visualStudioProjectPath.Length).TrimEnd('/') + "/" + file.FileName, File.ReadAllBytes(file.RealPath));
            }

            // The message is the comment, a blank line, then the work item ids as AB# links
            // separated by spaces; ids 12 and 34 give AB#12 AB#34.
            string message = comment + Environment.NewLine + Environment.NewLine + string.Join(" ", workItemIds.Select(id => "AB#" + id));
            // GitHubRepository must be owner/name, because a value without a slash makes
            // repository[1] throw IndexOutOfRangeException.
            string[] repository = WebConfigurationManager.AppSettings["GitHubRepository"].Split('/');
            string owner = repository[0], name = repository[1];
            // Octokit puts this name after git/refs/ in the route, so branch main is addressed as
            // heads/main.
            string branch = "heads/" + WebConfigurationManager.AppSettings["GitHubBranch"];
            GitHubClient client = new GitHubClient(new ProductHeaderValue("SequenceAppStudio"), new Uri(WebConfigurationManager.AppSettings["GitHubUri"]))
            {
                Credentials = new Credentials(WebConfigurationManager.AppSettings["GitHubToken"])
            };

            try
            {
                // The head commit's tree becomes BaseTree, so every file not listed in files is
                // carried over unchanged into the new tree.
                Reference head = client.Git.Reference.Get(owner, name, branch).Result;
                Commit parent = client.Git.Commit.Get(owner, name, head.Object.Sha).Result;
                NewTree tree = new NewTree { BaseTree = parent.Tree.Sha };
                foreach (KeyValuePair<string, byte[]> file in files)
                {
                    BlobReference blob = client.Git.Blob.Create(owner, name, new NewBlob { Content = Convert.ToBase64String(file.Value), Encoding = EncodingType.Base64 }).Result;
                    // Mode 100644 marks each entry as a regular, non-executable file, and slashes
                    // in the key place it in subfolders.
                    tree.Tree.Add(new NewTreeItem { Path = file.Key, Mode = "100644", Type = TreeType.Blob, Sha = blob.Sha });
                }

                TreeResponse newTree = client.Git.Tree.Create(owner, name, tree).Result;
                Commit commit = client.Git.Commit.Create(owner, name, new NewCommit(message, newTree.Sha, parent.Sha)).Result;
                // The branch moves only in this last step. If this step fails, the blobs, tree and
                // commit exist but the branch still points at the old head.
                client.Git.Reference.Update(owner, name, branch, new ReferenceUpdate(commit.Sha)).Wait();
            }
            catch (AggregateException ex)
            {
                // Result and Wait wrap Octokit failures in AggregateException. The failure is
                // rethrown with the inner exception's message and the whole AggregateException as
                // its inner exception.
                throw new InvalidOperationException(ex.InnerException.Message, ex);
            }
        }

        /// <summary>
        /// Builds Markdown text: a heading with the workflow name, then one bullet link per
        /// dependent file under rootPath.
        /// </summary>
        private static string CreateReadme(string rootPath, IEnumerable<string> allFiles, string workflowName)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("##" + workflowName);
            sb.AppendLine();
            sb.AppendLine("###This workflow needs the following dependent files:");
            foreach (string path in allFiles)
            {
                string fileName = path.TrimStart('/');
                // Leading slashes are trimmed, and spaces become %20 only in the link target;
                // rootPath R and /My File.txt give - [My File.txt](/R/My%20File.txt).
                sb.AppendLine($"- [{fileName}](/{rootPath}/{fileName.Replace(" ", "%20")})");
            }

            return sb.ToString();
        }
    }
}
