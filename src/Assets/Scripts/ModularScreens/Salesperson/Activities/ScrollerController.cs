/*
 * Drives the salesperson activity list. SetList pairs each activity with the user whose Id equals
 * its CustomerId and reloads at the current scroll position. GetCellView picks a prefab by
 * activity type but fills in nothing. Cells receive their data and callbacks only in the
 * visibility callback, which dispatches on the cell's concrete class. Cell callbacks are forwarded
 * as UnityEvents for task completion and call deletion, or become state changes for the quote and
 * sign actions.
 */
using UnityEngine;
using System.Collections.Generic;

using EnhancedUI.EnhancedScroller;
using UnityEngine.Events;

namespace SalespersonActivityListScroller
{
	public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
	{
		App.AppStateMachine _sm;

		public EnhancedUI.EnhancedScroller.EnhancedScroller scroller;
		/// <summary>
		/// Ordered by layout: index 0 for tasks and unknown types, 1 for scheduled calls, 2 for
		/// quote requests and document signing, so at least three entries are needed.
		/// </summary>
		public List<CellViewActivity>                       CellViewPrefabs;

		/// <summary>
		/// Every row has the same fixed height of 440 units.
		/// </summary>
		private float cellHeight = 440f;

		#region PRIVATE_MEMBERS
		private List<Data> _data = new List<Data>();
		#endregion

		public UnityEvent<bool>                      OnTaskCompletionStatusChanged = new UnityEvent<bool>();
		public UnityEvent<EnhancedScrollerCellView> OnCallDeletedEvent            = new UnityEvent<EnhancedScrollerCellView>();

		private void Awake()
		{
			_sm = App.AppStateMachine.Instance;
		}

		private void Start()
		{
			scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
			scroller.cellViewWillRecycle       = CellViewWillRecycle;
			scroller.Delegate                  = this;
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
			CellViewActivity cellView;

			// For example, a DOCUMENT_SIGN activity shares prefab 2 with QUOTE_REQUEST, while an
			// unrecognised type logs an error and gets the task layout.
			switch (_data[dataIndex].Activity.Type)
			{
				case App.ActivityTypes.TASK:
					cellView = scroller.GetCellView (CellViewPrefabs[0]) as CellViewActivity;

					break;

				case App.ActivityTypes.CALLSCHEDULED:
					cellView = scroller.GetCellView (CellViewPrefabs[1]) as CellViewActivity;

					break;

				case App.ActivityTypes.QUOTE_REQUEST:
					cellView = scroller.GetCellView (CellViewPrefabs[2]) as CellViewActivity;

					break;

				case App.ActivityTypes.DOCUMENT_SIGN:
					cellView = scroller.GetCellView (CellViewPrefabs[2]) as CellViewActivity;

					break;

				default:
					Debug.LogError ("Did not find activity type, while retreiving the activity cell view. Defaulting to TASK layout.");
					cellView = scroller.GetCellView (CellViewPrefabs[0]) as CellViewActivity;

					break;
			}

			return cellView;
		}

		public void SetList (List<App.Activity> activities, List<App.User> users)
		{
			_data.Clear ();

			if (activities != null)
			{
				foreach (var activity in activities)
				{
					// Find returns null when no user matches, and the cell then shows "Could not
					// find customer".
					var customer = users.Find (x => x.Id.Equals (activity.CustomerId));
					_data.Add (new Data (activity, customer));
				}
			}

			// Passing the current normalized position keeps the list where it was scrolled after
			// the rebuild.
			scroller.ReloadData (scroller.NormalizedScrollPosition);
		}

		private void CellViewVisibilityChanged (EnhancedScrollerCellView cellView)
		{
			var cellActivity = cellView as CellViewActivity;

			// Data is bound each time a cell becomes visible rather than in GetCellView. The
			// checks run in this order: scheduled call, then action, then task.
			if (cellActivity.active)
			{
				var callSceduledCell = cellActivity as CellViewActivityScheduledCall;

				if (callSceduledCell == null)
				{
					var actionCell = cellActivity as CellViewActivityAction;

					if (actionCell == null)
					{
						var taskCell = cellActivity as CellViewActivityTask;

						if (taskCell != null)
						{
							taskCell.SetData (_data[taskCell.dataIndex], onTaskActivityCompletedStatusChanged);

							return;
						}
					}
					else
					{
						// Of the activity types on action cells, only quote requests and document
						// signing get SetData; the other cases leave the cell unbound.
						switch (_data[actionCell.dataIndex].Activity.Type)
						{
							case App.ActivityTypes.CALLSCHEDULED:
                                break;
                            case App.ActivityTypes.QUOTE_REQUEST:
                                actionCell.SetData(_data[actionCell.dataIndex], OnFullfillQuoteButtonClick);
                                break;
                            case App.ActivityTypes.DOCUMENT_SIGN:
                                actionCell.SetData(_data[actionCell.dataIndex], OnSignButtonClicked);
                                break;
                            case App.ActivityTypes.TASK:

								break;
							default:
								break;
						}

						return;
					}
				}
				else
				{
					callSceduledCell.SetData (_data[callSceduledCell.dataIndex], OnCallDeleted);

					return;
				}
			}
			else
			{
				// A hidden scheduled-call cell drops its call, so its buttons report an error
				// instead of acting on a stale record.
				var callSceduledCell = cellActivity as CellViewActivityScheduledCall;

				if (callSceduledCell != null)
				{
					callSceduledCell.Clear ();
				}
			}
		}

		private void onTaskActivityCompletedStatusChanged (bool change)
		{
			OnTaskCompletionStatusChanged.Invoke (change);
		}

		private void OnCallDeleted (EnhancedScrollerCellView cellView)
		{
			OnCallDeletedEvent.Invoke (cellView);
		}

		private void OnFullfillQuoteButtonClick (EnhancedScrollerCellView cellView)
		{
			// Falls back to the singleton when the cached reference is missing or destroyed, which
			// Unity's object bool check reports as false.
			if(!_sm)
				_sm = App.AppStateMachine.Instance;

			var cell = cellView as CellViewActivity;

			// Opens the project overview for the activity's ProjectId.
			_sm.ChangeState(_sm.salespersonProjectOverviewNewState, cell.data.Activity.ProjectId);
        }
        
        private void OnSignButtonClicked(EnhancedScrollerCellView cellView)
        {
	        if(!_sm)
		        _sm = App.AppStateMachine.Instance;

	        var cell = cellView as CellViewActivity;

	        // Opens the project files state for the activity's ProjectId.
	        _sm.ChangeState(_sm.projectFilesState, cell.data.Activity.ProjectId);
        }



        private void CellViewWillRecycle (EnhancedScrollerCellView cellView)
		{
			var cell = cellView as CellViewActivity;
			// Passes the recycle notice on to the cell's virtual WillRecycle.
			cell.WillRecycle ();
		}
	}
}
