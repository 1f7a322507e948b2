/*
 * Drives the salesperson availability-schedule list. SetList stores the delete callback and the
 * salesperson, adds a Data row per schedule only when both are given, and reloads. GetCellView
 * fills each cell as it is handed out and ties its delete button to the row's data index.
 * OnDeleteSchedule then reports the schedule at that index to the caller's callback.
 */
using UnityEngine;
using System.Collections.Generic;

using EnhancedUI.EnhancedScroller;

namespace SalespersonAvailabilityListScroller
{
	public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
	{
		App.AppStateMachine _sm;

		public  EnhancedUI.EnhancedScroller.EnhancedScroller scroller;
		public  CellView                                     CellViewPrefab;
		[SerializeField] private float cellHeight = 160f;

		private List<Data> _data = new List<Data>();

		public System.Action<App.Schedule> OnScheduleDeleted;
		App.User                           salesperson;


		private void Start()
		{
			_sm              = App.AppStateMachine.Instance;
			scroller.Delegate = this;
		}

		public int GetNumberOfCells (EnhancedUI.EnhancedScroller.EnhancedScroller scroller)
		{
			return _data.Count;
		}
        
		public int GetNumberOfCells ()
		{
			return _data.Count;
		}

		public float GetCellViewSize (EnhancedUI.EnhancedScroller.EnhancedScroller scroller, int dataIndex)
		{
			return cellHeight;
		}

		public EnhancedScrollerCellView GetCellView (EnhancedUI.EnhancedScroller.EnhancedScroller scroller, int dataIndex, int cellIndex)
		{
			var cellView = scroller.GetCellView (CellViewPrefab) as CellView;

			// The closure captures dataIndex, so a delete in the third row reports
			// _data[2].schedule as read at click time.
			cellView.SetData (_data[dataIndex], (() => OnDeleteSchedule (dataIndex)));

			return cellView;
		}

		public void SetList (List<App.Schedule> schedules, App.User salesperson, System.Action<App.Schedule> onScheduleDeleted)
		{
			OnScheduleDeleted = onScheduleDeleted;

			_data?.Clear();
			this.salesperson = salesperson;

			// A null salesperson leaves the list empty even when schedules are given.
			if (schedules != null && salesperson != null)
			{
				for (int i = 0; i < schedules.Count; i++)
				{
					_data.Add (new Data (schedules[i], salesperson));
				}
			}

			scroller.ReloadData ();
		}

		private void OnDeleteSchedule (int index)
		{
			OnScheduleDeleted (_data[index].schedule);
		}
	}
}
