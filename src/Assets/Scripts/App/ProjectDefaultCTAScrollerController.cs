/*
 * Lists the project call-to-action options a company allows, one toggle row each in an
 * EnhancedScroller, and reads back which one is chosen. SetList treats the company's
 * AllowedProjectOverviewCta as a ProjectCTA bit mask. It adds a row for each enum value whose bits
 * are set, marks the one equal to DefaultProjectOverviewCta, and gives every row the shared
 * ToggleGroup. SetSelectDelegate has to be called before rows are built, because GetCellView
 * passes the stored callback into each cell. Start creates _data, so SetList and the count methods
 * depend on Start having run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnhancedUI.EnhancedScroller;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ProjectDefaultCTAScrollerController: MonoBehaviour, IEnhancedScrollerDelegate
    {
        public EnhancedScroller scroller;
        public ProjectDefaultCTACellView CellViewPrefab;
        public ToggleGroup ToggleGroup;
        
        [SerializeField] private float cellHeight = 195;
        
        
        private List<ProjectDefaultCTAData> _data;
        private Action<ProjectCTA> _onCtaSelected;
    
        void Start()
        {
            scroller.Delegate = this;
            _data = new List<ProjectDefaultCTAData>();
        }
    
    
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
    
        public EnhancedScrollerCellView GetCellView(EnhancedScroller scroller, int dataIndex, int cellIndex)
        {
            // get a reference to a cell
            var cellView = scroller.GetCellView(CellViewPrefab) as ProjectDefaultCTACellView;
            // Passes whatever callback is stored at this moment; cells already built keep the one
            // they got.
            cellView!.SetData(_data[dataIndex], _onCtaSelected);

            return cellView;
        }

        public void SetSelectDelegate(Action<ProjectCTA> onCtaSelected)
        {
            _onCtaSelected = onCtaSelected;
        }
        
        
        public void SetList(Company company)
        {
            _data.Clear();

            if (company != null)
            {
                var projectCtaEnabled = (ProjectCTA)company.AllowedProjectOverviewCta;
                foreach (var cta in Enum.GetValues(typeof(ProjectCTA)))
                {
                    // Example: with a mask of 5 and enum values 1, 2 and 4, rows are added for 1
                    // and 4 only. An enum value of 0 never gets a row, because ANDing with it
                    // always gives 0.
                    if ((projectCtaEnabled & (ProjectCTA)cta) == 0)
                    {
                        continue;
                    }

                    // The third argument marks the row matching the company's stored default.
                    _data.Add(new ProjectDefaultCTAData((ProjectCTA)cta,ToggleGroup,((int)cta == company.DefaultProjectOverviewCta), false));
                }
            }

            scroller.ReloadData();
        }

        public ProjectCTA GetSelectedValue()
        {
            // Returns the option of the first row whose toggle is on; First throws if no toggle is
            // on.
            return _data.First(d => d.Toggle.isOn).ProjectCta;
        }

        public void SelectDefaultValue(int defaultProjectOverviewCta)
        {
            // A single option is selected whatever default is passed in.
            if (_data.Count == 1)
            {
                _data[0].Toggle.isOn = true;
                return;
            }
            // When there are several options and none matches, no toggle is changed.
            var found = _data.FirstOrDefault(d => (int)d.ProjectCta == defaultProjectOverviewCta);
            if (found != null)
            {
                found.Toggle.isOn = true;
                return;
            }
        }
    }
}
