/*
 * Publishes a workflow and its dependencies to a TFVC repository as one changeset, then links that
 * changeset to work items, reading connection and path settings from the web.config app settings.
 * UploadWorkflowToVsts builds every repository path under "$/<ProjectName>/<root folder>" and
 * collects folder, package, documentation, readme, SQL and external-file changes. It submits them
 * in one CreateChangesetAsync call and then patches each work item. Each file change first probes
 * the repository, so it becomes an Edit carrying the existing changeset version or an Add with
 * version 0. The View methods return the FilePathes and SqlScript list types that the upload takes
 * as selections.
 */
using SelleZo.Sequence.Deployment;
using SelleZo.Sequence.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using SelleZo.Sequence.Documentation;
using SelleZo.Sequence.Runtime;
using System.IO;
using SelleZo.Sequence.SourceControl;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web;
using DataModelSearcherApp;
using System.Text;

namespace SelleZo.Sequence.AppStudio.Vsts
{
    /// <summary>
    /// Each public call opens its own connection; the only state kept between calls is the
    /// per-instance cache of work item states by type.
    /// </summary>
    public class VstsHandler
    {
        public WorkItem GetWorkItemById(int workItemId)
        {
            // A fresh connection is built on every call from the CollectionUri and PAT app
            // settings.
            VssConnection connection = GetVssConnection();
            WorkItem workItem = null;
            WorkItemTrackingHttpClient workItemTrackingHttpClient = GetClient<WorkItemTrackingHttpClient>(connection);
            try
            {
                // Result blocks on the request, so a failed request surfaces here as an
                // AggregateException.
                workItem = workItemTrackingHttpClient.GetWorkItemAsync(workItemId).Result;

            }
            catch (Exception ex)
            {
                DiagnosticUtility.EventLog.LogError(ex.ToString());
                // The error is logged to the event log before being passed on to the caller.
                throw ex;
            }
            return workItem;
        }

        public IEnumerable<WorkItem> GetWorkItemsByIds(IEnumerable<int> workItemIds)
        {
            IEnumerable<WorkItem> workItems = Enumerable.Empty<WorkItem>();
            // An empty id list returns an empty sequence without opening a connection; a null list
            // throws from Any.
            if (workItemIds.Any())
            {
                VssConnection connection = GetVssConnection();
                WorkItemTrackingHttpClient workItemTrackingHttpClient = GetClient<WorkItemTrackingHttpClient>(connection);
                try
                {
                    // Links are expanded so the returned items carry their relations.
                    workItems = workItemTrackingHttpClient.GetWorkItemsAsync(workItemIds, expand: WorkItemExpand.Links).Result;
                }
                catch (AggregateException ex)
                {
                    // The inner exception's message is surfaced, with the full AggregateException
                    // kept as the inner exception.
                    throw new InvalidOperationException(ex.InnerException.Message, ex);
                }
            }
            return workItems;
        }

        public List<FilePathes> ViewAllExternalFiles(Guid workflowId, string sharedResourcesPath)
        {
            // With ProjectName "Apps" and no RootFolderName setting this yields "$/Apps/Sequence",
            // and the search path becomes "$/Apps/Sequence/ExternalResources".
            string visualStudioRootPath = "$/" + WebConfigurationManager.AppSettings["ProjectName"] + "/" + GetRootFolderName();
            string externalResourcesPath = visualStudioRootPath + "/ExternalResources";
            return GetExternalFiles(workflowId, externalResourcesPath, sharedResourcesPath);
        }

