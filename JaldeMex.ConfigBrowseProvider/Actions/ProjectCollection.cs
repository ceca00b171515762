using System.Collections.ObjectModel;
using JaldeMex.ConfigBrowseProvider.Entities;

namespace JaldeMex.ConfigBrowseProvider.Actions
{
    /// <summary>What a built package holds (stored as JSON in the package file's description): the projects and a text.</summary>
    public class ProjectCollection
    {
        public string Description { get; set; }

        public ObservableCollection<ProjectSummaryDetailsModel> Projects { get; set; }
    }
}
