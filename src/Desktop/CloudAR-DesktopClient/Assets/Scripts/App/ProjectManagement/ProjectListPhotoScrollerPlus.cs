/*
 * Shows a project's photos in an EnhancedScroller, with an optional leading Add Photo tile, and
 * uses a small Data type hierarchy to choose which cell prefab renders each entry.
 * ScrollerController builds the list from the project, gives every cell OnItemClicked as its click
 * callback, and routes clicks by data type: the add tile opens the AR photo-taking state, and a
 * photo opens a popup offering View plus Delete for editable projects or Download otherwise.
 * Deleting removes the photo from the project, saves it, then calls the displayViewRequested
 * callback supplied to SetList. Photo textures belong to the controller and are destroyed on
 * rebuild, except the shared default icon.
 */
using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;
using App;

namespace PhotoListScrollerPlus
{
    /// <summary>
    /// Empty base type so PhotoData and AddPhotoData can share one list; the runtime type alone
    /// picks the cell prefab and the click action.
    /// </summary>
    public class Data {}
    
    public class PhotoData : Data
    {
        public Texture2D icon;
        public App.ProjectPhoto projectPhoto;

        public PhotoData(Texture2D icon, App.ProjectPhoto projectPhoto)
        {
            this.icon = icon;
            this.projectPhoto = projectPhoto;
        }
    }
    
    public class AddPhotoData : Data {}
    
    public class CellView : EnhancedScrollerCellView 
    {
        public Button ButtonMain;
        
        private Data _data;
        /// <summary>
        /// Holds the controller's click handler, set in SetData and readable by subclasses.
        /// </summary>
        protected Action<Data> mainButtonClicked;
        
        void OnEnable()
        {
            ButtonMain.onClick.AddListener(OnButtonClicked);
        }
 
        void OnDisable()
        {
            ButtonMain.onClick.RemoveListener(OnButtonClicked);
        }
        
        public virtual void SetData(Data data, Action<Data> mainButtonClicked)
        {
            _data = data;
            this.mainButtonClicked = mainButtonClicked;
        }

        protected virtual void OnButtonClicked()
        {
            // Passes the bound Data back unchanged; the controller decides what to do from its
            // type.
            mainButtonClicked?.Invoke(_data);
        }
    }

    public class PhotoCellView : CellView
    {
        public RawImage Icon;
        [SerializeField] public AspectRatioFitter arf;

        /// <summary>
        /// Separate from the base class's private _data; it holds the same object cast to
        /// PhotoData, so this cell must only ever be bound to PhotoData.
        /// </summary>
        private PhotoData _data;
        
        public override void SetData(Data data, Action<Data> mainButtonClicked)
        {
            base.SetData(data, mainButtonClicked);
            _data = data as PhotoData;
            Icon.texture = _data.icon;
            // Same width-over-height sizing as a plain thumbnail: a 600x900 texture gives about
            // 0.667.
            arf.aspectRatio = (float)Icon.texture.width/(float)Icon.texture.height;
        }
        
        protected override void OnButtonClicked()
        {
            base.OnButtonClicked();
        }
    }

    public class AddPhotoCellView : CellView
    {
        private AddPhotoData _data;
        
        public override void SetData(Data data, Action<Data> mainButtonClicked)
        {
            base.SetData(data, mainButtonClicked);
            _data = data as AddPhotoData;
        }
        
        protected override void OnButtonClicked()
        {
            base.OnButtonClicked();
        }
    }
    
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate 
    {
        /// <summary>
        /// Returned as the size of every entry, photo and add tiles alike.
        /// </summary>
        private float cellWidth = 312;
        
        public EnhancedScroller scroller;

        public PhotoCellView PhotoCellViewPrefab;
        public AddPhotoCellView AddPhotoCellViewPrefab;
		
        private List<Data> _data;
        private App.Project _project;
        private Action displayViewRequested;
        /// <summary>
        /// Only the mobile state machine is used here, for popups, state changes and the default
        /// icon.
        /// </summary>
        private App.AppStateMachine _sm;

        #region scroller
        private void Awake()
        {
            scroller.Delegate = this;
            _data = new List<Data>();
        }

        private void Start()
        {
            _sm = App.AppStateMachine.Instance;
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
            return cellWidth;
        }
         
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            CellView cellView;
            // The prefab is chosen by runtime type: PhotoData gets the photo cell, and anything
            // else, which SetList only ever adds as AddPhotoData, gets the add tile.
            if (_data[dataIndex] is PhotoData)
            {
                cellView = scroller.GetCellView(PhotoCellViewPrefab) as PhotoCellView;
                cellView.name = "Photo";
            }
            else
            {
                cellView = scroller.GetCellView(AddPhotoCellViewPrefab) as AddPhotoCellView;
                cellView.name = "AddPhoto";
            }
            
            cellView.SetData(_data[dataIndex], OnItemClicked);
            return cellView;
        }
        #endregion

