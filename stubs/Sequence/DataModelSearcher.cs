// Stand-in for the Sequence platform's DataModelSearcherApp: not the product, a plain stand-in written from the
// extension's calls. The SQL objects a workflow depends on are the <SqlScript> elements of its definition.
namespace DataModelSearcherApp
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SelleZo.Sequence.Runtime;

    public class SqlScript
    {
        public string Name { get; set; }

        public string Database { get; set; }

        public string Type { get; set; }

        public string SQL { get; set; }

        public string Schema { get; set; }

        public string ConnectionName { get; set; }

        public string UniqueName => Database + "." + Schema + "." + Name;

        public bool IsLocalConnection()
        {
            return string.IsNullOrEmpty(ConnectionName);
        }
    }

    public class DependenciesFind
    {
        private readonly List<SqlScript> scripts = new List<SqlScript>();

        public void Find(Guid workflowId, bool includeSubWorkflows)
        {
            Workflow workflow = WorkflowRuntime.Engine.GetServiceWithCheck<IWorkflowDefinitionService>().GetWorkflow(workflowId);
            scripts.AddRange(workflow.Element.Elements("SqlScript").Select(s => new SqlScript
            {
                Name = (string)s.Attribute("name"),
                Database = (string)s.Attribute("database"),
                Type = (string)s.Attribute("type"),
                Schema = (string)s.Attribute("schema"),
                ConnectionName = (string)s.Attribute("connection"),
                SQL = s.Value
            }));
        }

        public List<SqlScript> GetSqlScripts()
        {
            return scripts;
        }
    }
}
