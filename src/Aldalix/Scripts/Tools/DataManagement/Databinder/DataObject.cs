/*
 * Component that hides the inherited Reset, Awake and Start with its own versions, each of which
 * only forwards to the base.
 */
using UnityEngine;

namespace Aldalix.DataManagement
{
	[DisallowMultipleComponent]
	[AddComponentMenu("Aldalix/DataManagement/DataObject")]
	public class DataObject : DataEntity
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
