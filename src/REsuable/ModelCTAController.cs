/*
 * Defines the per-row state for a list of product models and the cell view that draws one row: a
 * name label, an icon, a select toggle and an optional visualize button. SetData binds a ModelData
 * to the cell and writes the cell's toggle and its own reference back into that ModelData, so the
 * list controller can change selection for rows without going through the cell. The icon comes
 * from the cached ModelData.Texture if there is one. Otherwise the storage manager downloads the
 * file, the cell reads it, loads a texture and caches it on the ModelData. Downloads are stopped
 * when the cell is disabled or recycled.
 */
using System;
using System.Linq;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    /// <summary>
    /// Row state that outlives recycled cells: Selected and Texture persist, while SelectedToggle
    /// and LinkedCellView point at whichever cell last bound this row. A null ProductModel marks
    /// the "Undecided" row.
    /// </summary>
    public class ModelData
    {
        public Texture Texture;
        public ProductModel ProductModel;
        public bool Selected;
        public Toggle SelectedToggle;
        public PreferredModelCellView LinkedCellView;
        public Project Project;
    }
    public class PreferredModelCellView : EnhancedScrollerCellView
    {
        [SerializeField] 
        private AspectRatioFitter arf;
        [SerializeField] 
        private TMPro.TMP_Text productNameLabel;
        [SerializeField] 
        private RawImage productIcon;
        [SerializeField] 
        private Image loadingBarFill;
        [SerializeField] 
        private GameObject loadingBar;
        [SerializeField] 
        private Toggle selectToggle;
        [SerializeField]
        private GameObject unSelectCheckBox;
        [SerializeField] 
        private GameObject selectCheckBox;
        [SerializeField]
        private RectTransform labelRect;
        [SerializeField]
        private Button visualizeButton;
        private ModelData _data;
        private ToggleGroup _toggleGroup;

        private Coroutine _downloadProductIconCoroutine;
        private Action<ProductModel> _onModelSelected;
        /// <summary>
        /// Left offsets for the name label. Rows without a model hide the icon and use the smaller
        /// shift, and desktop uses its own pair of values.
        /// </summary>
        private static float LabelXShift = 450f;
        private static float IconXShift = 200f;
        private static float DesktopLabelXShift = 136f;
        private static float DesktopIconXShift = 52f;
        /// <summary>
        /// Stopping downloads and removing listeners here keeps a disabled cell from finishing a
        /// download into its last row or reacting to toggle changes.
        /// </summary>
        private void OnDisable()
        {
            StopDownloadCoroutines();
            Clear();
        }

        public void SetData(ModelData data, int dataIndex, Action<ProductModel> onModelSelected, ToggleGroup toggleGroup)
        {
            this.dataIndex = dataIndex;
            _data = data;
            _toggleGroup = toggleGroup;
            selectToggle.group = _toggleGroup;
            // These back-references let the controller change this row's toggle and checkbox
            // visuals while the cell is bound.
            data.SelectedToggle = selectToggle;
            data.LinkedCellView = this;
            // UnityEvent.AddListener does not skip duplicates, so listeners are removed first;
            // without this, rebinding the same cell would make one click fire twice. It also
            // resets the icon before HandleIcon sets it.
            Clear();
            HandleIcon();
            if (visualizeButton)
            {
                visualizeButton.gameObject.SetActive(ShowVisualize());
                visualizeButton.onClick.AddListener(Visualize);
            }
            
            // The stored state is restored before the listener is added, and without notify, so
            // binding a row never reports a selection.
            selectToggle.SetIsOnWithoutNotify(data.Selected);
            selectToggle.onValueChanged.AddListener(OnSelectedChanged);
            _onModelSelected = onModelSelected;
            productNameLabel.text = data.ProductModel != null ? data.ProductModel.ModelName : "Undecided";
            // The icon's parent is hidden for the "Undecided" row.
            productIcon.transform.parent.gameObject.SetActive(data.ProductModel != null);
            var offsetMin = labelRect.offsetMin;
            offsetMin.x = GetLabelOffset();
            labelRect.offsetMin = offsetMin;
            MarkSelected(data.Selected);
            SetToggleInteractable();
        }
        

        private float GetLabelOffset()
        {
            if (AppManager.instance.isDesktop)
            {
                return _data.ProductModel == null ? DesktopIconXShift : DesktopLabelXShift;
            }
            return _data.ProductModel == null ? IconXShift : LabelXShift;
        }

        private void SetToggleInteractable()
        {
            var project = _data.Project;
            var user = AppManager.instance.isDesktop
                ? Desktop.DesktopStateMachine.Instance.AuthManager.User
                : AppStateMachine.Instance.AuthManager.User;
            
            // The row can be selected only when the project is not archived, is editable and lists
            // the current user's Id among its contributors.
            var interactable = !project.IsArchived && project.IsEditable && project.Contributors.Contains(user.Id);
            selectToggle.interactable = interactable;
        }
        /// <summary>
        /// Handles three cases: a model with no icon gets the default icon, an icon already loaded
        /// reuses the cached texture, and anything else starts a download.
        /// </summary>
        private void HandleIcon()
        {
            if (_data.ProductModel == null)
            {
                return;
            }
            if (_data.ProductModel.Icon == null)
            {
                productIcon.texture = GetStorageManager().DefaultIcon;
                loadingBar.SetActive(false);
                
                return;
            }

            // check if we already have texture
            if (_data.ProductModel.Icon.File != null && _data.Texture)
            {
                // The aspect ratio comes from the texture, so a 600x300 image gives 2.
                productIcon.texture = _data.Texture;
                arf.aspectRatio = (float) _data.Texture.width / (float) _data.Texture.height;
                loadingBar.SetActive(false);
                return;
            }


            // Any previous download is stopped first. The coroutine runs on the storage manager,
            // so it is stopped there too.
            StopDownloadCoroutines();
            var storageManager = GetStorageManager();
            loadingBar.SetActive(true);
            _downloadProductIconCoroutine = storageManager.StartCoroutine(storageManager.Download(
                _data.ProductModel.Icon.GetFirebaseStoragePath(),
                _data.ProductModel.Icon.GetLocalStoragePath(),
                _data.ProductModel.Icon.FileDisplayName, DownloadSuccess, DownloadFailure, Downloading));
        }
        
        private void DownloadSuccess(string filePath)
        {
            GetTexture(filePath);
        }
        
        /// <summary>
        /// Stores the icon bytes on the model. A missing file or a read error stores a PNG of the
        /// default icon instead.
        /// </summary>
        private void GetTexture(string filePath)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    _data.ProductModel.Icon.File = System.IO.File.ReadAllBytes(filePath);
                }
                else
                {
                    _data.ProductModel.Icon.File = UnityEngine.ImageConversion.EncodeToPNG(GetStorageManager().DefaultIcon);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Failed to read icon file: {e.Message}");
                _data.ProductModel.Icon.File = UnityEngine.ImageConversion.EncodeToPNG(GetStorageManager().DefaultIcon);
            }
            
            
            // Runs on this cell, so the StopAllCoroutines call in StopDownloadCoroutines cancels
            // it.
            StartCoroutine(Aldalix.SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            if (!texture)
            {
                texture = GetStorageManager().DefaultIcon;
            }
            productIcon.texture = texture;
            // Caching the texture, together with Icon.File set above, lets a later bind take the
            // cached branch in HandleIcon.
            _data.Texture = texture;
            //Resize width and height to require aspect ratio
            arf.aspectRatio = (float) texture.width / (float) texture.height;
            loadingBar.SetActive(false);
        }

        private void DownloadFailure(string error)
        {
            productIcon.texture = GetStorageManager().DefaultIcon;
            loadingBar.SetActive(false);
        }
        
        private void Downloading(string fileName, float progress)
        {
            // Progress drives the bar fill directly; Image.fillAmount covers 0 to 1.
            loadingBarFill.fillAmount = progress;
        }
        public void Clear()
        {
            // A neutral placeholder so a recycled cell doesn't show the previous row's icon while
            // it loads.
            productIcon.texture = Texture2D.whiteTexture;
            _onModelSelected = null;
            selectToggle.onValueChanged.RemoveListener(OnSelectedChanged);
            if (visualizeButton)
            {
                visualizeButton.onClick.RemoveListener(Visualize);
            }
        }
        /// <summary>
        /// Only switching on notifies the callback, with a null model for the "Undecided" row.
        /// Switching off only updates the stored state and the checkboxes.
        /// </summary>
        private void OnSelectedChanged(bool isOn)
        {
            if (isOn)
            {
                _onModelSelected.Invoke(_data.ProductModel);
            }

            _data.Selected = isOn;
            MarkSelected(isOn);
        }

        public void MarkSelected(bool isOn)
        {
            
            selectCheckBox.SetActive(isOn);
            unSelectCheckBox.SetActive(!isOn);
        }

        /// <summary>
        /// Does nothing on desktop. On mobile it passes the app state machine and the model Id to
        /// the project.
        /// </summary>
        private void Visualize()
        {
            if (AppManager.instance.isDesktop)
            {
                return;
            }
            _data.Project.Visualize(AppStateMachine.Instance, _data.ProductModel.Id);
        }

        /// <summary>
        /// The button shows only when the project, its product, at least one product model, this
        /// row's model and that model's file name are all present.
        /// </summary>
        private bool ShowVisualize()
        {
            if (_data.Project == null) return false;
            if (_data.ProductModel == null) return false;
            if (_data.Project.Product == null) return false;
            if (_data.Project.Product.Models == null || _data.Project.Product.Models.Count < 1) return false;
            if (string.IsNullOrWhiteSpace(_data.ProductModel.FileName))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Called through the scroller's recycle callback, so a reused cell doesn't receive the old
        /// row's download.
        /// </summary>
        public void WillRecycle()
        {
            StopDownloadCoroutines();
        }

        private void StopDownloadCoroutines()
        {
            if (_downloadProductIconCoroutine != null)
            {
                GetStorageManager().StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }
            StopAllCoroutines();
            
        }

        /// <summary>
        /// Desktop and mobile each have their own state machine that owns the storage manager.
        /// </summary>
        private StorageManager GetStorageManager()
        {
            return AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
        }
    }
}
