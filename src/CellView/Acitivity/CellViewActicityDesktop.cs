/*
 * Base scroller cell for an activity record. SetData resolves the shared state machine and stores
 * the record, then either shows the error panel with a message when the record has no user or
 * passes the user to an overridable hook that subclasses extend.
 */
using App;
using TMPro;
using UnityEngine;

namespace Desktop
{
	public class CellViewActivityDesktop : EnhancedUI.EnhancedScroller.EnhancedScrollerCellView
	{
		protected DesktopStateMachine _sm;

		public GameObject LoadingPanel;

		public GameObject LoadedPanel;

		public GameObject LoadedErrorPanel;

		public TMP_Text LoadedErrorPanelMessage;

		protected User customer;

		public DataActivityDesktop data;

		private void Start()
		{
			_sm = DesktopStateMachine.Instance;
		}

		public void SetData(DataActivityDesktop data)
		{
			// SetData can run before Unity calls Start on a freshly spawned cell, so the singleton
			// is fetched here as well.
			if (!_sm)
			{
				_sm = DesktopStateMachine.Instance;
			}
			this.data = data;
			if (data.User == null)
			{
				DataLoadedError("Could not find customer");
			}
			else
			{
				OnGetCustomerSuccess(data.User);
			}
		}

		protected void DataLoaded()
		{
			LoadingPanel.SetActive(false);
			LoadedPanel.SetActive(true);
			LoadedErrorPanel.SetActive(false);
		}

		protected void DataLoadedError(string error)
		{
			LoadingPanel.SetActive(false);
			LoadedPanel.SetActive(false);
			LoadedErrorPanel.SetActive(true);
			LoadedErrorPanelMessage.text = error;
		}

		public virtual void WillRecycle()
		{
		}

		protected virtual void OnGetCustomerSuccess(User customer)
		{
			this.customer = customer;
		}

		/// <summary>
		/// Wraps text in TextMeshPro rich-text strike tags, so "42" becomes
		/// "&lt;s&gt;42&lt;/s&gt;".
		/// </summary>
		protected string GetStrikethrough( string str)
        {
			return "<s>" + str + "</s>";
        }
	}
}