        /// <summary>
        /// Returns the id of the created changeset; externalResourcesPath is a local folder, used
        /// both for the package export and to filter selectedFiles to files inside it.
        /// </summary>
        public int UploadWorkflowToVsts(Workflow workflow, IEnumerable<int> workItemIds, string comment, string externalResourcesPath, List<FilePathes> selectedFiles, List<SqlScript> selectedScripts, string workflowsFolderName, bool includeWF, List<string> allFiles)
        {
            int changesetId = 0;
            try
            {
                VssConnection connection = GetVssConnection();
                // This client is taken straight from the connection, so an unauthorized error here
                // is not translated by GetClient.
                TfvcHttpClient client = connection.GetClient<TfvcHttpClient>();
                TfvcChangeset changeset = new TfvcChangeset();
                List<TfvcChange> tfvcChanges = new List<TfvcChange>();
                string visualStudioRootPath = "$/" + WebConfigurationManager.AppSettings["ProjectName"] + "/" + GetRootFolderName();
                string workflowsFolderPath = visualStudioRootPath + "/" + workflowsFolderName;
                string spacePath = workflowsFolderPath + "/" + workflow.Space.Name;
                string workflowPath = spacePath + "/" + workflow.Name;
                string viewsFolderPath = visualStudioRootPath + "/Views";
                string storedProceduresFolderPath = visualStudioRootPath + "/Stored Procedures";
                string functionsFolderPath = visualStudioRootPath + "/Functions";
                // The package export reads shared resources from the site's "~/Shared Resources"
                // folder on disk.
                string sharedRes = System.Web.Hosting.HostingEnvironment.MapPath("~/Shared Resources");
                string externalResourcesFolderPath = visualStudioRootPath + "/ExternalResources";
                string gacPath = visualStudioRootPath + "/GAC";
                string postScriptPath = visualStudioRootPath + "/Post Scripts";
                string preScriptPath = visualStudioRootPath + "/Pre Scripts";
                string overwritePath = visualStudioRootPath + "/Data Overwrite";
                string incrementalPath = visualStudioRootPath + "/Data Incremental";
                string endpointPath = visualStudioRootPath + "/End Point";
                string sequenceDataPath = visualStudioRootPath + "/Workflows";
                string ouPath = visualStudioRootPath + "/OU";

                string[] destFolders;
                // Only when includeWF is set does the changeset carry the package, documentation
                // and readme, and the space and workflow folders.
                if (includeWF)
                {
                    // spacePath is listed before workflowPath, so the parent folder's Add comes
                    // before the child's in the change list.
                    destFolders = new string[]
                    {
                        sequenceDataPath, overwritePath, incrementalPath, endpointPath, spacePath, workflowPath, viewsFolderPath, storedProceduresFolderPath, functionsFolderPath, externalResourcesFolderPath,
                        gacPath, postScriptPath, preScriptPath, ouPath
                    };

                    //Add the workflow package
                    byte[] package = ExportWorkflow(workflow, sharedRes, externalResourcesPath);
                    // Stored as WorkflowPackage.zip inside the workflow's folder.
                    tfvcChanges.Add(this.CreateWorkflowPackageChange(client, package, workflowPath));

                    //Add the workflow documentation
                    string documentation = GetWorkflowDocumentation(workflow, externalResourcesPath);
                    tfvcChanges.AddRange(this.CreateDocumentationChanges(client, documentation, workflowPath));
                    // The readme lists allFiles as links under the project root.
                    tfvcChanges.AddRange(this.CreateReadmeChange(client, allFiles, workflowPath, workflow.Name));
                }
                else
                {
                    destFolders = new string[]
                    {
                        sequenceDataPath, overwritePath, incrementalPath, endpointPath, viewsFolderPath, storedProceduresFolderPath, functionsFolderPath, externalResourcesFolderPath,
                        gacPath, postScriptPath, preScriptPath, ouPath
                    };
                }

                //Add work Items if found
                IEnumerable<WorkItem> workItems = this.GetWorkItemsByIds(workItemIds);

                //Add all the required folders to the changes
                tfvcChanges.AddRange(this.CreateFoldersChanges(client, destFolders));

                //Add SQLs added to the changes
                tfvcChanges.AddRange(this.CreateSQLChanges(client, selectedScripts, viewsFolderPath, storedProceduresFolderPath, functionsFolderPath));

                //Add External Files to the changes
                tfvcChanges.AddRange(this.CreateExternalFilesPaths(client, workflow.Id, externalResourcesFolderPath, externalResourcesPath, selectedFiles));

                // Change order in the list is package, documentation, readme, folders, SQL, then
                // external files.
                changeset.Changes = tfvcChanges;
                changeset.Comment = comment;

                var result = client.CreateChangesetAsync(changeset).Result;
                // Linking runs after the changeset exists, so a failure while patching work items
                // still leaves the check-in in place.
                this.AssociateChangesetWithWorkItems(connection, result, workItems);
                changesetId = result.ChangesetId;
            }
            catch (AggregateException ex)
            {
                // Both the changeset call and the work item updates unwrap here; an
                // InvalidOperationException raised by GetWorkItemsByIds is not caught and passes
                // through unchanged.
                throw new InvalidOperationException(ex.InnerException.Message, ex);
            }

            return changesetId;
        }

