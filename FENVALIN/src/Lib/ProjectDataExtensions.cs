using FENVALIN.Data;

namespace FENVALIN.Lib
{
    public static class ProjectDataExtensions
    {
        /// <summary>
        /// True for project data linked to a line item of an AQ project, so that changes to its
        /// block are the project's business. Null is not.
        /// </summary>
        public static bool IsAQManaged(this BRANONOProjectData pd)
        {
            return pd != null && pd.IsLinked && pd.ProjectId.HasValue && pd.LineItemId.HasValue && pd.SubLineItemId.HasValue;
        }
    }
}
