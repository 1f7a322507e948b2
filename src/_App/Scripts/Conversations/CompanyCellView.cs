/*
 * Shows one company in a scrolling list with its name and icon, and reports taps through a
 * callback. The row is dimmed when the user's membership is archived. The icon comes from the
 * Texture cached on CompanyCellViewData, or is downloaded by the shared StorageManager with a
 * progress bar, loaded from the local file and cached back onto the data. A download error, a
 * failed load or a company with no icon shows the StorageManager's default icon. Disabling the
 * view stops its coroutines, so their callbacks don't touch a view that is now showing another
 * company.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Newtonsoft.Json;
using System;
using EnhancedUI.EnhancedScroller;
using UnityEngine.Networking;
using Aldalix;
using Debug = UnityEngine.Debug;

namespace App
{
    /// <summary>
    /// This is our scroller's cell view. It has SetData that can be used to pass some
    /// data model to the cell view so that it can be displayed by the cell view.
    /// </summary>
    public class CompanyCellView : EnhancedScrollerCellView
    {
        public RawImage Icon;
        public Image LoadingBarFill;
        public GameObject LoadingBar;
        
        public GameObject NotActivePanel;
        public TMP_Text ActiveName;
        public TMP_Text DeactivatedName;
        
        public Button Button;
        public AspectRatioFitter arf;

        private Coroutine _downloadProductIconCoroutine;

        private Action ButtonClicked;
        
        private CompanyCellViewData _data;

        public void SetData(CompanyCellViewData data, Action buttonClicked)
        {
            _data = data;
            ActiveName.text = data.Company.Name;
            DeactivatedName.text = data.Company.Name;
            ButtonClicked = buttonClicked;
            // The archived flag picks which of the two name labels is visible and shows the
            // inactive overlay.
            NotActivePanel.SetActive(_data.User.IsArchived);
            ActiveName.gameObject.SetActive(!_data.User.IsArchived);
            DeactivatedName.gameObject.SetActive(_data.User.IsArchived);
            
            if (_data.Company.Icon != null)
            {
                if (_data.Texture)
                {
                    LoadingBar.gameObject.SetActive(false);
                    SetProductIcon(_data.Texture);
                }
                else
                {
                    // A recycled view may still be downloading the previous company's icon, so
                    // that download is stopped before a new one starts.
                    if (_downloadProductIconCoroutine != null)
                    {
                        StopCoroutine(_downloadProductIconCoroutine);
                        _downloadProductIconCoroutine = null;
                    }
                    StopAllCoroutines();
                    LoadingBar.gameObject.SetActive(true);
                    _downloadProductIconCoroutine = StartCoroutine(_data.StorageManager.Download(
                        data.Company.Icon.GetFirebaseStoragePath(),
                        data.Company.Icon.GetLocalStoragePath(), 
                        data.Company.Icon.FileDisplayName,
                        filePath =>
                        {
                            // The download yields a local file path; the texture is then loaded
                            // from disk in a second coroutine.
                            GetTexture(filePath);
                        },
                        error =>
                        {
                            // On a download error the default icon is shown and nothing is cached,
                            // so the next SetData tries the download again.
                            LoadingBar.gameObject.SetActive(false);
                            SetProductIcon(_data.StorageManager.DefaultIcon);
                        },
                        (_, progress) =>
                        {
                            // The reported progress drives the fill of the loading bar image.
                            LoadingBarFill.fillAmount = progress;
                        }));
                }
            }
            else
            {
                LoadingBar.gameObject.SetActive(false);
                SetProductIcon(_data.StorageManager.DefaultIcon);
            }
        }

        private void GetTexture(string filePath)
        {
            StartCoroutine(SystemUtility.LoadTextureFromFileNonReadable(filePath, OnTextureGot));
        }

        private void OnTextureGot(Texture2D texture)
        {
            // A failed load falls back to the default icon, which is then cached like a real one.
            if (!texture)
            {
                texture = _data.StorageManager.DefaultIcon;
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
            if (_downloadProductIconCoroutine != null)
            {
                StopCoroutine(_downloadProductIconCoroutine);
                _downloadProductIconCoroutine = null;
            }
            StopAllCoroutines();
            // Resets the icon to plain white while the view is off.
            ClearIcon();
        }

        private void SetProductIcon(Texture2D texture)
        {
            Icon.texture = texture;
            // Keeps the icon's proportions: a 200×100 texture gives an aspect ratio of 2.
            arf.aspectRatio = (float)texture.width / texture.height;
        }

        public void ClearIcon()
        {
            Icon.texture = Texture2D.whiteTexture;
        }

        /// <summary>
        /// Stops only the download coroutine; a texture load already started by GetTexture keeps
        /// running.
        /// </summary>
        public void WillRecycle()
        {
            if (_downloadProductIconCoroutine != null)
            {
                StopCoroutine(_downloadProductIconCoroutine);
            }
        }
    }
    
    /// <summary>
    /// Per-row data; Texture starts null and is set by the view once the icon is loaded, so later
    /// binds reuse it.
    /// </summary>
    public class CompanyCellViewData
    {
        public StorageManager StorageManager;
        public Company Company;
        public User User;
        public Texture2D Texture;

        public CompanyCellViewData(User user, Company company, StorageManager sm)
        {
            StorageManager = sm;
            Company = company;
            User = user;
        }
    }
}