        public void SetList(App.Project project, List<Texture2D> photos, Action displayViewRequested)
        {
            // The callback and project are stored first because later clicks read them in
            // OnItemClicked and DeletePhoto.
            this.displayViewRequested = displayViewRequested;
            _project = project;
            ClearList();
            
            if (project != null)
            {
                // The add tile goes first, so an editable project with 3 photos gives cells [add,
                // photo0, photo1, photo2] and dataIndex 1 maps to photos[0]; a read-only project
                // gets just the 3 photo cells, and a null project gives none.
                if (project.IsEditable)
                {
                    _data.Add(new AddPhotoData());
                }

                if (photos != null && photos.Count > 0)
                {
                    for (int i = 0; i < photos.Count; i++)
                    {
                        // Pairing by index needs project.Photos to cover every entry of photos in
                        // matching order.
                        _data.Add(new PhotoData(photos[i], project.Photos[i]));
                    }
                }
            }
            scroller.ReloadData(0);
        }

        private void ClearList()
        {
            // SetList can run before Start, so the state machine is fetched here as well.
            if (!_sm)
            {
                _sm = App.AppStateMachine.Instance;
            }
            
            foreach (var data in _data)
            {
                PhotoData data_ = data as PhotoData;
                // Only PhotoData carries a texture, so add tiles are skipped, and the shared
                // default icon is never destroyed.
                if (data_ != null && data_.icon && data_.icon != _sm.StorageManager.DefaultIcon)
                {
                    Destroy(data_.icon);
                    data_.icon = null;
                }
            }
            _data.Clear();
        }

        public void Clear()
        {
            ClearList();
            scroller.ReloadData(0);
        }
        
        private void OnItemClicked(Data data)
        {
            if (data is PhotoData)
            {
                PhotoData data_ = data as PhotoData;
                // Editable projects get the delete popup, read-only ones the download popup.
                if (_project.IsEditable)
                {
                    ShowViewDeletePopup(data_);
                }
                else
                {
                    ShowViewDownloadPopup(data_);
                }
            }
            else if (data is AddPhotoData)
            {
                AddPhotoData data_ = data as AddPhotoData;
                AddPhoto(data_);
            }
        }
        
        private void ShowViewDeletePopup (PhotoData photoData)
        {
            // Delete is the only extra button here, so it reports buttonID 0; View again goes
            // through confirmCallback.
            _sm.Popup_ConfirmationPopup_Buttons.Display(
                showCancelButton: true,
                showConfirmButton: false,
                cancelButtonText: "Cancel",
                confirmButtonText: "View",
                buttonText: new List<string> { "Delete" },
                cancelCallback: null ,
                confirmCallback: () => { DisplayPhoto(photoData); },
                onButtonClicked: (int buttonID) => { if(buttonID == 0) DeletePhoto(photoData); },
                showProgressBar: true);
        }

        private void ShowViewDownloadPopup(PhotoData photoData)
        {
            // Download is passed as a single label and acted on when buttonID is 1; the popup is
            // asked to stay open after that click.
            _sm.Popup_ConfirmationPopup_Buttons.Display(
                showCancelButton: true,
                showConfirmButton: false,
                cancelButtonText: "Cancel",
                confirmButtonText: "View",
                buttonText: "Download",
                cancelCallback: null ,
                confirmCallback: () => { DisplayPhoto(photoData); },
                onButtonClicked: (int buttonID) => { if(buttonID == 1) DownloadPhoto(photoData); },
                showProgressBar: true,
                keepOpenOnButtonClicked: true);
        }

        private void DisplayPhoto(PhotoData _photoData)
        {
            _sm.Popup_ViewerImage.Display(_photoData.icon);
        }

        private void AddPhoto(AddPhotoData _addPhotoData)
        {
            // Leaves this view for the AR photo capture state and passes the project Id to it.
            _sm.ChangeState(_sm.ARTakePhotoState, _project.Id);
        }
        
        private void DeletePhoto (PhotoData _photoData)
        {
            // This controller's own list still holds the removed photo; after the save succeeds,
            // displayViewRequested is the hook that lets the owner redraw.
            _project.Photos.Remove(_photoData.projectPhoto);
            _project.AddOrUpdateDb(onAddedSuccess: () =>
            {
                App.AppManager.SetLoadingScreen(false);
                displayViewRequested?.Invoke();
            });
        }

        private void DownloadPhoto(PhotoData photoData)
        {
            // Exports only through the native file picker and hides the loading screen when it
            // reports back, successful or not.
            NativeFilePicker.ExportFile(photoData.projectPhoto.GetLocalStoragePath(), (success) =>
            {
                App.AppManager.SetLoadingScreen(false);
            });
        }
    }
}
