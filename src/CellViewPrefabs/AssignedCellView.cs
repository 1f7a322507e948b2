/*
 * Row in a selectable salesperson list. SetData binds a shared AssignedData entry, stores its
 * toggle and this view back in that entry, joins the common toggle group and subscribes to toggle
 * changes. Turning a toggle on reports the salesperson to the callback, and the new state is kept
 * in the entry. Clear, which also runs on disable, unsubscribes.
 */
using System;
using App;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Desktop
{
	public class AssignedCellView : EnhancedScrollerCellView
	{
		[SerializeField]
		private TMP_Text label;

		[SerializeField]
		private Toggle selectToggle;

		[SerializeField]
		private GameObject unSelectCheckBox;

		[SerializeField]
		private GameObject selectCheckBox;

		private AssignedData _data;

		private ToggleGroup _toggleGroup;

		private Action<User> _onSelectSalesperson;

		public void SetData(AssignedData data, int dataIndex, Action<User> onSelectSalesperson, ToggleGroup toggleGroup)
		{
			_data = data;
			this.dataIndex = dataIndex;
			_onSelectSalesperson = onSelectSalesperson;
			_toggleGroup = toggleGroup;
			label.text = data.Salesperson.FullNameOrEmail;
			selectToggle.group = _toggleGroup;
			data.SelectedToggle = selectToggle;
			data.LinkedCellView = this;
			selectToggle.onValueChanged.AddListener(OnSelectedChanged);
			// Restores the stored state without firing the listener just added, so rebinding a row
			// does not report the salesperson as newly picked.
			selectToggle.SetIsOnWithoutNotify(data.Selected);
			MarkSelected(data.Selected);
		}

		public void Clear()
		{
			_onSelectSalesperson = null;
			// Unsubscribing first keeps the reset below from reaching the callback or changing the
			// entry.
			selectToggle.onValueChanged.RemoveListener(OnSelectedChanged);
			selectToggle.isOn = false;
		}

		private void OnSelectedChanged(bool isOn)
		{
			if (isOn)
			{
				_onSelectSalesperson?.Invoke(_data.Salesperson);
			}
			_data.Selected = isOn;
			MarkSelected(isOn);
		}

		public void MarkSelected(bool isOn)
		{
			selectCheckBox.SetActive(isOn);
			unSelectCheckBox.SetActive(!isOn);
		}

		private void OnDisable()
		{
			Clear();
		}

		public void WillRecycle()
		{
		}
	}
}