        private VssConnection GetVssConnection()
        {
            // Basic authentication is used with an empty user name and the PAT app setting as the
            // password.
            return new VssConnection(new Uri(WebConfigurationManager.AppSettings["CollectionUri"]), new VssBasicCredential(string.Empty, WebConfigurationManager.AppSettings["PAT"]));
        }

        /// <summary>
        /// Wraps connection.GetClient so an authorization failure becomes an
        /// InvalidOperationException with a readable message.
        /// </summary>
        private T GetClient<T>(VssConnection connection) where T : VssHttpClientBase
        {
            T result = default(T);

            try
            {
                result = connection.GetClient<T>();
            }
            catch (VssUnauthorizedException ex)
            {
                throw new InvalidOperationException("You are not authorized to connect to VSTS.", ex);
            }

            return result;
        }

        /// <summary>
        /// Both paths are written to the event log as warnings before the export runs.
        /// </summary>
        internal byte[] ExportWorkflow(Workflow workflow, string sharedResourcesPath, string externalResourcesPath)
        {
            DiagnosticUtility.EventLog.LogWarning(sharedResourcesPath);
            DiagnosticUtility.EventLog.LogWarning(externalResourcesPath);
            var engine = WorkflowRuntime.Engine;
            var deploymentService = engine.GetService<IDeploymentService>();
            // The service's result is cast to ExportDefinitions, and Export turns it into the
            // package bytes.
            ExportDefinitions exportDefinitions = (ExportDefinitions)deploymentService.CreateExportDefinitions(workflow.Name, sharedResourcesPath, workflow.Id, externalResourcesPath);
            return deploymentService.Export(exportDefinitions);
        }

        /// <summary>
        /// Returns generated HTML, or a fixed message string when the workflow is null or
        /// generation fails; either way the result is committed as Documentation.html.
        /// </summary>
        internal string GetWorkflowDocumentation(Workflow workflow, string sharedResourcesPath)
        {
            var result = string.Empty;
            if (workflow != null)
            {
                try
                {
                    WorkflowDocumentationGenerator generator = new WorkflowDocumentationGenerator(workflow);
                    WorkflowDocumentationContext context = new WorkflowDocumentationContext(WorkflowRuntime.Engine, workflow);
                    result = generator.Generate(context);
                    // Removes each run starting with "title_" up to the next double quote, so
                    // id="title_step1" becomes id="".
                    var regex = new Regex("(title_[^\"]*)");
                    result = regex.Replace(result, "");
                    return result;
                }
                catch (Exception ex)
                {
                    DiagnosticUtility.EventLog.LogWarning(ex.ToString());
                    return "Failed to generate documentation.";
                }
            }

            return "Workflow not found";
        }

        /// <summary>
        /// Both paths return an empty list; ViewAllSqlScripts is the method that runs the
        /// dependency search.
        /// </summary>
        private IEnumerable<SqlScript> GetSQLScripts(Guid workflowId)
        {
            try
            {
                DependenciesFind dependenciesFind = new DependenciesFind();
                return new List<SqlScript>();
            }
            catch (Exception ex)
            {
                DiagnosticUtility.EventLog.LogError("Error in VSTS integration", ex);
                return new List<SqlScript>();
            }
        }

        /// <summary>
        /// Any failure during the search is logged, and an empty list is returned instead of an
        /// exception.
        /// </summary>
        public List<SqlScript> ViewAllSqlScripts(Guid workflowId)
        {
            try
            {
                DependenciesFind dependenciesFind = new DependenciesFind();
                dependenciesFind.Find(workflowId, false);
                return dependenciesFind.GetSqlScripts();
            }
            catch (Exception ex)
            {
                DiagnosticUtility.EventLog.LogError("Error in VSTS integration", ex);
                return new List<SqlScript>();
            }
        }

