/*
 * Drives the client-projects scroller with this namespace's Data and CellView types. Awake
 * registers the controller as the scroller delegate and creates the list. SetList rebuilds one
 * Data per project and reloads. GetCellView fills each cell as it is handed out, with every row at
 * the serialized height, which defaults to 220.
 */
using System.Collections.Generic;

using EnhancedUI.EnhancedScroller;

using UnityEngine;

namespace SalespersonClientProjectsScroller
{
	public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
	{
		private List<Data>                                    _data;
		public  EnhancedUI.EnhancedScroller.EnhancedScroller scroller;
		public  CellView                                     CellViewPrefab;

		[SerializeField] private float cellHeight = 220f;

		private void Awake ()
		{
			scroller.Delegate = this;
			// The list exists only after Awake, which SetList depends on to add rows.
			_data             = new List<Data> ();
		}

		public int GetNumberOfCells (EnhancedUI.EnhancedScroller.EnhancedScroller scroller)
		{
			return _data.Count;
		}
        
		public int GetNumberOfCells ()
		{
			return _data.Count;
		}

		public float GetCellViewSize (EnhancedUI.EnhancedScroller.EnhancedScroller scroller, int dataIndex)
		{
			return cellHeight;
		}

		public EnhancedScrollerCellView GetCellView (EnhancedUI.EnhancedScroller.EnhancedScroller scroller, int dataIndex, int cellIndex)
		{
			var cellView = scroller.GetCellView (CellViewPrefab) as CellView;
			cellView.SetData (_data[dataIndex]);

			return cellView;
		}

		public void SetList (List<App.Project> projects)
		{
			_data?.Clear ();

			// A null or empty project list leaves _data empty, so the reload shows no rows.
			if (projects != null && projects.Count > 0)
			{
				for (var i = 0; i < projects?.Count; i++)
				{
					_data.Add (new Data (projects[i]));
				}
			}

			scroller.ReloadData ();
		}
	}

}
