/*
 * Displays one product model in the model picker list: its name, an icon that is downloaded on
 * demand, and a selection toggle. The owning VisualizeModelScrollerController binds the cell
 * through SetData whenever it becomes visible and calls WillRecycle before the cell is reused. The
 * cell reports icon loading state and progress back to that owner, so the dropdown button can
 * mirror the selected model. The icon download runs as a coroutine on the app state machine, and
 * an incrementing request id discards callbacks that belong to an earlier binding. Downloaded
 * bytes and the decoded texture are stored on the SpawnedModel.
 */
using System;
using EnhancedUI.EnhancedScroller;
using TMPro;
using Aldalix;
using UnityEngine;
using UnityEngine.UI;
using File = System.IO.File;

namespace App
{
    public class VisualModelCellView : EnhancedScrollerCellView
    {
        [SerializeField] private AspectRatioFitter arf;
        [SerializeField] private TMP_Text productNameLabel;
        [SerializeField] private RawImage productIcon;
        [SerializeField] private Image loadingBarFill;
        [SerializeField] private GameObject loadingBar;
        [SerializeField] private Toggle selectToggle;
        [SerializeField] private GameObject selectCheckBox;
        [SerializeField] private TMP_FontAsset selectedFont;
        [SerializeField] private TMP_FontAsset unselectedFont;

        private SpawnedModel _data;

        private AppStateMachine _sm;
        private VisualizeModelScrollerController _owner;

        private Coroutine _downloadProductIconCoroutine;
        /// <summary>
        /// Raised on every new download and on every stop. A download callback acts only if the id
        /// it captured still matches this value.
        /// </summary>
        private int _iconRequestId;

        private Action<SpawnedModel> _onModelSelected;

        #region Unity Methods

        private void Awake()
        {
            _sm = AppStateMachine.Instance;
        }