        /// <summary>
        /// Adds a changeset artifact link to each work item and, if enabled, moves it to a finished
        /// state; each item is saved with its own update call.
        /// </summary>
        private void AssociateChangesetWithWorkItems(VssConnection connection, TfvcChangesetRef changesetRef, IEnumerable<WorkItem> workItems)
        {
            var witClient = this.GetClient<WorkItemTrackingHttpClient>(connection);
            foreach (WorkItem workItem in workItems)
            {
                var patchDocument = new JsonPatchDocument();
                string state = (string)workItem.Fields["System.State"];
                string workItemType = (string)workItem.Fields["System.WorkItemType"];
                // The state list for each work item type is fetched once per handler instance and
                // reused by ChangeWorkItemState, which reads this cache without checking it.
                if (!workItemStatesByTypeCache.ContainsKey(workItemType))
                {
                    List<WorkItemStateColor> stateColors = witClient.GetWorkItemTypeStatesAsync(WebConfigurationManager.AppSettings["ProjectName"], workItemType).Result;
                    workItemStatesByTypeCache.Add(workItemType, stateColors);
                }

                patchDocument.Add(new JsonPatchOperation() { Operation = Operation.Add, Path = "/relations/-", Value = new { rel = "ArtifactLink", url = string.Format("vstfs:///VersionControl/Changeset/{0}", changesetRef.ChangesetId), attributes = new { name = "Fixed in Changeset" } } });

                bool closeWorkItemOnCheckIn;
                // A missing or unparsable CloseWorkItemOnCheckIn setting counts as true.
                if (!bool.TryParse(WebConfigurationManager.AppSettings["CloseWorkItemOnCheckIn"], out closeWorkItemOnCheckIn))
                {
                    closeWorkItemOnCheckIn = true;
                }
                if (closeWorkItemOnCheckIn)
                {
                    ChangeWorkItemState(patchDocument, workItem);
                }

                // Wait makes the updates run one at a time; a failure throws an AggregateException
                // out of the loop, so later items are not updated.
                witClient.UpdateWorkItemAsync(patchDocument, workItem.Id.Value).Wait();
            }
        }

        /// <summary>
        /// Any fault from the lookup, not only "not found", is swallowed and reported as false;
        /// item is set only when the lookup succeeds with a non-null item.
        /// </summary>
        private bool CheckIfItemExistsInVsts(TfvcHttpClient client, string path, ref TfvcItem item)
        {
            bool doExist = false;
            var clientItemTask = client.GetItemAsync(path);

            try
            {
                clientItemTask.Wait();
            }
            catch (AggregateException) { }

            if (!clientItemTask.IsFaulted)
            {
                item = clientItemTask.Result;

                if (item != null)
                {
                    doExist = true;
                }
            }

            return doExist;
        }

        /// <summary>
        /// A folder Add carries no content, just the path with IsFolder set.
        /// </summary>
        private TfvcChange CreateFolderChange(string path)
        {
            var change = new TfvcChange();
            change.ChangeType = VersionControlChangeType.Add;

            change.Item = new TfvcItem()
            {
                Path = path,
                IsFolder = true
            };

            return change;
        }

        /// <summary>
        /// Lists workflow external objects of type File that exist under sharedResourcesPath on
        /// disk, paired with their repository folder.
        /// </summary>
        private List<FilePathes> GetExternalFiles(Guid workflowId, string externalResourcesFolderPath, string sharedResourcesPath)
        {
            var engine = WorkflowRuntime.Engine;
            IEnumerable<DeploymentExternalObject> externalObjects = DeploymentExternalObject.GetDeploymentExternalObjects(engine.GetServiceWithCheck<IWorkflowDefinitionService>().DataManager, workflowId);
            string vstsPath;
            List<FilePathes> externalFiles = new List<FilePathes>();
            string fileName;

            foreach (DeploymentExternalObject deploymentExternalObject in externalObjects.Where(t => t.ExternalObjectType == ExternalObjectType.File))
            {
                // For an object path "\Images\logo.png" and folder
                // "$/Apps/Sequence/ExternalResources", the repository folder becomes
                // "$/Apps/Sequence/ExternalResources/Images".
                vstsPath = externalResourcesFolderPath + Path.GetDirectoryName(deploymentExternalObject.Path).Replace("\\", "/");
                // Plain string concatenation, so the object path must supply the separator between
                // the two parts.
                fileName = sharedResourcesPath + deploymentExternalObject.Path;
                if (File.Exists(fileName))
                {
                    // UpdateDate is the local last-write time formatted as "dd-MMM-yyyy HHmmss".
                    externalFiles.Add(new FilePathes() { RealPath = fileName, VstsPath = vstsPath, FileName = Path.GetFileName(fileName), UpdateDate = File.GetLastWriteTime(fileName).ToString("dd-MMM-yyyy HHmmss") });
                }
            }

            return externalFiles;
        }

