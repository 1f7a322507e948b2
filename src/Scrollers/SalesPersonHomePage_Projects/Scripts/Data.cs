/*
 * Wraps one App.Project so a scroller cell can show and open it.
 */
namespace SalespersonClientProjectsScroller
{
	public class Data
	{
		public App.Project project;

		public Data(App.Project project)
		{
			this.project = project;
		}
	}
}
