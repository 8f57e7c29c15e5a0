// Stand-in for the Sequence platform's source control (SelleZo.Sequence.SourceControl): not the product, a plain
// stand-in written from the extension's calls. A check-out is a <CheckOut element="id" user="n"/> in the data file.
namespace SelleZo.Sequence.SourceControl
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using SelleZo.Sequence.DataModel;
    using SelleZo.Sequence.Diagnostics;
    using SelleZo.Sequence.Runtime;

    public interface ISourceControlService
    {
        IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> GetWorkflowElementsStatus(Workflow workflow);

        WorkflowElementSourceControlStatus IsCheckedOut(Workflow workflow);

        void CheckOut(Workflow workflow, int userId, bool includeElements);

        void CheckIn(Workflow workflow, int userId, string comment, string reason, bool includeOthers);
    }

    public class WorkflowElementSourceControlStatus
    {
        public bool IsCheckedOut { get; set; }

        public int CheckedOutByUserId { get; set; }
    }

    public class SourceControlService : ISourceControlService
    {
        private readonly SequenceData data;

        public SourceControlService(SequenceData data)
        {
            this.data = data;
        }

        public IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> GetWorkflowElementsStatus(Guid workflowId)
        {
            return GetWorkflowElementsStatus(data.GetWorkflow(workflowId));
        }

        public IDictionary<WorkflowElement, WorkflowElementSourceControlStatus> GetWorkflowElementsStatus(Workflow workflow)
        {
            return workflow.AllElements.ToDictionary(e => e, Status);
        }

        public WorkflowElementSourceControlStatus IsCheckedOut(Workflow workflow)
        {
            return Status(workflow);
        }

        public void CheckOut(Workflow workflow, int userId, bool includeElements)
        {
            foreach (WorkflowElement element in includeElements ? workflow.AllElements : new[] { workflow })
            {
                if (FindCheckOut(element) == null)
                {
                    data.Document.Root.Add(new XElement("CheckOut", new XAttribute("element", element.Id), new XAttribute("user", userId)));
                }
            }
            data.Save();
        }

        public void CheckIn(Workflow workflow, int userId, string comment, string reason, bool includeOthers)
        {
            foreach (WorkflowElement element in workflow.AllElements)
            {
                XElement checkOut = FindCheckOut(element);
                if (checkOut != null && (includeOthers || (int)checkOut.Attribute("user") == userId))
                {
                    checkOut.Remove();
                }
            }
            data.Save();
            DiagnosticUtility.EventLog.LogInformation(string.Format("{0} checked in by user {1}: {2} {3}", workflow.Name, userId, comment, reason));
        }

        private WorkflowElementSourceControlStatus Status(WorkflowElement element)
        {
            XElement checkOut = FindCheckOut(element);
            return new WorkflowElementSourceControlStatus { IsCheckedOut = checkOut != null, CheckedOutByUserId = checkOut == null ? 0 : (int)checkOut.Attribute("user") };
        }

        private XElement FindCheckOut(WorkflowElement element)
        {
            return data.Document.Root.Elements("CheckOut").FirstOrDefault(c => (Guid)c.Attribute("element") == element.Id);
        }
    }
}
