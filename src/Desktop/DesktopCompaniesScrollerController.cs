/*
 * Drives the company list scroller and turns a row click into a user switch. SetList frees the
 * previous rows' textures, builds one CompanyCellViewData per (user, company) pair with the
 * storage manager, and reloads. Visible rows get their data and a click handler, and hidden rows
 * drop their icon. A click sets the user on the auth manager and runs the state machine's initial
 * checks; only their callback resets the home states and enters the salesperson home state.
 */
using System;
using App;
using EnhancedUI.EnhancedScroller;
using System.Collections.Generic;
using UnityEngine;

namespace Desktop
{
	public class DesktopCompaniesScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
	{
		[SerializeField]
		private EnhancedScroller scroller;

		private float cellHeight = 64f;

		[SerializeField]
		private CompanyCellView CellViewPrefab;

		private List<CompanyCellViewData> _data;

		private DesktopStateMachine _sm;

		private void Start()
		{
			_sm = DesktopStateMachine.Instance;
			scroller.Delegate = this;
			_data = new List<CompanyCellViewData>();
			scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
			scroller.cellViewWillRecycle = CellViewWillRecycle;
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
            return scroller.GetCellView(CellViewPrefab) as CompanyCellView;
        }

		private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
		{
			CompanyCellView companyCellView = cellView as CompanyCellView;
			if (companyCellView.active)
			{
				companyCellView.SetData(_data[cellView.dataIndex], delegate
				{
					// The index is read through the cell view at the moment of the click, so it
					// follows the row the view shows at that time.
					CellViewClicked(_data[cellView.dataIndex].User);
				});
			}
			else
			{
				companyCellView.ClearIcon();
			}
		}

		private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
		{
			(cellView as CompanyCellView).WillRecycle();
		}

		public void SetList(List<(User, Company)> data)
		{
			ClearList();
			if (data != null && data.Count > 0)
			{
				for (int i = 0; i < data.Count; i++)
				{
					_data.Add(new CompanyCellViewData(data[i].Item1, data[i].Item2, _sm.StorageManager));
				}
			}
			scroller.ReloadData();
		}

		private void ClearList()
		{
			if (!_sm)
			{
				_sm = DesktopStateMachine.Instance;
			}
			foreach (CompanyCellViewData item in _data)
			{
				// The default icon is shared, so only textures made per row are destroyed;
				// destroying the default would break every row still using it.
				if ((bool)item.Texture && item.Texture != _sm.StorageManager.DefaultIcon)
				{
					UnityEngine.Object.Destroy(item.Texture);
					item.Texture = null;
				}
			}
			_data.Clear();
		}

		private void CellViewClicked(User user)
		{
			SetUser(user);
		}

		private void SetUser(User user)
		{
			_sm.AuthManager.SetUser(user);
			_sm.InitialChecks(GoToState);
		}

		private void GoToState()
		{
			_sm.ResetHomeStates();
			_sm.ChangeState(_sm.salespersonHomeState, Array.Empty<object>());
		}
	}
}
