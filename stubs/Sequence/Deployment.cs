// Stand-in for the Sequence platform's deployment and documentation (SelleZo.Sequence.Deployment, .Documentation):
// not the product, a plain stand-in written from the extension's calls. The package is a zip of the workflow's
// definition and its external files; the documentation is a plain HTML page.
namespace SelleZo.Sequence.Deployment
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml.Linq;
    using SelleZo.Sequence.DataModel;
    using SelleZo.Sequence.Persistence.Contract;

    public enum ExternalObjectType
    {
        File,
        Assembly
    }

    public interface IDeploymentService
    {
        ExportDefinitions CreateExportDefinitions(string name, string sharedResourcesPath, Guid workflowId, string externalResourcesPath);

        byte[] Export(ExportDefinitions definitions);
    }

    public class ExportDefinitions
    {
        public string Name { get; set; }

        public string SharedResourcesPath { get; set; }

        public Guid WorkflowId { get; set; }

        public string ExternalResourcesPath { get; set; }
    }

    public class DeploymentExternalObject
    {
        public string Path { get; set; }

        public ExternalObjectType ExternalObjectType { get; set; }

        public static IEnumerable<DeploymentExternalObject> GetDeploymentExternalObjects(IDataManager dataManager, Guid workflowId)
        {
            return dataManager.Document.Root.Elements("Workflow").Where(w => (Guid)w.Attribute("id") == workflowId).Elements("ExternalObject")
                .Select(e => new DeploymentExternalObject { Path = (string)e.Attribute("path"), ExternalObjectType = (ExternalObjectType)Enum.Parse(typeof(ExternalObjectType), (string)e.Attribute("type")) })
                .ToList();
        }
    }

    internal class DeploymentService : IDeploymentService
    {
        private readonly SequenceData data;

        public DeploymentService(SequenceData data)
        {
            this.data = data;
        }

        public ExportDefinitions CreateExportDefinitions(string name, string sharedResourcesPath, Guid workflowId, string externalResourcesPath)
        {
            return new ExportDefinitions { Name = name, SharedResourcesPath = sharedResourcesPath, WorkflowId = workflowId, ExternalResourcesPath = externalResourcesPath };
        }

        public byte[] Export(ExportDefinitions definitions)
        {
            XElement workflow = data.GetWorkflow(definitions.WorkflowId).Element;
            using (var stream = new MemoryStream())
            {
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(zip.CreateEntry(definitions.Name + ".xml").Open()))
                    {
                        writer.Write(workflow.ToString());
                    }
                    foreach (DeploymentExternalObject file in DeploymentExternalObject.GetDeploymentExternalObjects(data, definitions.WorkflowId).Where(o => o.ExternalObjectType == ExternalObjectType.File))
                    {
                        zip.CreateEntryFromFile(definitions.ExternalResourcesPath + file.Path, "ExternalResources" + file.Path);
                    }
                }
                return stream.ToArray();
            }
        }
    }
}

namespace SelleZo.Sequence.Documentation
{
    using System.Linq;
    using System.Net;
    using SelleZo.Sequence.Runtime;

    public class WorkflowDocumentationContext
    {
        public WorkflowDocumentationContext(IWorkflowEngine engine, Workflow workflow)
        {
            Engine = engine;
            Workflow = workflow;
        }

        public IWorkflowEngine Engine { get; }

        public Workflow Workflow { get; }
    }

    public class WorkflowDocumentationGenerator
    {
        private readonly Workflow workflow;

        public WorkflowDocumentationGenerator(Workflow workflow)
        {
            this.workflow = workflow;
        }

        public string Generate(WorkflowDocumentationContext context)
        {
            string elements = string.Concat(workflow.AllElements.Skip(1).Select(e => "<li id=\"title_" + e.Id + "\">" + WebUtility.HtmlEncode(e.Name) + "</li>"));
            return "<html><body><h1 id=\"title_" + workflow.Id + "\">" + WebUtility.HtmlEncode(workflow.Alias) + "</h1><p>Space: " + WebUtility.HtmlEncode(workflow.Space.Name)
                + "</p><ul>" + elements + "</ul></body></html>";
        }
    }
}
