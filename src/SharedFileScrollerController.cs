/*
 * Supplies shared files to an EnhancedScroller as rows of equal height. SetList wraps each file in
 * SharedData and reloads, and GetCellView binds the data, callbacks and viewport on every request,
 * so recycled views always show their current row.
 */
using App;
using EnhancedUI.EnhancedScroller;
using System.Collections.Generic;
using UnityEngine;

namespace Desktop
{
	public class SharedFileScrollerControllerDesktop : MonoBehaviour, IEnhancedScrollerDelegate
	{
		public EnhancedScroller scroller;

		public SharedCellView CellViewPrefab;

		public RectTransform viewPortRectTransform;

		private List<SharedData> _data = new List<SharedData>();

		/// <summary>
		/// The default of 285 applies to every row and can be overridden per instance.
		/// </summary>
		public float cellHeight = 285f;

		private void Start()
		{
			scroller.Delegate = this;
			// Start replaces the list, so rows added by a SetList call made before Start are
			// dropped.
			_data = new List<SharedData>();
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
			SharedCellView cellView = scroller.GetCellView(CellViewPrefab) as SharedCellView;
			cellView.SetData(_data[dataIndex], OnButtonClicked, OnFileRenamed, viewPortRectTransform);
			return cellView;
		}

		public void SetList(List<SharedFile> sharedFiles)
		{
			_data?.Clear();
			if (sharedFiles != null && sharedFiles.Count > 0)
			{
				for (int i = 0; i < sharedFiles.Count; i++)
				{
					_data.Add(new SharedData(sharedFiles[i]));
				}
			}
			scroller.ReloadData();
		}

		private void OnButtonClicked(SharedData data, int buttonId)
		{
			switch (buttonId)
			{
				case 0:
				case 1:
					break;
			}
		}

		private void OnFileRenamed(string path)
		{
			// A rename reloads the whole list so the visible names are rebuilt from the data.
			scroller.ReloadData();
		}
	}
}
