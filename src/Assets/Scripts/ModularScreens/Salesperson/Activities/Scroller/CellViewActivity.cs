/*
 * Base cell view for the salesperson activity list. SetData stores the row's Data. If no customer
 * was matched, it shows the error panel; otherwise it passes the customer to the virtual
 * OnGetCustomerSuccess, which subclasses extend to load their own content. DataLoaded and
 * DataLoadedError set the three panels so that only the loaded panel or only the error panel is
 * left showing.
 */
using EnhancedUI.EnhancedScroller;

using UnityEngine;

namespace SalespersonActivityListScroller
{
	public class CellViewActivity : EnhancedScrollerCellView
	{
		protected App.AppStateMachine _sm;

		public GameObject LoadingPanel;
		public GameObject LoadedPanel;
		public GameObject LoadedErrorPanel;
		public TMPro.TMP_Text LoadedErrorPanelMessage;

		protected App.User customer;

		public Data data;

		private void Awake ()
		{
			_sm = App.AppStateMachine.Instance;
		}

		public void SetData (Data data)
		{
			this.data = data;

			if (data.User == null)
			{
				DataLoadedError("Could not find customer");
				return;
			}

			OnGetCustomerSuccess (data.User);
		}

		protected void DataLoaded ()
		{
			LoadingPanel.SetActive (false);
			LoadedPanel.SetActive (true);
			LoadedErrorPanel.SetActive (false);
		}

		protected void DataLoadedError (string error)
		{
			LoadingPanel.SetActive (false);
			LoadedPanel.SetActive (false);
			LoadedErrorPanel.SetActive (true);
			LoadedErrorPanelMessage.text = error;
		}

		public virtual void OnCellViewVisibilityChanged (bool visibility) { }
		public virtual void WillRecycle () { }

		protected virtual void OnGetCustomerSuccess (App.User customer)
		{
			this.customer = customer;
		}

		/// <summary>
		/// Wraps text in TextMesh Pro rich-text strike tags, so "Ann" becomes
		/// "&lt;s&gt;Ann&lt;/s&gt;".
		/// </summary>
		protected string GetStrikethrough (string str)
		{
			return "<s>" + str + "</s>";
		}
	}
}
