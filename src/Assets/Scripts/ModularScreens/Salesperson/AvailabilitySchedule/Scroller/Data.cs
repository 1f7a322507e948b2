/*
 * Pairs one availability schedule with the salesperson passed to SetList, so a row can compare it
 * with that salesperson's active schedule.
 */
namespace SalespersonAvailabilityListScroller
{
	public class Data
	{
		public App.Schedule schedule;
		public App.User    salesperson;

		public Data (App.Schedule schedule, App.User salesperson)
		{
			this.schedule    = schedule;
			this.salesperson = salesperson;
		}
	}
}
