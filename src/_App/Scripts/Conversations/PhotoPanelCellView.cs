/*
 * Lays out one row of photo thumbnails inside a scroller cell. SetData positions holders left to
 * right from startX and creates a PhotoHolder only when the row needs more than the pool holds. It
 * then binds each holder to the matching texture and ProjectPhoto. Holders stay in the pool across
 * binds, and disabling the cell hides all of them.
 */
using System;
using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;

namespace App
{
    public class PhotoPanelCellView : EnhancedScrollerCellView
    {
        public PhotoHolder imagePrefab;
        
        /// <summary>
        /// Pool of thumbnails; the holder at index i is always laid out as the i-th item of the
        /// row.
        /// </summary>
        private List<PhotoHolder> _holders = new();
        private PhotoData _data;

        public void SetData(PhotoData data, Action<Texture2D, ProjectPhoto> mainButtonClicked, float itemWidth, float space, float startX)
        {
            _data = data;
            SetItems(itemWidth, space, startX);
            for (var i = 0; i < data.Icons.Count; i++)
            {
                // ProjectPhotos needs at least as many entries as Icons, since both lists are read
                // at the same index.
                _holders[i].SetData(data.Icons[i], data.ProjectPhotos[i], mainButtonClicked);
            }
        }
        
        private void SetItems(float itemWidth, float space, float startX)
        {
            for (var i = 0; i < _data.Icons.Count; i++)
            {
                var holder = GetHolder(i);
                var rt = holder.rectTransform;
                holder.gameObject.SetActive(true);
                
                // A top-left anchor and pivot make anchoredPosition an offset from the cell's
                // top-left corner.
                rt.anchorMin = new Vector2(0, 1);
                rt.anchorMax = new Vector2(0, 1);
                rt.pivot = new Vector2(0, 1);
                
                // With startX 10, itemWidth 100 and space 5, items land at x = 10, 115 and 220.
                var posX = startX + i * (itemWidth + space);
                rt.anchoredPosition = new Vector2(posX, 0);

                rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, itemWidth);
            }
        }
        
        private PhotoHolder GetHolder(int i)
        {
            // Indexes are requested in order from 0, so a missing holder is always the next one
            // and can simply be appended.
            if (_holders.Count > i)
            {
                return _holders[i];
            }
            var holder = Instantiate(imagePrefab, transform);
            _holders.Add(holder);
            return holder;
        }

        private void OnDisable()
        {
            foreach(var holder in _holders)
            {
                holder.gameObject.SetActive(false);
            }
        }
    }
    
    /// <summary>
    /// Parallel lists: entry i of Icons is the texture for entry i of ProjectPhotos.
    /// </summary>
    public class PhotoData
    {
        public List<Texture2D> Icons;
        public List<ProjectPhoto> ProjectPhotos;

        public PhotoData(List<Texture2D> icons, List<ProjectPhoto> projectPhotos)
        {
            Icons = icons;
            ProjectPhotos = projectPhotos;
        }
    }
}
