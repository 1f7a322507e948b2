/*
 * Editor-facing component that creates DataProperty components on its own GameObject, one per
 * listed name or several numbered ones per name, all aimed at the target component's type.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aldalix.DataManagement
{
	[AddComponentMenu("Aldalix/DataManagement/DataPropertyBuilder")]
	public class DataPropertyBuilder : DataElement
	{
		[SerializeField]
		List<DataProperty> generatedDataProperties = new List<DataProperty>();

		[SerializeField]
		Component _targetComponent;
		public Component TargetComponent
		{
			get => _targetComponent;
			set => _targetComponent = value;
		}

		[SerializeField]
		List<string> _propertiesName;
		public List<string> PropertiesName
		{
			get => _propertiesName;
			set => _propertiesName = value;
		}

		[SerializeField]
		int _repeatCount;
		public int RepeatCount
		{
			get => _repeatCount;
			set => _repeatCount = value;
		}

		protected new void Awake()
		{
			base.Awake();
		}

		public void GenerateDataProperties()
		{
			// Clears the components made on the previous run before new ones are created.
			DestroyDataProperties();

			foreach(string name in PropertiesName)
			{
				// With RepeatCount 3 and the name "Speed", this creates Speed1, Speed2 and Speed3;
				// with zero or a negative count it creates one property named "Speed".
				if(RepeatCount > 0)
				{
					for(int i = 0; i < RepeatCount; i++)
					{
						// TargetComponent must be assigned, because its runtime type name is read
						// here.
						DataProperty dP = DataProperty.Instantiate(gameObject, true, name + (i + 1).ToString(), TargetComponent.GetType().Name, name + (i + 1));
						dP.GetTargetPropertyInfo();
						generatedDataProperties.Add(dP);
					}
				}
				else
				{
					DataProperty dP = DataProperty.Instantiate(gameObject, true, name, TargetComponent.GetType().Name, name);
					dP.GetTargetPropertyInfo();
					generatedDataProperties.Add(dP);
				}

			}
		}

		public void DestroyDataProperties()
		{
			foreach(DataProperty dProperty in generatedDataProperties)
			{
				// DestroyImmediate is used so removal also takes effect in edit mode, where
				// Destroy is deferred.
				DestroyImmediate(dProperty);
			}
		}
	}
}
