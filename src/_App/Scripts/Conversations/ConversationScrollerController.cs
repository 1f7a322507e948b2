using System.Collections.Generic;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.Serialization;

namespace App
{
    public class ConversationScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        [SerializeField] private float cellHeight = 310f;
        private List<ConversationData> _data;
        
        public EnhancedScroller scroller;
        [FormerlySerializedAs("CellViewPrefab")] public ConversationCellView conversationCellViewPrefab;

        private void Start()
        {
            // Tell the scroller that this script will be its delegate
            scroller.Delegate = this;
		
            // initialize any data (this example data could come from anywhere)
            _data = new List<ConversationData>();
            
            // setup the events
            scroller.cellViewVisibilityChanged = CellViewVisibilityChanged;
            scroller.cellViewWillRecycle = CellViewWillRecycle;
        }

        /// <summary>
        /// The scroller calls this to retrieve the number of cells that should be displayed
        /// in the scroller.
        /// </summary>
        public int GetNumberOfCells(EnhancedScroller scroller) { return _data.Count; } // just return the number we have in our example data list

        public int GetNumberOfCells()
        {
            return _data.Count;
        }

        /// <summary>
        /// Our scroller will call this method when it needs to know the size of a cell.
        /// </summary>
        public float GetCellViewSize(EnhancedScroller scroller, int dataIndex)
        {
            return cellHeight;
        }

        /// <summary>
        /// Our scroller calls this method when it needs the cell itself. We need to return
        /// a EnhancedScrollerCellView which has been initialized with the appropriate cell view
        /// prefab and has had its properties set.
        /// </summary>
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // get a cell from the scroller
            // returns a cell configured to be the row type ID we specified in GetCellView
            var cellView = scroller.GetCellView(conversationCellViewPrefab) as ConversationCellView;
            cellView.SetData(_data[dataIndex]);

            return cellView;
        }

        public void SetList(List<Conversation> conversations)
        {
            _data.Clear();
            
            if (conversations != null && conversations.Count > 0)
            {
                for (var i = 0; i < conversations.Count; i++)
                {
                    _data.Add(new ConversationData(conversations[i].Message, conversations[i].ChatPartner, conversations[i].Project));
                }
            }
            
            scroller.ReloadData();
        }

        #region LiveUpdate

        private void CellViewVisibilityChanged(EnhancedScrollerCellView cellView)
        {
            var cell = cellView as ConversationCellView;
            if (cell.active)
            {
                cell.StartLiveUpdate();
            }
            else
            {
                cell.StopLiveUpdate();
            }
        }
        
        private void CellViewWillRecycle(EnhancedScrollerCellView cellView)
        {
            var cell = cellView as ConversationCellView;
            cell.WillRecycle();
        }
        #endregion
    }
}
