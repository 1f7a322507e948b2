/*
 * Drives a project's measurement list and the actions on its rows. SetList stores the project and
 * a redraw callback, builds editable, read-only or add row items, and reloads the scroller.
 * GetCellView picks a prefab by the item's type and hands every cell OnItemClicked. Clicking a
 * measurement opens a popup whose buttons lead to editing, deleting or renaming. Editing and
 * adding switch to the AR single-measurement state with the project id and a list index. Deleting
 * and renaming save the project and then call the stored callback so the view can be redrawn.
 */
using System;
using System.Collections.Generic;
using App;
using UnityEngine;
using EnhancedUI.EnhancedScroller;

namespace ARMeasurementListScrollerPlus
{
    public class ScrollerController : MonoBehaviour, IEnhancedScrollerDelegate
    {
        private List<Data> _data;
        private Project _project;

        public EnhancedScroller scroller;

        public MeasurementCellView MeasurementCellViewPrefab;
        public MeasurementNonEditableCellView MeasurementNonEditableCellViewPrefab;
        public AddMeasurementCellView AddMeasurementCellViewPrefab;
        public float cellHeight = 246f;

        private AppStateMachine _sm;

        /// <summary>
        /// Replaced on each SetList; invoked after a delete or rename has been saved.
        /// </summary>
        private System.Action displayViewRequested;

        private void Awake()
        {
            scroller.Delegate = this;
        }

        private void Start()
        {
            // _sm and _data are set here, so SetList and the count methods must not run before
            // Start.
            _sm = AppStateMachine.Instance;
            _data = new List<Data>();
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
            CellView cellView;
            // Editable and read-only items get their own prefabs; any other item, such as the add
            // row, falls through to the add prefab.
            if (_data[dataIndex] is MeasurementData)
            {
                cellView = scroller.GetCellView(MeasurementCellViewPrefab) as MeasurementCellView;
                cellView.name = "Measurement";
            }
            else if (_data[dataIndex] is MeasurementNonEditableData)
            {
                cellView = scroller.GetCellView(MeasurementNonEditableCellViewPrefab) as MeasurementNonEditableCellView;
                cellView.name = "MeasurementNonEditable";
            }
            else
            {
                cellView = scroller.GetCellView(AddMeasurementCellViewPrefab) as AddMeasurementCellView;
                cellView.name = "AddMeasurement";
            }


            // Every kind of cell gets the same click handler, which then branches on the item's
            // type.
            cellView.SetData(_data[dataIndex], OnItemClicked);


            return cellView;
        }

        public void SetList(Project project, System.Action displayViewRequested)
        {
            this.displayViewRequested = displayViewRequested;

            _project = project;
            _data.Clear();

            if (project != null)
            {
                // Editable projects get editable rows, others read-only rows; in both, null
                // measurements are skipped.
                if (project.IsEditable)
                {
                    if (project != null)
                    {
                        // The add row comes first, and only when the project already has
                        // measurements and is Complete: an editable Complete project with two
                        // measurements gives [add, m1, m2].
                        if (project.Measurements.Count > 0 && project.Status == ProjectStatus.Complete)
                        {
                            _data.Add(new AddMeasurementData());
                        }
                        for (int a = 0; a < project.Measurements.Count; a++)
                        {
                            if (project.Measurements[a] != null)
                            {
                                _data.Add(new MeasurementData(project.Measurements[a]));
                            }
                        }
                    }
                }
                else if (project != null)
                {
                    for (int b = 0; b < project.Measurements.Count; b++)
                    {
                        if (project.Measurements[b] != null)
                        {
                            _data.Add(new MeasurementNonEditableData(project.Measurements[b]));
                        }
                    }
                }
            }


            scroller.ReloadData();
        }


