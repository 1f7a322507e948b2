/*
 * Pairs a shared file with its project for one row; the constructor leaves RelatedCellView unset.
 */
namespace App
{
    public class SharedFileProjectData
    {
        public SharedFile SharedFile;
        public SharedFilesCellView RelatedCellView;
        public Project Project;

        public SharedFileProjectData(SharedFile sharedFile, Project project)
        {
            SharedFile = sharedFile;
            Project = project;
        }
    }
}
