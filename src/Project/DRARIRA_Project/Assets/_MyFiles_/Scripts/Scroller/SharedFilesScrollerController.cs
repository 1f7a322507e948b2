/*
 * Feeds an EnhancedScroller with a list of shared files, each paired with a project. Each row's
 * height depends on whether its file has a signing status, and every cell is wired to this
 * controller's dot-menu and delete handlers. Callers fill the list through either SetList
 * overload, which clears the old rows, stores the status-changed callback and reloads the
 * scroller. The scroller then pulls counts, sizes and cells back through the delegate methods.
 * Opening a dot menu on one row closes the panels of every other row and freezes vertical
 * scrolling until a menu reports itself off.
 */
using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using EnhancedUI;

namespace App
{
    public class SharedFilesScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        private List<SharedFileProjectData> _data = new List<SharedFileProjectData>();

        public EnhancedScroller scroller;

        public SharedFilesCellView CellViewPrefab;
        /// <summary>
        /// Heights are in pixels: a file whose Status is anything but None gets cellStatusHeight
        /// (285 by default), and any other file gets cellNoStatusHeight (180).
        /// </summary>
        public float cellStatusHeight = 285;
        public float cellNoStatusHeight = 180;

        [SerializeField] private RectTransform dotMenuParent;

        private Action _onDocumentStatusChanged;

        private SharedFilesCellView _clickedCellView;

        private void Start()
        {
            // Registering as delegate is what lets the scroller call back here for counts, sizes
            // and cells.
            scroller.Delegate = this;
            
            _data = new List<SharedFileProjectData>();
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
            return _data[dataIndex].SharedFile.Status != SharedFile.BoldSignStatus.None ? cellStatusHeight : cellNoStatusHeight;
        }

        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // Cells come from the scroller's recycle pool, so SetData must rebind every field on
            // each call, including the callbacks.
            SharedFilesCellView cellView = scroller.GetCellView(CellViewPrefab) as SharedFilesCellView;

            cellView.SetData(_data[dataIndex], dotMenuParent, OnDotMenuClicked, OnFileDelete,
                _onDocumentStatusChanged);

            return cellView;
        }

        /// <summary>
        /// Every file in this overload shares the same project, which may be null. A null or empty
        /// list still reloads, which leaves an empty scroller.
        /// </summary>
        public void SetList(List<SharedFile> sharedFiles, Project project = null, Action onDocumentStatusChanged = null)
        {
            _data.Clear();

            _onDocumentStatusChanged = onDocumentStatusChanged;

            if (sharedFiles != null && sharedFiles.Count > 0)
            {
                foreach (SharedFile sharedFile in sharedFiles)
                {
                    _data.Add(new SharedFileProjectData(sharedFile, project));
                }
            }

            scroller.ReloadData();
        }
        
        /// <summary>
        /// Row order follows the dictionary's enumeration order.
        /// </summary>
        public void SetList(Dictionary<SharedFile, Project> dataSet, Action onDocumentStatusChanged)
        {
            _data.Clear();

            _onDocumentStatusChanged = onDocumentStatusChanged;

            if (dataSet != null && dataSet.Count > 0)
            {
                foreach (KeyValuePair<SharedFile, Project> pair in dataSet)
                {
                    _data.Add(new SharedFileProjectData(pair.Key, pair.Value));
                }
            }

            scroller.ReloadData();
        }

        public void CloseDotMenuIfAny()
        {
            _clickedCellView?.CloseDotMenu();
        }

        /// <summary>
        /// Rows are matched by file Id. The matching row's cell is kept in _clickedCellView so that
        /// CloseDotMenuIfAny can close it later, and every other visible row has its panels closed.
        /// </summary>
        private void OnDotMenuClicked(SharedFileProjectData clickedCellViewData, bool isOn)
        {
            if (!isOn)
            {
                scroller.ScrollRect.vertical = true;
                return;
            }

            for (int i = 0; i < _data.Count; i++)
            {
                if (_data[i].SharedFile.Id.Equals(clickedCellViewData.SharedFile.Id))
                {
                    _clickedCellView = _data[i].RelatedCellView;
                }
                else
                {
                    _data[i].RelatedCellView?.ClosePanels();
                }
            }

            scroller.ScrollRect.vertical = false;
        }

        /// <summary>
        /// Removes the row by reference, then notifies the caller through the callback stored by
        /// SetList.
        /// </summary>
        private void OnFileDelete(SharedFileProjectData sharedFile)
        {
            _data.Remove(sharedFile);

            _onDocumentStatusChanged.Invoke();
        }
    }
}
