/*
 * Pairs one activity with its matched customer; User is null when no match was found.
 */
namespace SalespersonActivityListScroller
{
	public class Data
	{
		public App.Activity Activity;
		public App.User    User;

		public Data (App.Activity activity, App.User user)
		{
			Activity = activity;
			User    = user;
		}
	}
}