        /// <summary>
        /// Works like GetExternalFiles but turns the found files straight into folder and file
        /// changes.
        /// </summary>
        private IEnumerable<TfvcChange> CreateExternalFilesPaths(TfvcHttpClient client, Guid workflowId, string externalResourcesFolderPath, string sharedResourcesPath)
        {
            var engine = WorkflowRuntime.Engine;
            IEnumerable<DeploymentExternalObject> externalObjects = DeploymentExternalObject.GetDeploymentExternalObjects(engine.GetServiceWithCheck<IWorkflowDefinitionService>().DataManager, workflowId);
            string vstsPath;
            List<string> vstsPaths = new List<string>();
            List<FilePathes> filePathesToUpdate = new List<FilePathes>();
            string fileName;

            foreach (DeploymentExternalObject deploymentExternalObject in externalObjects.Where(t => t.ExternalObjectType == ExternalObjectType.File))
            {
                vstsPath = externalResourcesFolderPath + Path.GetDirectoryName(deploymentExternalObject.Path).Replace("\\", "/");
                fileName = sharedResourcesPath + deploymentExternalObject.Path;
                if (File.Exists(fileName))
                {
                    filePathesToUpdate.Add(new FilePathes() { RealPath = fileName, VstsPath = vstsPath, FileName = Path.GetFileName(fileName) });
                    vstsPaths.Add(vstsPath);
                }
            }

            var tfvcChanges = new List<TfvcChange>();
            // Distinct keeps several files in one folder from producing repeated folder checks and
            // adds.
            tfvcChanges.AddRange(CreateFoldersChanges(client, vstsPaths.Distinct().ToArray()));
            tfvcChanges.AddRange(CreateExternalFilesChanges(client, filePathesToUpdate));
            return tfvcChanges;
        }

        /// <summary>
        /// Uses the caller's selection, keeping only non-null entries whose RealPath lies inside
        /// sharedResourcesPath; the selection's VstsPath values are used as given.
        /// </summary>
        private IEnumerable<TfvcChange> CreateExternalFilesPaths(TfvcHttpClient client, Guid workflowId, string externalResourcesFolderPath, string sharedResourcesPath, List<FilePathes> files)
        {
            List<FilePathes> filesInFolder = files.Where(f => f != null && IsWithinFolder(f.RealPath, sharedResourcesPath)).ToList();
            List<string> vstsPaths = new List<string>();
            foreach (FilePathes path in filesInFolder)
            {
                vstsPaths.Add(path.VstsPath);
            }

            var tfvcChanges = new List<TfvcChange>();
            tfvcChanges.AddRange(CreateFoldersChanges(client, vstsPaths.Distinct().ToArray()));
            tfvcChanges.AddRange(CreateExternalFilesChanges(client, filesInFolder));
            return tfvcChanges;
        }

