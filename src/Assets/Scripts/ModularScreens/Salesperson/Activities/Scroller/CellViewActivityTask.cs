/*
 * Fills a scroller cell for a checklist task once the customer has loaded, showing the task name,
 * the customer's name or email, and a toggle matching the completion state. Completed tasks are
 * struck through and their late panel is hidden. Ticking the checkmark stores the new state on the
 * activity and saves it. Only a successful save reports the state to the callback given to
 * SetData.
 */
using System;

using EnhancedUI.EnhancedScroller;

using UnityEngine;
using UnityEngine.UI;

namespace SalespersonActivityListScroller
{
	public class CellViewActivityTask : CellViewActivity
	{
		public TMPro.TMP_Text TaskDescriptionLabel;
		public TMPro.TMP_Text CustomerNameLabel;
		public Toggle         Checkmark;
		public GameObject     LatePanel;

		private Action<bool> OnCompletionStatusChanged;

		private void OnEnable ()
		{
			Checkmark.onValueChanged.AddListener (OnTaskToggleChanged);
		}

		private void OnDisable ()
		{
			Checkmark.onValueChanged.RemoveListener (OnTaskToggleChanged);
		}

		public void SetData (Data data, Action<bool> onCompletionStatusChanged)
		{
			SetData (data);
			OnCompletionStatusChanged = onCompletionStatusChanged;
		}

		public override void WillRecycle ()
		{
			base.WillRecycle ();
		}

		protected override void OnGetCustomerSuccess (App.User customer)
		{
			base.OnGetCustomerSuccess (customer);

			// This sets the toggle without notification, so showing a recycled cell's state
			// doesn't start a save.
			Checkmark.SetIsOnWithoutNotify (data.Activity.IsCompleted);

			if (data.Activity.IsCompleted)
			{
				LatePanel.SetActive (false);
				TaskDescriptionLabel.text = GetStrikethrough (data.Activity.Name);
               
				// A blank or whitespace-only full name falls back to the email.
				CustomerNameLabel.text           =
					string.IsNullOrWhiteSpace (customer.FullName)? GetStrikethrough(customer.Email) : GetStrikethrough (customer.FullName);
            }
            else
            {
                LatePanel.SetActive (data.Activity.IsLate ());
                TaskDescriptionLabel.text = data.Activity.Name;
               
                CustomerNameLabel.text                         =
	                string.IsNullOrWhiteSpace (customer.FullName) ? customer.Email : customer.FullName;
            }

               

			DataLoaded ();
		}

		private void OnTaskToggleChanged (bool change)
		{
			// The flag is set before saving so that the saved record carries the new state.
			data.Activity.IsCompleted = change;
			data.Activity.AddOrUpdateDb (
				OnActivityUpdateSucessfully,
				OnActivityUpdateFailure
			);
		}

		private void OnActivityUpdateSucessfully ()
		{
			// The callback is null when only the one-argument SetData was used.
			if (OnCompletionStatusChanged != null)
				OnCompletionStatusChanged (data.Activity.IsCompleted);
		}

		private void OnActivityUpdateFailure (string error) { }
	}
}
