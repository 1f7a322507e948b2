/*
 * Wraps one project for a row of the project list.
 */
namespace ProjectListScroller
{
	public class Data
	{
		public App.Project Project;

		public Data (App.Project project)
		{
			Project = project;
		}
	}
}
