/*
 * Holds an added work item's id and display text, marked serializable so lists of it can be kept
 * in view state.
 */
namespace SelleZo.Sequence.AppStudio.Vsts
{
    using System;

    [Serializable]
    internal class WorkItemData
    {
        public int Id { get; set; }
        public string Text { get; set; }
    }
}
