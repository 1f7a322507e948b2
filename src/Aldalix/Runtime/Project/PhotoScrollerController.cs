using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace App
{
    public class PhotoScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        private Project _project;
        // Reference to the scroller.
        public EnhancedScroller scroller;
        public PhotoPanelCellView PhotoCellViewPrefab;

        public RectTransform rectTransform;

        private List<PhotoData> _data = new List<PhotoData>();
        private Action _displayViewRequested;
        public float cellWidth = 312;
        public float space = 25;
        private float _remainWidth;

        #region Unity Functions
        // Awake is called when the script instance is being loaded.
        private void Awake()
        {
            // tell the scroller that this script will be its delegate
            scroller.Delegate = this;
        }
        #endregion

        #region EnhancedScroller Handlers
        /// <summary>
        /// This tells the scroller the number of cells that should have room allocated. This should be the length of your data array.
        /// </summary>
        /// <param name="scroller">The scroller that is requesting the data size</param>
        /// <returns>The number of cells</returns>
        public int GetNumberOfCells(EnhancedScroller scroller)
        {
            return _data.Count;
        }

        public int GetNumberOfCells()
        {
            return _data.Count;
        }

        /// <summary>
        /// This tells the scroller what the size of a given cell will be. Cells can have different sizes, allowing for checkerboard, masonry or other layout logic.
        /// </summary>
        /// <param name="scroller">The scroller that is requesting the cell size</param>
        /// <param name="dataIndex">The index of the cell that the scroller is requesting the size for</param>
        /// <returns></returns>
        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellWidth;
        }

        /// <summary>
        /// Gets an instance of a cell view from the scroller to represent the data at the given index.
        /// </summary>
        /// <param name="scroller">The scroller requesting the cell</param>
        /// <param name="dataIndex">The index of the data that the scroller is requesting.</param>
        /// <param name="cellIndex">The index of the list. This will likely be different from the dataIndex if the scroller is looping.</param>
        /// <returns>The instance of the cell to use at this dataIndex</returns>
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // first, we get a cell from the scroller by passing a prefab.
            // if the scroller finds one it can recycle it will do so, otherwise
            // it will create a new cell for us from the prefab
            PhotoPanelCellView cellView = scroller.GetCellView(PhotoCellViewPrefab) as PhotoPanelCellView;
            cellView.SetData(_data[dataIndex], OnItemClicked,  cellWidth, space, 0f);

            // return the cell to the scroller
            return cellView;
        }


        public void SetList(Project project = null, List<Texture2D> photos = null, Action displayViewRequested = null)
        {
            _displayViewRequested = displayViewRequested;
            _project = project;

            ClearList();
            if (project != null &&  photos != null && photos.Count > 0)
            {
                var cellCount = Mathf.Max(1,GetFitCount());
                var textures = new List<Texture2D>();
                var projectPhotos = new List<ProjectPhoto>();
                UpdateRemainWidth(cellCount);
                for (int i = 0; i < photos.Count; i++)
                {
                    textures.Add(photos[i]);
                    projectPhotos.Add(project.Photos[i]);
                    if (textures.Count == cellCount)
                    {
                        var textureList = new List<Texture2D>(textures);
                        var projectPhotoList = new List<ProjectPhoto>(projectPhotos);
                        _data.Add(new PhotoData(textureList, projectPhotoList));
                        textures.Clear();
                        projectPhotos.Clear();
                    }
                }
                if (textures.Count > 0)
                {
                    var textureList = new List<Texture2D>(textures);
                    var projectPhotoList = new List<ProjectPhoto>(projectPhotos);
                    _data.Add(new PhotoData(textureList, projectPhotoList));
                }
            }

            scroller.ReloadData();
        }

        private void ClearList()
        {
            if (_data.Count < 1)
            {
                return;
            }
            var storageManager = AppManager.instance.isDesktop ?  Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
            foreach (var data in _data)
            {
                if (data.Icons != null && data.Icons.Count >= 1)
                {
                    for (var index = 0; index < data.Icons.Count; index++)
                    {
                        if (data.Icons[index] != null && data.Icons[index] != storageManager.DefaultIcon)
                        {
                            Destroy(data.Icons[index]);
                            data.Icons[index] = null;
                        }
                    }

                    data.Icons.Clear();
                }
            }
            _data.Clear();
        }

        public void Clear()
        {
            ClearList();
            scroller.ReloadData();
        }

        private int GetFitCount()
        {
            var elementsInRow = Mathf.FloorToInt((rectTransform.rect.width + space) /(cellWidth + space));
            return Mathf.Max(0, elementsInRow);
        }

        private void UpdateRemainWidth(int elementsInRow)
        {
            var totalWidth = elementsInRow * cellWidth + (elementsInRow - 1) * space;
            _remainWidth = rectTransform.rect.width -totalWidth;
        }

        private void OnItemClicked(Texture2D texture, ProjectPhoto projectPhoto)
        {
            if (AppManager.instance.isDesktop)
            {
                Desktop.DesktopStateMachine.Instance.deleteDownloadViewPopup.OpenProjectPhoto(_project, texture,projectPhoto, _displayViewRequested);
            }
            else
            {
                AppStateMachine.Instance.deleteDownloadViewPopup.OpenProjectPhoto(_project, texture,projectPhoto, _displayViewRequested);
            }
        }
        #endregion
    }
}
