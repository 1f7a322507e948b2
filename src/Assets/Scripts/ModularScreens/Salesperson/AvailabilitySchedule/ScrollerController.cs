/*
 * One row of the availability-schedule list. SetData shows the schedule's description and hides
 * delete for the salesperson's active schedule. Delete invokes the controller's callback, while
 * edit changes state using the cell's dataIndex. Button listeners exist only while the cell is
 * enabled.
 */
using EnhancedUI.EnhancedScroller;

using UnityEngine;

namespace SalespersonAvailabilityListScroller
{
	public class CellView : EnhancedScrollerCellView
	{
		private App.AppStateMachine _sm;
		private Data                data;
		private System.Action       OnDeleteSchedule;
		public  TMPro.TMP_Text      label;
		public  UnityEngine.UI.Button delete;
		public  UnityEngine.UI.Button edit;

		private void Awake ()
		{
			_sm = App.AppStateMachine.Instance;
		}

		public void SetData (Data data, System.Action onDeleteSchedule)
		{
			this.data     = data;
			OnDeleteSchedule = onDeleteSchedule;

			label.text = data.schedule.Description;

			// Cant delete active schedule because it creates leftover availabilities on db
			delete.gameObject.SetActive (data.salesperson.ActiveSchedule.Id != data.schedule.Id);
		}

		private void OnButtonDeleteClick ()
		{
			OnDeleteSchedule?.Invoke ();
		}

		private void OnButtonEditClick ()
		{
			// Passes dataIndex, the row's position in the controller's list, rather than a
			// schedule id.
			_sm.ChangeState (_sm.salespersonEditAvailabilityScheduleState, dataIndex);
		}

		private void OnEnable ()
		{
			delete.onClick.AddListener (OnButtonDeleteClick);
			edit.onClick.AddListener (OnButtonEditClick);
		}

		private void OnDisable ()
		{
			delete.onClick.RemoveListener (OnButtonDeleteClick);
			edit.onClick.RemoveListener (OnButtonEditClick);
		}
	}

}
