/*
 * Feeds the salesperson list scroller. SetList rebuilds one AssignedData per user, marks those
 * whose Id matches the customer's associated user, and reloads. Rows that become visible are bound
 * to their entry and the shared toggle group, and rows that are hidden are cleared.
 * HandleSelection applies a selection made elsewhere to every entry and to any rows currently
 * linked, which keeps the entries and the visible toggles in step.
 */
using System;
using System.Collections.Generic;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
	public class AssignedScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
	{
		[SerializeField]
		private EnhancedScroller scroller;

		[SerializeField]
		private AssignedCellView cellViewPrefab;

		[SerializeField]
		private ToggleGroup toggleGroup;

		[SerializeField]
		private float cellHeight = 160f;

		private List<AssignedData> _data = new List<AssignedData>();

		private Action<User> _onSalespersonSelected;

		private void Start()
		{
			scroller.Delegate = this;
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
            return scroller.GetCellView(cellViewPrefab) as AssignedCellView;
        }

		/// <summary>
		/// With a null customer no entry starts selected. If the customer's AssociatedUserId equals
		/// the second user's Id, only that entry, and any other entry sharing the Id, starts
		/// selected.
		/// </summary>
		public void SetList(List<User> salespersons, User customer = null, Action<User> onSalespersonSelected = null)
		{
			_onSalespersonSelected = onSalespersonSelected;
			_data?.Clear();
			if (salespersons != null)
			{
				foreach (User item in salespersons)
				{
					_data?.Add(new AssignedData
					{
						Salesperson = item,
						Selected = customer != null && customer.AssociatedUserId.Equals(item.Id)
					});
				}
			}
			scroller.ReloadData();
		}

		public void HandleSelection(User salesperson)
		{
			if (_data == null || _data.Count < 1)
			{
				return;
			}
			for (int i = 0; i < _data.Count; i++)
			{
				// Toggles are set without notify, so a change that came from outside does not
				// raise the selection callback again.
				if (_data[i].Salesperson.Id.Equals(salesperson.Id))
				{
					_data[i].SelectedToggle?.SetIsOnWithoutNotify(value: true);
					_data[i].Selected = true;
					_data[i].LinkedCellView?.MarkSelected(isOn: true);
				}
				else
				{
					_data[i].SelectedToggle?.SetIsOnWithoutNotify(value: false);
					_data[i].Selected = false;
					_data[i].LinkedCellView?.MarkSelected(isOn: false);
				}
			}
		}

		private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
		{
			AssignedCellView assignedCellView = cellView as AssignedCellView;
			// Binding happens when a row becomes visible rather than in GetCellView, so a recycled
			// row is rebound to whatever dataIndex it now shows.
			if (assignedCellView.active)
			{
				assignedCellView.SetData(_data[assignedCellView.dataIndex], assignedCellView.dataIndex, _onSalespersonSelected, toggleGroup);
			}
			else
			{
				assignedCellView.Clear();
			}
		}

		private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
		{
			(cellView as AssignedCellView).WillRecycle();
		}
	}
}
