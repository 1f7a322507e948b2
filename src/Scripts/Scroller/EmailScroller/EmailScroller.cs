using System;
using System.Collections.Generic;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.Serialization;

namespace EmailScroller
{
    public class EmailScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        private List<Data> _data = new List<Data>();

        public float cellHeight = 170;
        public CellView CellViewPrefab;

        public EnhancedScroller scroller;

        private Action _onRowDelete;
        
        // Use this for initialization
        private void Start()
        {
            scroller.Delegate = this;
        }

        public Data GetData(int dataIndex)
        {
            return _data[dataIndex];
        }

        public List<Data> GetData()
        {
            return _data;
        }
        
        /// <summary>
        /// Call this function when you want to clear all data
        /// </summary>
        public void Clear()
        {
            _data.Clear();
            _onRowDelete = null;
            _data.Add(new Data() { Email = "" });
            scroller.ReloadData();
        }

        /// <summary>
        /// Adds another row to the scroller and jumps to it
        /// </summary>
        public void AddRow()
        {
            _data.Add(new Data() { Email = "" });
            scroller.ReloadData();
            scroller.JumpToDataIndex(_data.Count-1);
        }

        public void SetOnRowDeleteDelegate(Action onRowDelete)
        {
            _onRowDelete = onRowDelete;
        }

        //
        // SCROLLER DELEGATES
        // 

        // This function is called back by the scroller system and is passed a dataIndex
        // It is generally used to modify a pre-existing cell and display the appropriate
        //  data in the cell
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            var cellView = scroller.GetCellView(CellViewPrefab) as CellView;

            // Pass in the data at the dataIndex and also specify our delegate to be called when the
            //   cell's value has changed
            cellView.SetData(_data[dataIndex], dataIndex, CellValueChanged, OnDeleteButtonClicked);

            return cellView;
        }

        private void CellValueChanged(int dataIndex, string newValue)
        {
            _data[dataIndex].Email = newValue;
        }

        private void OnDeleteButtonClicked(int dataIndex)
        {
            _data.RemoveAt(dataIndex);
            scroller.ReloadData();
            _onRowDelete?.Invoke();
        }

        //
        // EnhancedScroller Handlers
        //

        // The delegate must return how many cells will appear in the scroller.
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
    }
}
