// Stand-in for the Sequence platform's runtime (SelleZo.Sequence.Runtime and the namespaces beside it): not the
// product, a plain stand-in written from the extension's calls. Its state is the XML data file named by the
// appSetting SequenceDataFile, saved back on every change.
namespace SelleZo.Sequence.Runtime
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using SelleZo.Sequence.DataModel;
    using SelleZo.Sequence.Deployment;
    using SelleZo.Sequence.Design;
    using SelleZo.Sequence.Diagnostics;
    using SelleZo.Sequence.Persistence.Contract;
    using SelleZo.Sequence.SourceControl;
    using SelleZo.Sequence.Specification;

    public static class WorkflowRuntime
    {
        public static IWorkflowEngine Engine { get; private set; }

        public static void Start(string dataFile)
        {
            Engine = new WorkflowEngine(new SequenceData(dataFile));
            DiagnosticUtility.EventLog.LogInformation("Sequence runtime started.");
        }

        public static void Stop()
        {
            Engine = null;
            DiagnosticUtility.EventLog.LogInformation("Sequence runtime stopped.");
        }
    }

    public interface IWorkflowEngine
    {
        T GetService<T>() where T : class;

        T GetServiceWithCheck<T>() where T : class;

        CurrentUser GetCurrentUser();
    }

    public interface IWorkflowDefinitionService
    {
        IDataManager DataManager { get; }

        Workflow GetWorkflow(Guid workflowId);

        bool TryGetWorkflow(Guid workflowId, out Workflow workflow);
    }

    public interface IWorkflowDesignService
    {
        WorkflowEditContext RequestEditContext(Workflow workflow);
    }

    public class CurrentUser
    {
        public int UserId { get; set; }

        public UserInfo CurrentUserInfo { get; set; }
    }

    public class UserInfo
    {
        public int UserId { get; set; }

        public string DisplayName { get; set; }
    }

    public class Space
    {
        public string Name { get; set; }
    }

    public class WorkflowElement
    {
        public WorkflowElement(XElement element)
        {
            Element = element;
        }

        public XElement Element { get; }

        public Guid Id => (Guid)Element.Attribute("id");

        public string Name => (string)Element.Attribute("name");
    }

    public class Workflow : WorkflowElement
    {
        public Workflow(XElement element) : base(element)
        {
        }

        public string Alias => (string)Element.Attribute("alias");

        public Space Space => new Space { Name = (string)Element.Attribute("space") };

        public ExtensionCollection Extensions => new ExtensionCollection(Element);

        public IEnumerable<WorkflowElement> AllElements => new WorkflowElement[] { this }.Concat(Element.Elements("Element").Select(e => new WorkflowElement(e)));
    }

    /// <summary>Edits a clone of the workflow's definition; SubmitChanges writes the clone back and saves.</summary>
    public class WorkflowEditContext : IDisposable
    {
        private readonly Workflow workflow;
        private readonly SequenceData data;

        public WorkflowEditContext(Workflow workflow, SequenceData data)
        {
            this.workflow = workflow;
            this.data = data;
            RootWorkflowElement = new Workflow(new XElement(workflow.Element));
        }

        public WorkflowElement RootWorkflowElement { get; }

        public void SubmitChanges()
        {
            workflow.Element.ReplaceAll(RootWorkflowElement.Element.Attributes(), RootWorkflowElement.Element.Nodes());
            data.Save();
        }

        public void Dispose()
        {
        }
    }

    internal class WorkflowEngine : IWorkflowEngine
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();
        private readonly SequenceData data;

        public WorkflowEngine(SequenceData data)
        {
            this.data = data;
            services[typeof(IWorkflowDefinitionService)] = data;
            services[typeof(IWorkflowDesignService)] = new WorkflowDesignService(data);
            services[typeof(ISourceControlService)] = services[typeof(SourceControlService)] = new SourceControlService(data);
            services[typeof(IDeploymentService)] = new DeploymentService(data);
        }

        public T GetService<T>() where T : class
        {
            services.TryGetValue(typeof(T), out object service);
            return (T)service;
        }

        public T GetServiceWithCheck<T>() where T : class
        {
            return GetService<T>() ?? throw new InvalidOperationException("The service " + typeof(T).Name + " is not registered.");
        }

        public CurrentUser GetCurrentUser()
        {
            XElement user = data.Document.Root;
            int userId = (int)user.Attribute("currentUserId");
            return new CurrentUser { UserId = userId, CurrentUserInfo = new UserInfo { UserId = userId, DisplayName = (string)user.Attribute("currentUserName") } };
        }
    }
}

namespace SelleZo.Sequence.Design
{
    using SelleZo.Sequence.DataModel;
    using SelleZo.Sequence.Runtime;

    public class WorkflowDesignService : IWorkflowDesignService
    {
        private readonly SequenceData data;

        public WorkflowDesignService(SequenceData data)
        {
            this.data = data;
        }

        public WorkflowEditContext RequestEditContext(Workflow workflow)
        {
            return new WorkflowEditContext(workflow, data);
        }
    }
}

namespace SelleZo.Sequence.Persistence.Contract
{
    using System.Xml.Linq;

    public interface IDataManager
    {
        XDocument Document { get; }
    }
}

namespace SelleZo.Sequence.DataModel
{
    using System;
    using System.Linq;
    using System.Xml.Linq;
    using SelleZo.Sequence.Persistence.Contract;
    using SelleZo.Sequence.Runtime;

    /// <summary>The stand-in's store: the data file, loaded at start and saved back on change.</summary>
    public class SequenceData : IWorkflowDefinitionService, IDataManager
    {
        private readonly string path;

        public SequenceData(string path)
        {
            this.path = path;
            Document = XDocument.Load(path);
        }

        public XDocument Document { get; }

        public IDataManager DataManager => this;

        public Workflow GetWorkflow(Guid workflowId)
        {
            XElement element = Document.Root.Elements("Workflow").FirstOrDefault(w => (Guid)w.Attribute("id") == workflowId);
            return element == null ? null : new Workflow(element);
        }

        public bool TryGetWorkflow(Guid workflowId, out Workflow workflow)
        {
            workflow = GetWorkflow(workflowId);
            return workflow != null;
        }

        public void Save()
        {
            lock (this)
            {
                Document.Save(path);
            }
        }
    }
}

namespace SelleZo.Sequence.Specification
{
    using System.Xml.Linq;

    public abstract class WorkflowExtension
    {
        public XElement Element { get; internal set; }
    }

    /// <summary>A workflow's extensions: child elements named as their extension type.</summary>
    public class ExtensionCollection
    {
        private readonly XElement owner;

        public ExtensionCollection(XElement owner)
        {
            this.owner = owner;
        }

        public T Find<T>() where T : WorkflowExtension, new()
        {
            XElement element = owner.Element(typeof(T).Name);
            return element == null ? null : new T { Element = element };
        }
    }
}

namespace SequenceEx.ProcessVersion
{
    using SelleZo.Sequence.Specification;

    public class VersionExtension : WorkflowExtension
    {
        public float Build
        {
            get { return (float)Element.Attribute("Build"); }
            set { Element.SetAttributeValue("Build", value); }
        }
    }
}
