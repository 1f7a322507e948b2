/*
 * Scroller cell that shows one project's name and, when clicked, opens that project's overview
 * through the desktop or the mobile state machine, depending on the app mode.
 */
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SalespersonClientProjectsScroller
{
	public class CellView : EnhancedScrollerCellView
	{
		private Data data;

		public TMP_Text ProjectNameLabel;

		public Button MainButton;

		private void OnEnable()
		{
			// Adding on enable and removing on disable keeps exactly one listener while the cell
			// is active, even when it is reused.
			MainButton.onClick.AddListener(OnMainButtonClick);
		}

		private void OnDisable()
		{
			MainButton.onClick.RemoveListener(OnMainButtonClick);
		}

		/// <summary>
		/// This must run before a click, since both handlers read the project Id from the stored
		/// data.
		/// </summary>
		public void SetData(Data data)
		{
			this.data = data;

			ProjectNameLabel.text = data.project.Name;
		}

		void OnMainButtonClick()
		{
			// The mode flag is read at click time, so the same cell works on either platform.
			if(App.AppManager.instance.isDesktop)
			{
				DesktopHandler();
				return;
			}
			MobileHandler();
		}

		void DesktopHandler()
		{
			Desktop.DesktopStateMachine stateMachine = Desktop.DesktopStateMachine.Instance;
			stateMachine.ChangeState(stateMachine.projectOverviewState, data.project.Id);
		}

		void MobileHandler()
		{
			App.AppStateMachine stateMachine = App.AppStateMachine.Instance;
			stateMachine.ChangeState(stateMachine.salespersonProjectOverviewNewState, data.project.Id);
		}
	}
}
