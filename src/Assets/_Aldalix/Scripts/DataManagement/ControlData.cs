/*
 * Gathers the DataProperty components below this object in Awake and fills them from a
 * string-keyed dictionary by matching each property's DataPath to a key. Assigning Data or calling
 * UpdateData applies the current dictionary when properties are known. When none are known, it
 * queues the dictionary until a later UpdateData can replay the queue in order.
 * OnDataElementsUpdated fires at the end of every UpdateData, whether values were applied or only
 * queued. SetDataProperties is a separate pass that asks properties with AutoSetProperty off to
 * apply themselves.
 */
using Aldalix.DataManagement;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Aldalix.DataManagement
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Aldalix/DataManagement/ControlData")]
    public class ControlData : DataElement
    {
        private Dictionary<string, object> _data = new Dictionary<string, object>();

        [SerializeField]
        private UnityEvent onDataElementsUpdated;

        private List<DataProperty> dataProperties = new List<DataProperty>();
        /// <summary>
        /// Dictionaries received while no properties were gathered, held by reference and replayed
        /// oldest first.
        /// </summary>
        private List<Dictionary<string, object>> dataUpdatePool = new List<Dictionary<string, object>>();

        public Dictionary<string, object> Data
        {
            get { return _data; }
            set { _data = value; UpdateData(); }
        }

        protected new void Reset()
        {
            base.Reset();
        }

        protected new void Awake()
        {
            base.Awake();
            // Properties are gathered before UpdateData so that any dictionaries queued earlier
            // are flushed into them.
            GetDataProperties();
            UpdateData();
        }

        protected new void Start()
        {
            base.Start();
        }

        public UnityEvent OnDataElementsUpdated { get => onDataElementsUpdated; set => onDataElementsUpdated = value; }

        public void UpdateData()
        {
            if (dataProperties.Count != 0)
            {
                // A non-empty queue is replayed instead of the current Data, so later queued keys
                // overwrite earlier ones.
                if (dataUpdatePool.Count != 0)
                {
                    for (int i = 0; i < dataUpdatePool.Count; i++)
                    {
                        SetPropertiesValue(dataUpdatePool[i]);
                    }

                    dataUpdatePool.Clear();
                }
                else
                {
                    SetPropertiesValue(Data);
                }
            }
            else
            {
                dataUpdatePool.Add(Data);
            }

            OnDataElementsUpdated.Invoke();
        }

        public void SetDataProperties()
        {
            if (dataProperties != null)
            {
                foreach (DataProperty item in dataProperties)
                {
                    if (!item.AutoSetProperty)
                    {
                        item.SetDataProperty();
                    }
                }
            }
        }

        private void SetPropertiesValue(Dictionary<string, object> aData)
        {
            if (dataProperties != null && aData != null)
            {
                foreach (DataProperty item in dataProperties)
                {
                    // Example: DataPath "title" with data {"title": "Hi", "id": 3} sets
                    // PropertyValue to "Hi", while a property whose path is absent keeps its old
                    // value.
                    foreach (KeyValuePair<string, object> pair in aData)
                    {
                        if (item.DataPath == pair.Key)
                        {
                            item.PropertyValue = pair.Value;
                        }
                    }
                }
            }
        }

        private void GetDataProperties()
        {
            List<DataProperty> dataProperties = GetComponentsInChildren<DataProperty>(true).ToList<DataProperty>();
            // Cleared first so that calling this again does not add a property twice.
            this.dataProperties.Clear();

            for (int i = 0; i < dataProperties.Count; i++)
            {
                // Custom init for inactive components
                if (!dataProperties[i].gameObject.activeInHierarchy)
                {
                    dataProperties[i].SetDataPath();
                    dataProperties[i].Init();
                }

                // Only properties with a non-empty DataPath are kept, so the rest never receive
                // values.
                if (dataProperties[i] != null && dataProperties[i].DataPath != null && dataProperties[i].DataPath != "")
                {
                    this.dataProperties.Add(dataProperties[i]);
                }
            }
        }
    }
}
