/*
 * A row in a shared-file list that shows the file's name and extension and offers an action panel
 * on hover. Pointer enter and exit set _isPointerEntered, and Update rechecks every frame. It
 * closes the panel while the row is only partly inside the viewport and reopens it when the
 * pointer is still over a row that is not partly hidden. Buttons pressed in the panel are
 * forwarded with this row's data to the callback given in SetData, and the rename callback is
 * handed to the panel.
 */
using App;
using EnhancedUI.EnhancedScroller;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Desktop
{
	public class SharedCellView : EnhancedScrollerCellView, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler
	{
		public TMP_Text Name;
		public TMP_Text Extension;
		public ConfirmationPopup_ButtonsSharedFile actionPanel;
		public RectTransform cellViewRect;

		private System.Action Clicked;

		private SharedData data;

		private RectTransform viewPortRect;

		private System.Action<SharedData, int> OnButtonClickedEvent;

		private System.Action<string> OnFileRenamedEvent;

		private bool _isPointerEntered;

		public void SetData(SharedData data, System.Action<SharedData, int> onButtonClickedEvent, System.Action<string> onFileRenamed, RectTransform viewPortRectTransform)
		{
			this.data = data;
			// The name comes from the display name, but the extension comes from the stored
			// FileName and includes the dot, as in ".pdf".
			Name.text = Path.GetFileName(data.sharedFile.GenericFile.FileDisplayName);
			Extension.text = Path.GetExtension(data.sharedFile.GenericFile.FileName);
			OnButtonClickedEvent = onButtonClickedEvent;
			OnFileRenamedEvent = onFileRenamed;
			viewPortRect = viewPortRectTransform;
		}

		private void Update()
		{
			if (actionPanel.IsOpened && IsPartiallyHidden())
			{
				actionPanel.Close();
			}
			if (_isPointerEntered && !actionPanel.IsOpened && !IsPartiallyHidden())
			{
				ShowActionPanel();
			}
		}

		private void OnDisable()
		{
			actionPanel.Close();
			// Resetting the flag stops a reused cell from reopening the panel on its next Update
			// after it is enabled again.
			_isPointerEntered = false;
		}

		private void OnFileOptionButtonClicked(SharedData data, int buttonId)
		{
			OnButtonClickedEvent(data, buttonId);
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			_isPointerEntered = true;
			if (!IsPartiallyHidden())
			{
				ShowActionPanel();
			}
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			_isPointerEntered = false;
			actionPanel.Close();
		}

		private void ShowActionPanel()
		{
			actionPanel.Display(forceDisplay: true, false, "Cancel", "__notUsed__", null, null, null, delegate(int buttonID)
			{
				OnFileOptionButtonClicked(data, buttonID);
			}, data.sharedFile, OnFileRenamedEvent, true);
		}

		private bool IsPartiallyHidden()
		{
			float tolerance = 0.001f;
			float visibleFraction = VisibleHeight(cellViewRect, viewPortRect);
			// True only for a visible fraction strictly between 0.001 and 0.999: 0.5 is partly
			// hidden, while 1.0 (fully visible) and 0 (fully outside) are not.
			return visibleFraction > tolerance && visibleFraction < 1f - tolerance;
		}

		private float VisibleHeight(RectTransform item, RectTransform viewport)
		{
			if (!item || !viewport)
			{
				return 0f;
			}
			Vector3[] itemWorldCorners = new Vector3[4];
			Vector3[] viewportWorldCorners = new Vector3[4];
			item.GetWorldCorners(itemWorldCorners);
			viewport.GetWorldCorners(viewportWorldCorners);
			Vector3[] itemCorners = new Vector3[4];
			Vector3[] viewportCorners = new Vector3[4];
			for (int i = 0; i < 4; i++)
			{
				// Both rectangles are moved into the viewport's local space so their y values are
				// compared on one axis. Corner 0 is bottom-left and corner 1 is top-left.
				itemCorners[i] = viewport.InverseTransformPoint(itemWorldCorners[i]);
				viewportCorners[i] = viewport.InverseTransformPoint(viewportWorldCorners[i]);
			}
			float itemBottom = itemCorners[0].y;
			float itemTop = itemCorners[1].y;
			float viewportBottom = viewportCorners[0].y;
			float viewportTop = viewportCorners[1].y;
			float itemHeight = itemTop - itemBottom;
			if (itemHeight <= 0.0001f)
			{
				return 0f;
			}
			// Example: an item spanning -50 to 50 in a viewport spanning 0 to 400 gives (50 - 0) /
			// 100 = 0.5. An item fully outside gives a negative overlap, which is clamped to 0.
			return Mathf.Clamp01((Mathf.Min(itemTop, viewportTop) - Mathf.Max(itemBottom, viewportBottom)) / itemHeight);
		}
	}
}
