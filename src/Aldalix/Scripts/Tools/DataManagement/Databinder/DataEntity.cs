/*
 * Builds a slash-separated DataPath from this component's property name plus the names of
 * enclosing DataObject and DataArray components found up the transform hierarchy. Changing
 * IsDataPathRoot, OverridePropertyName or PropertyName rebuilds this path and, on DataObject or
 * DataArray, the paths of the components beneath. PropertyName must be non-null by Awake, which
 * trims it before building the path.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Aldalix.DataManagement
{
	public abstract class DataEntity : DataElement
	{
		[SerializeField]
		bool _isDataPathRoot;
		public bool IsDataPathRoot
		{
			get => _isDataPathRoot;
			set
			{
				_isDataPathRoot = value;
				OnIsDataPathRootChanged();
			}
		}

		[SerializeField]
		bool _overridePropertyName;
		public bool OverridePropertyName
		{
			get => _overridePropertyName;
			set
			{
				_overridePropertyName = value;
				OnOverridePropertyNameChanged();
			}
		}

		[SerializeField]
		string _propertyName;
		public string PropertyName
		{
			get => _propertyName;
			set
			{
				_propertyName = value;
				OnPropertyNameChanged();
			}
		}

		[SerializeField]
		string _dataPath;
		public string DataPath
		{
			get => _dataPath;
			protected set => _dataPath = value;
		}

		protected new void Awake()
		{
			base.Awake();

			PropertyName = PropertyName.Trim();

			SetDataPath();
		}

		protected new void Reset()
		{
			base.Awake();
			SetDataPath();
			UpdateChildrenDataPath();
		}

		protected new void Start()
		{
			base.Start();
		}

		protected void OnIsDataPathRootChanged()
		{
			SetDataPath();
			UpdateChildrenDataPath();
		}

		protected void OnOverridePropertyNameChanged()
		{
			SetDataPath();
			UpdateChildrenDataPath();
		}

		protected void OnPropertyNameChanged()
		{
			SetDataPath();
			UpdateChildrenDataPath();
		}

		/// <summary>
		/// With OverridePropertyName off, the GameObject's name replaces PropertyName; the backing
		/// field is written directly so no change callback runs again.
		/// </summary>
		void SetPropertyName()
		{
			if(!OverridePropertyName)
			{
				_propertyName = gameObject.name;
			}
		}

		/// <summary>
		/// GetComponentsInChildren also returns this component itself and skips inactive children.
		/// </summary>
		void UpdateChildrenDataPath()
		{
			if(GetType() == typeof(DataObject) || GetType() == typeof(DataArray))
			{
				DataEntity[] dataEntity = GetComponentsInChildren<DataEntity>();
				for(int i = 0; i < dataEntity.Length; i++)
				{
					dataEntity[i].SetDataPath();
				}
			}
		}

		/// <summary>
		/// Example: "hp" on a child of a DataObject "player", which is sibling index 2 under a
		/// DataArray "units", collects "player/" then "units/2/". Reversed, these give
		/// "units/2/player/hp".
		/// </summary>
		public void SetDataPath()
		{
			SetPropertyName();

			DataPath = "";

			if(IsDataPathRoot == false)
			{
				List<string> parentDataPaths = new List<string>();
				GetParentDataPath(transform, parentDataPaths);
				parentDataPaths.Reverse();
				foreach(var item in parentDataPaths)
				{
					DataPath += item;
				}
			}
			DataPath += PropertyName;
		}

		/// <summary>
		/// The climb stops at a null transform, at an enabled DataObject or DataArray marked
		/// IsDataPathRoot (after adding its segment), or at a transform holding ControlData.
		/// </summary>
		void GetParentDataPath(Transform current, List<string> parentDataPaths)
		{
			if(current == null)
			{
				return;
			}

			DataObject entryObject = current.GetComponent<DataObject>();
			if(entryObject && entryObject.enabled)
			{
				// The entity's own DataObject is skipped so its name is not added twice.
				if(current != transform)
				{
					parentDataPaths.Add(entryObject.PropertyName + "/");
					if(entryObject.IsDataPathRoot)
					{
						return;
					}
				}
			}

			if(current.parent != null)
			{
				DataArray entryArray = current.parent.GetComponent<DataArray>();
				if(entryArray && entryArray.enabled)
				{
					parentDataPaths.Add(entryArray.PropertyName + "/" + current.GetSiblingIndex() + "/");
					if(entryArray.IsDataPathRoot)
					{
						return;
					}
				}
			}

			if(current.GetComponent<ControlData>() != null)
				return;

			GetParentDataPath(current.parent, parentDataPaths);
		}

	}
}
