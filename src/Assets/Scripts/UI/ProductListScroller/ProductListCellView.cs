/*
 * Shows one product in the admin product list as a name, an icon and an edit button. SetData
 * reuses an icon texture already cached on the Data; otherwise it starts a download on the shared
 * StorageManager, shows progress on the loading bar, loads the downloaded file into a texture and
 * caches that back on the Data. Products without an icon, and failed or empty loads, show the
 * StorageManager's default icon. The scroller controller calls SetData, ClearIcon and WillRecycle
 * as cells appear, hide and are reused.
 */
using App;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AdminProductListScroller
{
    public class CellView : EnhancedScrollerCellView
    {
        public Button EditButton;
        public AspectRatioFitter arf;
        public TMP_Text ProductNameLabel;
        public RawImage ProductIcon;
        public Image LoadingBarFill;
        public GameObject LoadingBar;

        /// <summary>
        /// Data currently bound to this cell; download and texture callbacks write into whichever
        /// Data is bound when they finish.
        /// </summary>
        private Data _data;


        /// <summary>
        /// Filled on first need by GetStorageManager from the desktop or mobile state machine, then
        /// kept.
        /// </summary>
        private StorageManager _storageManager;

        void Start()
        {

        }


        /// <summary>
        /// The download coroutine runs on the StorageManager, not on this cell, so it has to be
        /// stopped there explicitly.
        /// </summary>
        Coroutine _downloadProductIconCoroutine;
        public void SetData(Data data, int dataIndex)
        {
            this.dataIndex = dataIndex;
            _data = data;
            ProductNameLabel.text = data.Product.Name;

            // Shows a plain white texture so the previous product's icon is not left visible while
            // the new one loads.
            ClearIcon();


            if (data.Product.Icon != null)
            {
                //if texture is available, populate texture
                // otherwise, download
                if (data.Texture)
                {
                    SetTexture(data.Texture);
                    LoadingBar.SetActive(false);
                }
                else
                {
                    // Cancels this cell's earlier download before starting another;
                    // StopAllCoroutines then stops any texture load still running on the cell
                    // itself.
                    if (_downloadProductIconCoroutine != null)
                    {
                        _storageManager.StopCoroutine(_downloadProductIconCoroutine);
                        _downloadProductIconCoroutine = null;
                    }
                    StopAllCoroutines();
                    GetStorageManager();

                    LoadingBar.SetActive(true);

                    _downloadProductIconCoroutine = _storageManager.StartCoroutine(_storageManager.Download(data.Product.Icon.GetFirebaseStoragePath(), data.Product.Icon.GetLocalStoragePath(), data.Product.Icon.FileDisplayName, DownloadSuccess, DownloadFailure, Downloading));
                }
            }

            else
            {

                GetStorageManager();
                LoadingBar.SetActive(false);
                // No icon set on the product: default icon, no loading bar.
                ProductIcon.texture = _storageManager.DefaultIcon;
            }
        }

        private void OnEnable()
        {
            EditButton.onClick.AddListener(OnEditClicked);
        }

        private void OnDisable()
        {
            EditButton.onClick.RemoveListener(OnEditClicked);
            // Stops texture loads running on this cell; a download running on the StorageManager
            // is not stopped here.
            StopAllCoroutines();
            ClearIcon();
        }

        private void OnEditClicked()
        {
            // Both branches switch to the add/edit products state with the product's Id; only the
            // state machine differs by platform.
            if (AppManager.instance.isDesktop) { DesktopHandler(); }
            else { MobileHandler(); }
        }

        
        private void MobileHandler()
        {
            AppStateMachine _sm = AppStateMachine.Instance;
            _sm.ChangeState(_sm.salespersonAdminAddEditProductsState, _data.Product.Id);
        }

        private void DesktopHandler()
        {
            Desktop.DesktopStateMachine _sm = Desktop.DesktopStateMachine.Instance;
            _sm.ChangeState(_sm.salespersonAdminAddEditProductsState, _data.Product.Id);
        }


        private void DownloadSuccess(string filePath)
        {
            GetTexture(filePath);
        }

        private void GetTexture(string filePath)
        {
            StartCoroutine(Aldalix.SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            GetStorageManager();

            // A missing or destroyed texture falls back to the default icon, which is cached on
            // the Data too; the controller skips that icon when destroying cached textures.
            if (!texture)
            {
                texture = _storageManager.DefaultIcon;
            }

            _data.Texture = texture;
            SetTexture(texture);
            LoadingBar.SetActive(false);
        }

        private void DownloadFailure(string error)
        {
            GetStorageManager();
            ProductIcon.texture = _storageManager.DefaultIcon;
            LoadingBar.SetActive(false);
        }

        private void Downloading(string fileName, float progress)
        {
            LoadingBarFill.fillAmount = progress;
        }

        public void ClearIcon()
        {
            ProductIcon.texture = Texture2D.whiteTexture;
        }

        private void SetTexture(Texture2D texture)
        {
            ProductIcon.texture = texture;
            // Example: a 512 by 256 texture gives an aspect ratio of 2.
            arf.aspectRatio = (float)texture.width / (float)texture.height;
        }
        
        private void GetStorageManager()
        {
            if (_storageManager)
            {
                return;
            }

            _storageManager = AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : AppStateMachine.Instance.StorageManager;
        }

        /// <summary>
        /// Called before the scroller reuses this cell, so a pending download cannot report into
        /// the cell once it shows another product.
        /// </summary>
        public void WillRecycle()
        {
            if (_downloadProductIconCoroutine != null)
            {
                _storageManager.StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }
        }
    }
}
