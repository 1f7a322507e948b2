/*
 * A single-instance DataEntity component with no behaviour of its own; Reset, Awake and Start only
 * forward to the base class.
 */
using UnityEngine;

namespace Aldalix.DataManagement
{
    [DisallowMultipleComponent]
    [AddComponentMenu("Aldalix/DataManagement/DataArray")]
    public class DataArray : DataEntity
    {
        protected new void Reset()
        {
            base.Reset();
        }

        protected new void Awake()
        {
            base.Awake();
        }

        protected new void Start()
        {
            base.Start();
        }
    }
}
