/*
 * Project-list row. SetData shows the project name, shows the archived icon according to
 * IsArchived, and stores the click callback. The main button then passes this row's Data back
 * through that callback, and its listener exists only while the cell is enabled.
 */
using UnityEngine;

using EnhancedUI.EnhancedScroller;

namespace ProjectListScroller
{
	public class CellView : EnhancedScrollerCellView
	{
		public TMPro.TMP_Text     projectName;
		public UnityEngine.UI.Button buttonMain;
		public UnityEngine.GameObject archivedIcon;
		private Data              _data;
		private System.Action<Data> _mainButtonClicked; 

		private void OnEnable ()
		{
			buttonMain.onClick.AddListener (OnMainButtonClicked);
		}

		private void OnDisable ()
		{
			buttonMain.onClick.RemoveListener (OnMainButtonClicked);
		}

		public void SetData (Data data, System.Action<Data> mainButtonClicked)
		{
			_data            = data;
			projectName.text = data.Project.Name;
			_mainButtonClicked = mainButtonClicked; 
			
			archivedIcon.SetActive( _data.Project.IsArchived ); 
		}

		private void OnMainButtonClicked ()
		{
			// Does nothing when SetData was given no callback.
			_mainButtonClicked?.Invoke (_data);
		}

		public void WillRecycle () { }
	}
}