        /// <summary>
        /// Both paths are normalized with GetFullPath before a case-insensitive prefix check
        /// against the folder.
        /// </summary>
        private static bool IsWithinFolder(string filePath, string folderPath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            string root = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            // The trailing separator stops sibling folders from matching: root "C:\Res\" accepts
            // "C:\Res\a\b.txt" but rejects "C:\Resources\x.txt".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }

            // Normalizing resolves ".." segments, so "C:\Res\..\x.txt" becomes "C:\x.txt" and is
            // rejected.
            string fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private IEnumerable<TfvcChange> CreateExternalFilesChanges(TfvcHttpClient client, List<FilePathes> filePathes)
        {
            var tfvcChanges = new List<TfvcChange>();
            foreach (FilePathes file in filePathes)
            {
                // TrimEnd keeps a folder that already ends in "/" from producing a doubled slash
                // before the file name.
                var filePath = file.VstsPath.TrimEnd('/') + "/" + file.FileName;
                VersionControlChangeType changeType;
                TfvcItem item = null;

                if (CheckIfItemExistsInVsts(client, filePath, ref item))
                {
                    changeType = VersionControlChangeType.Edit;
                }
                else
                {
                    changeType = VersionControlChangeType.Add;
                }

                // An Edit carries the existing item's changeset version; an Add carries 0.
                tfvcChanges.Add(new TfvcChange()
                {
                    ChangeType = changeType,
                    Item = new TfvcItem
                    {
                        Path = filePath,
                        ContentMetadata = new FileContentMetadata()
                        {
                            Encoding = GetEncoding(file.RealPath).WindowsCodePage,
                            ContentType = MimeMapping.GetMimeMapping(file.FileName)
                        },
                        ChangesetVersion = item?.ChangesetVersion ?? 0
                    },
                    NewContent = GetFileContent(file.RealPath)
                });
            }

            return tfvcChanges;
        }

        /// <summary>
        /// Uses byte order mark detection with the system default encoding as the fallback; the
        /// encoding is only settled once a character has been read.
        /// </summary>
        private static Encoding GetEncoding(string filename)
        {
            using (var reader = new System.IO.StreamReader(filename, System.Text.Encoding.Default, true))
            {
                if (reader.Peek() >= 0)  // you need this!
                    reader.Read();
                return reader.CurrentEncoding;
            }
        }

        /// <summary>
        /// Files whose lowercased extension is in the text list are sent as raw text; all others,
        /// including files with no extension, are sent as Base64 of their bytes.
        /// </summary>
        private ItemContent GetFileContent(string filePath)
        {
            var content = new ItemContent();
            string ext = Path.GetExtension(filePath).ToLower();
            string[] textExtns = new string[] { ".txt", ".js", ".cs", ".htm", ".html", ".css", ".xslt", ".xml", ".config", ".resx", ".xsd", ".aspx", ".ascx", ".json", ".master", ".asmx" };
            if (textExtns.Contains(ext))
            {
                content.Content = File.ReadAllText(filePath);
                content.ContentType = ItemContentType.RawText;
            }
            else
            {
                content.ContentType = ItemContentType.Base64Encoded;
                content.Content = Convert.ToBase64String(File.ReadAllBytes(filePath));
            }
            return content;
        }

        /// <summary>
        /// Only folders the repository does not already have produce an Add; the shared item
        /// variable is used just for the existence check.
        /// </summary>
        private IEnumerable<TfvcChange> CreateFoldersChanges(TfvcHttpClient client, string[] folders)
        {
            List<TfvcChange> tfvcChanges = new List<TfvcChange>();

            TfvcItem item = null;
            foreach (string folder in folders)
            {
                if (!CheckIfItemExistsInVsts(client, folder, ref item))
                {
                    tfvcChanges.Add(this.CreateFolderChange(folder));
                }
            }

            return tfvcChanges;
        }

        /// <summary>
        /// The package is always written to "&lt;path&gt;/WorkflowPackage.zip" as Base64 content.
        /// </summary>
        private TfvcChange CreateWorkflowPackageChange(TfvcHttpClient client, byte[] package, string path)
        {
            VersionControlChangeType changeType;
            TfvcItem item = null;
            var finalPath = path + "/WorkflowPackage.zip";
            if (CheckIfItemExistsInVsts(client, finalPath, ref item))
            {
                changeType = VersionControlChangeType.Edit;
            }
            else
            {
                changeType = VersionControlChangeType.Add;
            }

            return new TfvcChange()
            {
                ChangeType = changeType,
                Item = new TfvcItem
                {
                    Path = finalPath,
                    ContentMetadata = new FileContentMetadata()
                    {
                        Encoding = System.Text.Encoding.UTF8.WindowsCodePage,
                        ContentType = "application/x-zip-compressed"
                    },
                    ChangesetVersion = item?.ChangesetVersion ?? 0
                },
                NewContent = new ItemContent
                {
                    Content = Convert.ToBase64String(package),
                    ContentType = ItemContentType.Base64Encoded
                }
            };
        }

        /// <summary>
        /// Builds a Markdown readme with the workflow name as a heading and one link per dependent
        /// file.
        /// </summary>
        private IEnumerable<TfvcChange> CreateReadmeChange(TfvcHttpClient client, IEnumerable<string> allFiles, string WorkflowPath, string workflowName)
        {
            List<TfvcChange> tfvcChanges = new List<TfvcChange>();
            VersionControlChangeType changeType;
            TfvcItem item = null;

            string readmePath = WorkflowPath + "/Readme.md";

            string fileName;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("##" + workflowName);
            sb.AppendLine();
            sb.AppendLine("###This workflow needs the following dependent files:");

            string tfsProjectPath = "$/" + WebConfigurationManager.AppSettings["ProjectName"] + "/" + GetRootFolderName();
            string itemUrl;
            foreach (var path in allFiles)
            {
                // A single leading "/" is dropped from the link text only; the URL is built from
                // the original path.
                if (path.StartsWith("/"))
                {
                    fileName = path.Substring(1);
                }
                else
                {
                    fileName = path;
                }
                // Spaces are encoded, so "Views/My View.sql" links to
                // "$/Apps/Sequence/Views/My%20View.sql".
                itemUrl = tfsProjectPath + "/" + path.Replace(" ", "%20");
                sb.AppendLine($"- [{fileName}]({itemUrl})");
            }

            sb.AppendLine();

            string readme = sb.ToString();

            if (CheckIfItemExistsInVsts(client, readmePath, ref item))
            {
                changeType = VersionControlChangeType.Edit;
            }
            else
            {
                changeType = VersionControlChangeType.Add;
            }

            tfvcChanges.Add(new TfvcChange()
            {
                ChangeType = changeType,
                Item = new TfvcItem
                {
                    Path = readmePath,
                    ContentMetadata = new FileContentMetadata()
                    {
                        Encoding = System.Text.Encoding.UTF8.WindowsCodePage,
                        ContentType = "text/plain"
                    },
                    ChangesetVersion = item?.ChangesetVersion ?? 0
                },
                NewContent = new ItemContent
                {
                    Content = readme,
                    ContentType = ItemContentType.RawText
                }
            });

            return tfvcChanges;
        }

        /// <summary>
        /// The type match ignores case: "view" goes to Views, "userdefinedfunction" to Functions,
        /// and any other type to Stored Procedures; a null Type throws.
        /// </summary>
        private IEnumerable<TfvcChange> CreateSQLChanges(TfvcHttpClient client, IEnumerable<SqlScript> scripts, string viewsFolderPath, string storedProceduresFolderPath, string functionsFolderPath)
        {
            List<TfvcChange> tfvcChanges = new List<TfvcChange>();

            foreach (SqlScript script in scripts)
            {
                VersionControlChangeType changeType;
                TfvcItem item = null;
                string finalPath = null;

                if (script.Type.ToLower() == "view")
                {
                    // Type "VIEW" with UniqueName "dbo.Orders" gives ".../Views/dbo.Orders.sql".
                    finalPath = viewsFolderPath + "/" + script.UniqueName + ".sql";
                }
                else if (script.Type.ToLower() == "UserDefinedFunction".ToLower())
                {
                    finalPath = functionsFolderPath + "/" + script.UniqueName + ".sql";
                }
                else
                {
                    finalPath = storedProceduresFolderPath + "/" + script.UniqueName + ".sql";
                }

                if (CheckIfItemExistsInVsts(client, finalPath, ref item))
                {
                    changeType = VersionControlChangeType.Edit;
                }
                else
                {
                    changeType = VersionControlChangeType.Add;
                }

                tfvcChanges.Add(new TfvcChange()
                {
                    ChangeType = changeType,
                    Item = new TfvcItem
                    {
                        Path = finalPath,
                        ContentMetadata = new FileContentMetadata()
                        {
                            Encoding = System.Text.Encoding.UTF8.WindowsCodePage,
                            ContentType = "text/plain"
                        },
                        ChangesetVersion = item?.ChangesetVersion ?? 0
                    },
                    NewContent = new ItemContent
                    {
                        Content = script.SQL,
                        ContentType = ItemContentType.RawText
                    }
                });
            }

            return tfvcChanges;
        }

        /// <summary>
        /// Unlike the five-folder overload, only an exact "VIEW" goes to Views, and every other
        /// type, functions included, goes to Stored Procedures.
        /// </summary>
        private IEnumerable<TfvcChange> CreateSQLChanges(TfvcHttpClient client, List<SqlScript> selectedScripts, string viewsFolderPath, string storedProceduresFolderPath)
        {
            List<TfvcChange> tfvcChanges = new List<TfvcChange>();

            foreach (SqlScript script in selectedScripts)
            {
                VersionControlChangeType changeType;
                TfvcItem item = null;
                string finalPath = null;

                if (script.Type == "VIEW")
                {
                    finalPath = viewsFolderPath + "/" + script.UniqueName + ".sql";
                }
                else
                {
                    finalPath = storedProceduresFolderPath + "/" + script.UniqueName + ".sql";
                }

                if (CheckIfItemExistsInVsts(client, finalPath, ref item))
                {
                    changeType = VersionControlChangeType.Edit;
                }
                else
                {
                    changeType = VersionControlChangeType.Add;
                }

                tfvcChanges.Add(new TfvcChange()
                {
                    ChangeType = changeType,
                    Item = new TfvcItem
                    {
                        Path = finalPath,
                        ContentMetadata = new FileContentMetadata()
                        {
                            Encoding = System.Text.Encoding.UTF8.WindowsCodePage,
                            ContentType = "text/plain"
                        },
                        ChangesetVersion = item?.ChangesetVersion ?? 0
                    },
                    NewContent = new ItemContent
                    {
                        Content = script.SQL,
                        ContentType = ItemContentType.RawText
                    }
                });
            }

            return tfvcChanges;
        }

        /// <summary>
        /// Keyed by work item type name; filled in AssociateChangesetWithWorkItems before
        /// ChangeWorkItemState reads it.
        /// </summary>
        private Dictionary<string, List<WorkItemStateColor>> workItemStatesByTypeCache = new Dictionary<string, List<WorkItemStateColor>>();

        /// <summary>
        /// Items already in Closed, Resolved, Removed or Done are left as they are.
        /// </summary>
        private void ChangeWorkItemState(JsonPatchDocument patchDocument, WorkItem workItem)
        {
            string workItemState = (string)workItem.Fields["System.State"];
            if (workItemState != "Closed" && workItemState != "Resolved" && workItemState != "Removed" && workItemState != "Done")
            {
                string workItemType = (string)workItem.Fields["System.WorkItemType"];

                string newState = workItemState;
                // The indexer throws if this type was not cached first, so this must only run
                // after the cache has been filled.
                List<WorkItemStateColor> possibleStates = workItemStatesByTypeCache[workItemType];
                // The preferred target is Resolved, then Closed, then Done; if the type has none
                // of these, the current state is written back unchanged.
                if (possibleStates.FirstOrDefault(item => item.Name.Equals("Resolved")) != null)
                {
                    newState = "Resolved";
                }
                else if (possibleStates.FirstOrDefault(item => item.Name.Equals("Closed")) != null)
                {
                    newState = "Closed";
                }
                else if (possibleStates.FirstOrDefault(item => item.Name.Equals("Done")) != null)
                {
                    newState = "Done";
                }

                patchDocument.Add(
                     new JsonPatchOperation()
                     {
                         Operation = Operation.Replace,
                         Path = "/fields/System.State",
                         Value = newState
                     }
                 );

            }
        }

        /// <summary>
        /// The documentation is written to "&lt;WorkflowPath&gt;/Documentation.html" as raw text.
        /// </summary>
        private IEnumerable<TfvcChange> CreateDocumentationChanges(TfvcHttpClient client, string documentation, string WorkflowPath)
        {
            List<TfvcChange> tfvcChanges = new List<TfvcChange>();
            VersionControlChangeType changeType;
            TfvcItem item = null;
            string path = WorkflowPath + "/Documentation.html";
            if (CheckIfItemExistsInVsts(client, path, ref item))
            {
                changeType = VersionControlChangeType.Edit;
            }
            else
            {
                changeType = VersionControlChangeType.Add;
            }

            tfvcChanges.Add(new TfvcChange()
            {
                ChangeType = changeType,
                Item = new TfvcItem
                {
                    Path = path,
                    ContentMetadata = new FileContentMetadata()
                    {
                        Encoding = System.Text.Encoding.UTF8.WindowsCodePage,
                        ContentType = "text/plain"
                    },
                    ChangesetVersion = item?.ChangesetVersion ?? 0
                },
                NewContent = new ItemContent
                {
                    Content = documentation,
                    ContentType = ItemContentType.RawText
                }
            });

            return tfvcChanges;
        }

        /// <summary>
        /// Falls back to "Sequence" when the RootFolderName setting is missing, empty or
        /// whitespace.
        /// </summary>
        internal string GetRootFolderName()
        {
            string defaultName = "Sequence";
            string rootFolderName = WebConfigurationManager.AppSettings["RootFolderName"];
            if (!string.IsNullOrWhiteSpace(rootFolderName))
            {
                defaultName = rootFolderName;
            }
            return defaultName;
        }
    }
}
