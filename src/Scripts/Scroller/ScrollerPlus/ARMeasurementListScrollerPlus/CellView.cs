/*
 * Base row view for the AR measurement list. It stores the row's Data and a callback, and passes
 * that Data to the callback when the main button is clicked. SetData is virtual so that subclasses
 * can keep a typed copy of the row.
 */
using System;
using App;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

namespace ARMeasurementListScrollerPlus
{
    public class CellView : EnhancedScrollerCellView
    {
        protected Data _data;

        public Button ButtonMain;

        protected Action<Data> mainButtonClicked;

        protected void OnEnable()
        {
            // The button may be unassigned, so the listener is added only when one exists, and
            // OnDisable checks the same way.
            if (ButtonMain)
            {
                ButtonMain.onClick.AddListener(OnMainButtonClicked);
            }
        }

        protected void OnDisable()
        {
            if (ButtonMain)
            {
                ButtonMain.onClick.RemoveListener(OnMainButtonClicked);
            }
        }

        public virtual void SetData(Data data, Action<Data> mainButtonClicked)
        {
            _data = data;
            this.mainButtonClicked = mainButtonClicked;
        }

        protected void OnMainButtonClicked()
        {
            // Does nothing when no callback was given to SetData.
            mainButtonClicked?.Invoke(_data);
        }
    }
}
