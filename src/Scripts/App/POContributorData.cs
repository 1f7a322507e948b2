/*
 * Holds one contributor row's data: the user, whether they are the project's creator or customer,
 * the project, the full user list and the showing view.
 */
using System.Collections.Generic;


namespace App
{
    public class POContributorData
    {
        public User Contributor;
        public bool IsCreator;
        public Project Project;
        /// <summary>
        /// Not set by the constructor; the cell view sets it in SetData.
        /// </summary>
        public POContributorCellView RelatedCellView;
        public List<User> ContributorList;

        public POContributorData(User contributor, bool isCreator, Project project, List<User> contributorList)
        {
            Contributor = contributor;
            IsCreator = isCreator;
            Project = project;
            ContributorList = contributorList;
        }
    }
}
