/*
 * Per-row state for the salesperson list, linking each user to its current toggle and view.
 */
using App;
using UnityEngine.UI;

namespace Desktop
{
	public class AssignedData
	{
		public User Salesperson;

		public bool Selected;

		public Toggle SelectedToggle;

		public AssignedCellView LinkedCellView;
	}
}
