/*
 * Lists shared files in an EnhancedScroller with one fixed-height CellView per file. SetList wraps
 * each file in a Data row and reloads. GetCellView gives each cell this controller's click and
 * rename handlers. A rename reloads every row so that the names are read again from the shared
 * files.
 */
using System.Collections.Generic;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace FileListScroller
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        private List<Data> _data = new List<Data>();

        public EnhancedScroller scroller;

        public CellView CellViewPrefab;
        public float cellHeight = 285;

        private void Start()
        {
            // The delegate and a fresh list are set here in Start, so rows added by SetList before
            // Start are replaced by this empty list.
            scroller.Delegate = this;
            _data = new List<Data>();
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
            var cellView = scroller.GetCellView(CellViewPrefab) as CellView;

            cellView.SetData(_data[dataIndex], OnButtonClicked, OnFileRenamed);

            return cellView;
        }

        public void SetList(List<SharedFile> sharedFiles)
        {
            // A null or empty input gives an empty list, and the scroller still reloads.
            _data?.Clear();

            if (sharedFiles != null && sharedFiles.Count > 0)
            {
                for (var i = 0; i < sharedFiles.Count; i++)
                {
                    _data.Add(new Data(sharedFiles[i]));
                }
            }

            scroller.ReloadData();
        }

        private void OnButtonClicked(Data data, int buttonId)
        {
            switch (buttonId)
            {
            }
        }

        /// <summary>
        /// The path is not used; reloading redraws all visible cells, which read their names again
        /// from the shared file objects.
        /// </summary>
        private void OnFileRenamed(string path)
        {
            scroller.ReloadData();
        }
    }
}
