/*
 * Renders one product tile with the product's name and an icon that is downloaded from storage,
 * loaded into a texture and cached on the row's Data, so later bindings show it at once. SetData
 * takes one of four paths: no product, a product without an icon, an already cached texture, or a
 * fresh download that drives a loading bar. A failed download or a missing texture falls back to
 * the storage manager's default icon. Download and load coroutines are stopped whenever the cell
 * is rebound or disabled, so a late result does not land on a reused cell.
 */
using System;
using EnhancedUI.EnhancedScroller;
using TMPro;
using UnityEngine;
using App;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace ProductListScroller
{
    public class CellView : EnhancedScrollerCellView 
    {
        public RawImage Icon;
        public Image LoadingBarFill;
        public GameObject LoadingBar;
        public TMP_Text Name;
        public Button Button;

        [SerializeField] public AspectRatioFitter arf;
        
        private Coroutine _downloadProductIconCoroutine;
        
        private Action ButtonClicked;
        private Data _data;
        private App.StorageManager _storageManager;
        
        public void SetData(Data data, Action buttonClicked)
        {
            _data = data;
            ButtonClicked = buttonClicked;

            // Must run before any branch below, since each of them may need DefaultIcon.
            GetStorageManager();
            
            if (_data.Product == null)
            {
                Name.text = "No product";
                LoadingBar.gameObject.SetActive(false);
                SetProductIcon(_storageManager.DefaultIcon);
                return;
            }
            Name.text = data.Product.Name;
            if (_data.Product.Icon != null)
            {
                if (_data.Texture)
                {
                    LoadingBar.gameObject.SetActive(false);
                    SetProductIcon(_data.Texture);
                }
                else
                {
                    // A recycled cell may still be downloading a previous product's icon; stopping
                    // it first keeps that result from being cached on this new Data or shown here.
                    StopDownloadCoroutines     ();
                        
                    LoadingBar.gameObject.SetActive(true);
                        
                    _downloadProductIconCoroutine =  StartCoroutine(_storageManager.Download(
                        path: data.Product.Icon.GetFirebaseStoragePath(),
                        localFilepath: data.Product.Icon.GetLocalStoragePath(),
                        displayName: data.Product.Icon.FileDisplayName,
                        downloadSuccess: GetTexture,
                        downloadFailed: (string error) =>
                        {
                            LoadingBar.gameObject.SetActive(false);
                            SetProductIcon(_storageManager.DefaultIcon);
                        },
                        progress: (string fileName, float progress) =>
                        {  
                            // progress goes straight into fillAmount, which Unity clamps to the 0
                            // to 1 range.
                            LoadingBarFill.fillAmount = progress;
                        }
                    ));
                }
                
            }
            else
            {
                LoadingBar.gameObject.SetActive(false);
                SetProductIcon(_storageManager.DefaultIcon);
            }
        }

        private void GetTexture(string filePath)
        {
            // Loading runs as a second coroutine, which StopAllCoroutines in
            // StopDownloadCoroutines also cancels.
            StartCoroutine(Aldalix.SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            // A failed load yields no texture, so the default icon is both shown and cached, and a
            // later rebind of the same Data does not download again.
            if (!texture)
            {
                texture = _storageManager.DefaultIcon;
            }
            
            _data.Texture = texture;
            SetProductIcon(texture);
            LoadingBar.gameObject.SetActive(false);
        }

        private void OnClick()
        {
            ButtonClicked.Invoke();
        }

        private void OnEnable()
        {
            Button.onClick.AddListener(OnClick);
        }

        private void OnDisable()
        {
            Button.onClick.RemoveListener(OnClick);
            StopDownloadCoroutines();
            // Resetting to the white texture on disable keeps a reused cell from showing the
            // previous product's icon before its own is ready.
            ClearIcon();
        }

        private void SetProductIcon(Texture2D texture)
        {
            Icon.texture = texture;
            arf.aspectRatio = (float)texture.width/(float)texture.height;
        }

        public void ClearIcon()
        {
            var texture = Texture2D.whiteTexture;
            Icon.texture = texture;
        }

        public void WillRecycle()
        {
            StopDownloadCoroutines();
        }

        private void StopDownloadCoroutines ()
        {
            if (_downloadProductIconCoroutine != null)
            {
                StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }

            // Also stops the texture-load coroutine started in GetTexture, which is not kept in a
            // field.
            StopAllCoroutines();
        }

        private void GetStorageManager()
        {
            if (_storageManager) return;
            // Resolved once per cell from the state machine that matches the platform, then reused
            // on every later bind.
            _storageManager = App.AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.StorageManager : App.AppStateMachine.Instance.StorageManager;
        }
    }
}