        /// <summary>
        /// Read-only items match neither branch, so clicking them does nothing here.
        /// </summary>
        private void OnItemClicked(Data data)
        {
            if (data is MeasurementData)
            {
                MeasurementData _measurementData = data as MeasurementData;
                if (data == null || _measurementData.projectMeasurement == null)
                {
                    _sm.Popup_ErrorMessagePopup.Display("Could not find the project's measurement", 3f);
                }
                else
                {

                    // Required measurements offer only editing, while the others also allow
                    // deleting and renaming.
                    if (_measurementData.projectMeasurement.IsRequired)
                    {
                        _sm.Popup_ConfirmationPopup_RequiredMeasurement.Display(false, false, null, null, _measurementData.projectMeasurement.Name + "*", _measurementData.projectMeasurement.Value.ToString("F2") + " in.", new List<string>(new string[] { "Edit measurement" }), null, null, (int buttonId) =>
                        {
                            // Button 0 is the popup's only listed button, "Edit measurement".
                            if (buttonId == 0)
                            {
                                EditMeasurement(_measurementData);
                            }

                        }, true);
                    }
                    else
                    {

                        _sm.Popup_ConfirmationPopup_Measurement.Display(false, false, null, null, _measurementData.projectMeasurement.Name,
                            _measurementData.projectMeasurement.Value.ToString("F2") + " in.", new List<string>(new string[] { "Edit measurement", "Delete", "Rename" }), null, null,
                            (int buttonId) =>
                            {
                                // Button ids follow the order of the list above: 0 edit, 1 delete,
                                // 2 rename; any other id does nothing.
                                switch (buttonId)
                                {
                                    case 0:
                                        EditMeasurement(_measurementData);
                                        break;
                                    case 1:
                                        DeleteMeasurement(_measurementData);
                                        break;
                                    case 2:
                                        RenameMeasurement(_measurementData);
                                        break;
                                }
                            }, true);
                    }
                }
            }
            else if (data is AddMeasurementData)
            {
                AddMeasurementData _addMeasurementData = data as AddMeasurementData;
                AddMeasurement(_addMeasurementData);
            }
        }
        private void DeleteMeasurement(MeasurementData _measurementData)
        {
            string measurementName = _measurementData.projectMeasurement.Name;

            // The measurement is removed from the in-memory list first, and the whole project is
            // then saved with that list.
            _project.Measurements.Remove(_measurementData.projectMeasurement);

            // Once saved, the callback hides the loading screen and asks the owner to redraw the
            // list.
            _project.AddOrUpdateDb(() =>
            {
                AppManager.SetLoadingScreen(false);
                displayViewRequested?.Invoke();
            }, null, null, true);
        }

        private void RenameMeasurement(MeasurementData _measurementData)
        {
            _sm.Popup_ConfirmationPopup_TitleInput.Display(true, false, "Cancel", "Rename", "Renaming measurement: " + _measurementData.projectMeasurement.Name, _measurementData.projectMeasurement.Name, null, null, (name) =>
            {
                // The confirmed name is written to the measurement in the project's list that has
                // the same Id as the clicked row.
                _project.Measurements.Find(x => x.Id == _measurementData.projectMeasurement.Id).Name = name;

                _project.AddOrUpdateDb(() =>
                {
                    AppManager.SetLoadingScreen(false);
                    displayViewRequested?.Invoke();
                }, null, null, true);
            });
        }

        private void EditMeasurement(MeasurementData _measurementData)
        {
            // The position in the project's list becomes the index the AR state edits; for the
            // third measurement it is 2, and -1 if no Id matches.
            int index = _project.Measurements.FindIndex(0, x => x.Id == _measurementData.projectMeasurement.Id);

            _sm.ChangeState(_sm.ARSingleMeasurementState, false, false, _project.Id, index);
        }

        private void AddMeasurement(AddMeasurementData _addMeasurementData)
        {
            // The index equals the current count, one past the last measurement: with three
            // measurements it is 3, the slot for a new one.
            int newIndex = _project.Measurements.Count;
            _sm.ChangeState(_sm.ARSingleMeasurementState, false, false, _project.Id, newIndex);
        }
    }
}