        private void OnDisable()
        {
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Clear runs before AddListener, so a recycled cell never holds two OnSelectedChanged
        /// listeners.
        /// </summary>
        public void SetData(SpawnedModel data, int dataIndex, Action<SpawnedModel> onModelSelected, VisualizeModelScrollerController owner)
        {
            this.dataIndex = dataIndex;
            _data = data;
            _owner = owner;

            Clear();

            selectToggle.onValueChanged.AddListener(OnSelectedChanged);
            _onModelSelected = onModelSelected;

            productNameLabel.text = string.IsNullOrEmpty(data.ProductModel.ModelName)
                ? "Model Name Not Specified"
                : data.ProductModel.ModelName;

            productIcon.gameObject.SetActive(true);

            // Stopping first cancels any download left over from the model this cell showed
            // before.
            StopDownloadingCoroutine();
            HandleIcon();
            RefreshCellView();
        }

        public override void RefreshCellView()
        {
            // The Unity bool check on _owner also treats a destroyed controller as absent.
            if (_data == null || !_owner) return;

            selectToggle.SetIsOnWithoutNotify(_data.Selected);
            selectToggle.interactable = _owner.IsInteractable;
            selectToggle.gameObject.SetActive(_owner.IsSelectionVisible);
            MarkSelected(_data.Selected);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// There are three cases. With no icon record, the default icon is shown. With cached bytes
        /// and a cached texture, that texture is shown. Otherwise the icon is downloaded. Bytes
        /// without a texture are dropped and the method re-enters, which then takes the download
        /// path.
        /// </summary>
        private void HandleIcon()
        {
            if (_data.ProductModel.Icon == null)
            {
                productIcon.texture = _sm.StorageManager.DefaultIcon;
                loadingBar.SetActive(false);
            }
            else if (_data.ProductModel.Icon.File != null)
            {
                if (!_data.Texture)
                {
                    _data.ProductModel.Icon.File = null;
                    HandleIcon();
                    return;
                }

                productIcon.texture = _data.Texture;
                // Aspect ratio is width over height, so a 512×256 icon gives 2.
                arf.aspectRatio = (float)_data.Texture.width / _data.Texture.height;
                loadingBar.SetActive(false);
            }
            else
            {
                loadingBar.SetActive(true);
                SetIconLoading(true);

                int requestId = ++_iconRequestId;
                // The coroutine is started on the state machine rather than on this cell, so
                // StopAllCoroutines here does not end it. StopDownloadingCoroutine stops it
                // explicitly through the stored handle.
                _downloadProductIconCoroutine = _sm.StartCoroutine(
                    _sm.StorageManager.Download(_data.ProductModel.Icon.GetFirebaseStoragePath(),
                        _data.ProductModel.Icon.GetLocalStoragePath(), _data.ProductModel.Icon.FileDisplayName,
                        filePath =>
                        {
                            // For example, a cell bound to model A starts request 7. If the cell
                            // is rebound, StopDownloadingCoroutine raises the id to 8, and A's
                            // late callbacks return here without touching the new binding.
                            if (requestId != _iconRequestId) return;
                            DownloadSuccess(filePath);
                        },
                        error =>
                        {
                            if (requestId != _iconRequestId) return;
                            DownloadFailure(error);
                        },
                        (fileName, progress) =>
                        {
                            if (requestId != _iconRequestId) return;
                            Downloading(fileName, progress);
                        }));
            }
        }

        private void DownloadSuccess(string filePath)
        {
            GetTexture(filePath);
        }

        /// <summary>
        /// Icon.File is non-null after every path: it falls back to the default icon's PNG bytes if
        /// the file is absent or reading throws. The texture is then loaded from filePath on this
        /// cell, so StopAllCoroutines can cancel that load.
        /// </summary>
        private void GetTexture(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    _data.ProductModel.Icon.File = File.ReadAllBytes(filePath);
                }
                else
                {
                    _data.ProductModel.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
                }
            }
            catch (Exception)
            {
                _data.ProductModel.Icon.File = _sm.StorageManager.DefaultIcon.EncodeToPNG();
            }

            StartCoroutine(SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            // A failed load falls back to the default icon, so the cell does not keep the white
            // placeholder set by Clear.
            if (!texture)
            {
                texture = _sm.StorageManager.DefaultIcon;
            }

            productIcon.texture = texture;
            _data.Texture = texture;
            SetIconLoading(false);
            arf.aspectRatio = (float)texture.width / texture.height;
            loadingBar.SetActive(false);
        }

        /// <summary>
        /// Stores the default icon as the model's texture, so the dropdown button, which reads
        /// SpawnedModel.Texture, shows it too.
        /// </summary>
        private void DownloadFailure(string error)
        {
            productIcon.texture = _sm.StorageManager.DefaultIcon;
            if (_data != null) _data.Texture = _sm.StorageManager.DefaultIcon;
            loadingBar.SetActive(false);
            SetIconLoading(false);
        }

        private void Downloading(string fileName, float progress)
        {
            loadingBarFill.fillAmount = progress;
            if (_data == null) return;
            _data.IconProgress = progress;
            if (_owner) _owner.OnCellIconProgress(_data);
        }

        /// <summary>
        /// Progress is reset to 0 both when loading starts and when it ends. The owner is then
        /// told, so the dropdown button can refresh if this is the selected model.
        /// </summary>
        private void SetIconLoading(bool isLoading)
        {
            if (_data == null) return;
            _data.IsIconLoading = isLoading;
            _data.IconProgress = 0f;
            if (_owner) _owner.OnCellIconLoaded(_data);
        }

        public void Clear()
        {
            productIcon.texture = Texture2D.whiteTexture;
            _onModelSelected = null;

            selectToggle.onValueChanged.RemoveListener(OnSelectedChanged);
            selectToggle.SetIsOnWithoutNotify(false);
        }

        /// <summary>
        /// The toggle is put back to the model's Selected value instead of following the click. The
        /// visible change comes only when the owner updates Selected and refreshes this cell.
        /// </summary>
        private void OnSelectedChanged(bool isOn)
        {
            selectToggle.SetIsOnWithoutNotify(_data.Selected);
            _onModelSelected?.Invoke(_data);
        }

        private void MarkSelected(bool isOn)
        {
            TMP_FontAsset font = isOn ? selectedFont : unselectedFont;
            // The font is swapped only when an asset is assigned and differs from the current one.
            if (font && productNameLabel.font != font) productNameLabel.font = font;
            selectCheckBox.SetActive(isOn);
        }

        #endregion

        #region Events

        public void WillRecycle()
        {
            StopDownloadingCoroutine();
        }

        private void StopDownloadingCoroutine()
        {
            loadingBar.SetActive(false);
            // Raising the id invalidates the callbacks of a download already in flight, before its
            // coroutine is stopped. Clearing the loading flag stops the dropdown from showing
            // progress for this model.
            _iconRequestId++;
            if (_data != null && _data.IsIconLoading) SetIconLoading(false);

            if (_downloadProductIconCoroutine != null)
            {
                _sm.StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }

            // Also ends any texture load that GetTexture started on this cell.
            StopAllCoroutines();
        }

        #endregion
    }
}
