/*
 * Feeds activities to an EnhancedScroller and routes the cells' button events outward. SetList
 * pairs each activity with its customer and reloads while keeping the scroll position. The
 * scroller then asks for the count, a fixed 64-unit size and a cell view per row; GetCellView only
 * chooses the prefab. Data and callbacks are bound in CellViewVisibilityChanged when a cell
 * becomes active. Quote and sign clicks switch the state machine to the project overview, while
 * task-completion and call-deleted events are re-raised as UnityEvents for listeners outside the
 * list.
 */
using System;
using System.Collections.Generic;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.Events;

namespace Desktop
{
	public class ActivityScrollerControllerDesktop : MonoBehaviour, IEnhancedScrollerDelegate
	{
		private DesktopStateMachine _sm;

		public EnhancedScroller scroller;

		public List<CellViewActivityDesktop> CellViewPrefabs;

		private List<DataActivityDesktop> _data = new List<DataActivityDesktop>();

		private float cellHeight = 64f;

		public UnityEvent<bool> OnTaskCompletionStatusChanged = new UnityEvent<bool>();

		public UnityEvent<EnhancedScrollerCellView> OnCallDeletedEvent = new UnityEvent<EnhancedScrollerCellView>();
		
		private void Start()
		{
			_sm = DesktopStateMachine.Instance;
			// The visibility and recycle hooks are set before the delegate, so they are in place
			// before the scroller starts asking for cells.
			scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
			scroller.cellViewWillRecycle = CellViewWillRecycle;
			scroller.Delegate = this;
		}

		public int GetNumberOfCells(EnhancedScroller scroller)
		{
			return _data.Count;
		}

		public int GetNumberOfCells()
		{
			return _data.Count;
		}

		public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
		{
			return cellHeight;
		}

		public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
		{
            // CellViewPrefabs must hold at least three prefabs in this order: 0 task, 1 scheduled
            // call, 2 shared by quote request and document sign. Unknown types log an error and
            // fall back to prefab 0.
            switch (_data[dataIndex].Activity.Type)
            {
                case ActivityTypes.TASK:
                    return scroller.GetCellView(CellViewPrefabs[0]) as CellViewActivityDesktop;
                case ActivityTypes.CALLSCHEDULED:
                    return scroller.GetCellView(CellViewPrefabs[1]) as CellViewActivityDesktop;
                case ActivityTypes.QUOTE_REQUEST:
                    return scroller.GetCellView(CellViewPrefabs[2]) as CellViewActivityDesktop;
                case ActivityTypes.DOCUMENT_SIGN:
                    return scroller.GetCellView(CellViewPrefabs[2]) as CellViewActivityDesktop;
                default:
                    Debug.LogError("Did not find activity type, while retreiving the activity cell view. Defaulting to TASK layout.");
                    return scroller.GetCellView(CellViewPrefabs[0]) as CellViewActivityDesktop;
            }
        }

		public void SetList(List<Activity> activities, List<User> users)
		{
			_data.Clear();
			if (activities != null)
			{
				foreach (Activity activity in activities)
				{
					// users must be non-null whenever activities is non-empty. If no user has the
					// activity's CustomerId, Find returns null and the row is built with a null
					// user.
					User user = users.Find((User x) => x.Id.Equals(activity.CustomerId));
					_data.Add(new DataActivityDesktop(activity, user));
				}
			}
			// Passing the current normalized position makes the reload keep the list where the
			// user had scrolled it.
			scroller.ReloadData(scroller.NormalizedScrollPosition);

        }

		private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
		{
			CellViewActivityDesktop cellViewActivityDesktop = cellView as CellViewActivityDesktop;
			// An active cell gets its row data and the callback matching its cell class. An action
			// cell whose type is neither QUOTE_REQUEST nor DOCUMENT_SIGN is not bound here.
			if (cellViewActivityDesktop.active)
			{
				if (cellViewActivityDesktop is CellViewActivityScheduledCallDesktop cellViewActivityScheduledCallDesktop)
				{
					cellViewActivityScheduledCallDesktop.SetData(_data[cellViewActivityScheduledCallDesktop.dataIndex], OnCallDeleted);
				}
				else if (cellViewActivityDesktop is CellViewActivityActionDesktop cellViewActivityAction)
				{
                    switch (_data[cellViewActivityAction.dataIndex].Activity.Type)
                    {
                        case ActivityTypes.QUOTE_REQUEST:
                            cellViewActivityAction.SetData(_data[cellViewActivityAction.dataIndex], OnFullfillQuoteButtonClick);
                            break;
                        case ActivityTypes.DOCUMENT_SIGN:
                            cellViewActivityAction.SetData(_data[cellViewActivityAction.dataIndex], OnSignButtonClicked);
                            break;
                        default:
                            break;
                    }
                }
				else if (cellViewActivityDesktop is CellViewActivityTaskDesktop cellViewActivityTask)
				{
					cellViewActivityTask.SetData(_data[cellViewActivityTask.dataIndex], OnTaskActivityCompletedStatusChanged);
				}
				return;
			}
			// On becoming inactive, only scheduled-call cells are cleared; other cell types keep
			// their last content.
			if (cellViewActivityDesktop is CellViewActivityScheduledCallDesktop cellViewActivityScheduledCall)
			{
				cellViewActivityScheduledCall.Clear();
			}
		}

		private void OnTaskActivityCompletedStatusChanged(bool change)
		{
			OnTaskCompletionStatusChanged?.Invoke(change);
		}

		private void OnCallDeleted(EnhancedScrollerCellView cellView)
		{
			OnCallDeletedEvent?.Invoke(cellView);
		}

		private void OnFullfillQuoteButtonClick(EnhancedScrollerCellView cellView)
		{
			// The singleton is fetched again whenever _sm tests false, so a click never uses an
			// unset reference.
			if (!_sm)
			{
				_sm = DesktopStateMachine.Instance;
			}
			CellViewActivityDesktop cellViewActivityAction = cellView as CellViewActivityDesktop;
			_sm.ChangeState(_sm.projectOverviewState, cellViewActivityAction.data.Activity.ProjectId);
		}

		private void OnSignButtonClicked(EnhancedScrollerCellView cellView)
		{
			if (!_sm)
			{
				_sm = DesktopStateMachine.Instance;
			}
			CellViewActivityDesktop cellViewActivityAction = cellView as CellViewActivityDesktop;
			// Document signing opens the same project overview as a quote, but on the FILES tab.
			_sm.ChangeState(_sm.projectOverviewState, cellViewActivityAction.data.Activity.ProjectId, ProjectOverViewState.ProjectOverviewTabs.FILES);
		}

		private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
		{
			(cellView as CellViewActivityDesktop).WillRecycle();
		}
	}
}
