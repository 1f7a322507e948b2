/*
 * Lists a project's photos as thumbnails in an EnhancedScroller. ScrollerController pairs each
 * loaded texture with the project's photo record by index, and each CellView sizes its thumbnail
 * to the texture's aspect ratio. Tapping a thumbnail opens a popup offering View, which shows the
 * full image, and Download, which exports the locally stored file through a desktop or native file
 * picker. The controller owns the thumbnail textures: rebuilding or clearing the list destroys
 * them, except the storage manager's shared default icon.
 */
using System;
using App;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

namespace PhotoListScroller
{
    #region CellView

    public class CellView : EnhancedScrollerCellView 
    {
        public RawImage Icon;
        public Button ButtonViewPhoto;
        
        [SerializeField] public AspectRatioFitter arf;
        
        private Data data;
        
        void OnEnable()
        {
            ButtonViewPhoto.onClick.AddListener(OnButtonClicked);
        }
 
        void OnDisable()
        {
            ButtonViewPhoto.onClick.RemoveListener(OnButtonClicked);
        }
        
        public void SetData(Data data)
        {
            this.data = data;
            Icon.texture = data.icon;
            // Aspect ratio is width over height, so a 1200x800 texture gives 1.5; the texture has
            // to be assigned on the line before for this to work.
            arf.aspectRatio = (float)Icon.texture.width/(float)Icon.texture.height;
        }
        
        private void OnButtonClicked()
        {
            ShowViewDownloadPopup(data);
        }

        private void ShowViewDownloadPopup(Data data)
        {
            var popup = App.AppManager.instance.isDesktop ?
                Desktop.DesktopStateMachine.Instance.Popup_ConfirmationPopup_Buttons :
                App.AppStateMachine.Instance.Popup_ConfirmationPopup_Buttons;
            
            // View is wired to confirmCallback and Download to onButtonClicked, which acts only
            // when buttonID is 1; the popup is fetched from the state machine that matches the
            // platform.
            popup.Display(
                showCancelButton: true,
                showConfirmButton: false,
                cancelButtonText: "Cancel",
                confirmButtonText: "View",
                buttonText: "Download",
                cancelCallback: null ,
                confirmCallback: () => { DisplayPhoto(data); },
                onButtonClicked: (int buttonID) => { if(buttonID == 1) DownloadPhoto(data); } ,
                showProgressBar: true,
                keepOpenOnButtonClicked: true);
        }

        private void DisplayPhoto(Data data)
        {
            if (App.AppManager.instance.isDesktop)
            {
                Desktop.DesktopStateMachine.Instance.Popup_ViewerImage.Display(data.icon);
            }
            else
            {
                App.AppStateMachine.Instance.Popup_ViewerImage.Display(data.icon);
            }
        }
        
        private void DownloadPhoto(Data data)
        {
            // Both branches export the same local storage path and hide the loading screen in
            // their callback, whether or not the export succeeded.
            string path = data.projectPhoto.GetLocalStoragePath();
            if (App.AppManager.instance.isDesktop)
            {
                App.DesktopFilePicker.ExportFile(path, (success) =>
                {
                    App.AppManager.SetLoadingScreen(false);
                });
                return;
            }
            
            NativeFilePicker.ExportFile(path, (success) =>
            {
                App.AppManager.SetLoadingScreen(false);
            });
        }
    }
    
    #endregion
    
    #region Data

    public class Data
    {
        public Texture2D icon;
        public App.ProjectPhoto projectPhoto;

        public Data(Texture2D icon, App.ProjectPhoto projectPhoto)
        {
            this.icon = icon;
            this.projectPhoto = projectPhoto;
        }
    }

    #endregion
    
    #region PhotoList Scroller

    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate 
    {        
        public EnhancedScroller scroller;
        public CellView CellViewPrefab;

        private List<Data> _data;
        private App.StorageManager _sm;

        #region scroller
        private void Awake()
        {
            // Setting up the delegate and list in Awake lets SetList work even when it is called
            // before this component's Start.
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
            CellView cellView = scroller.GetCellView(CellViewPrefab) as CellView;
            cellView.SetData(_data[dataIndex]);
            return cellView;
        }
        #endregion

        public void SetList(App.Project project, List<Texture2D> photos)
        {
            ClearList();

            if (photos != null && photos.Count > 0)
            {
                for (int i = 0; i < photos.Count; i++)
                {
                    // photos[i] is paired with project.Photos[i], so project.Photos must hold at
                    // least photos.Count entries in the same order; project is read only when
                    // photos is non-empty.
                    _data.Add(new Data(photos[i], project.Photos[i]));
                }
            }
            scroller.ReloadData(0);
        }

        private void ClearList()
        {
            // The storage manager is resolved on first use; Unity's bool conversion also treats a
            // destroyed manager as missing.
            if (!_sm)
            {
                _sm = App.AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : App.AppStateMachine.Instance.StorageManager;
            }
            
            foreach (var data in _data)
            {
                // DefaultIcon is shared between cells, so only per-photo textures are destroyed;
                // destroying the shared one would blank it everywhere it is used.
                if (data.icon && data.icon != _sm.DefaultIcon)
                {
                    Destroy(data.icon);
                    data.icon = null;
                }
            }
            _data.Clear();
        }

        /// <summary>
        /// Public reset that frees the thumbnail textures and shows an empty list.
        /// </summary>
        public void Clear()
        {
            ClearList();
            scroller.ReloadData(0);
        }

        /// <summary>
        /// Fixed size for every cell, defaulting to 312.
        /// </summary>
        [SerializeField] private float cellHeight = 312;
    }
    
    #endregion
}
