using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Aldalix.DataManagement
{
	/// <summary>
	/// Flattens the public properties and fields of the selected source into DataOutput, keyed by
	/// slash-separated paths, and raises OnDataOutputChanged with the result.
	/// </summary>
	[DisallowMultipleComponent]
	[AddComponentMenu("Aldalix/DataManagement/DataBinder")]
	public class DataBinder : DataElement, IControlData
	{
		public enum SourceTypes
		{
			None,
			ScriptableObject,
			Object
		}

		[SerializeField]
		SourceTypes _sourceType = SourceTypes.ScriptableObject;
		/// <summary>
		/// Data source type
		/// </summary>
		public SourceTypes SourceType
		{
			get { return _sourceType; }
			set { _sourceType = value; }
		}

		[SerializeField]
		ScriptableObject _scriptableObjectData;
		/// <summary>
		/// Scriptable object Data source
		/// </summary>
		public ScriptableObject ScriptableObjectData
		{
			get { return _scriptableObjectData; }
			set
			{
				_scriptableObjectData = value;
				// With UpdateOnChange set, this refreshes from whichever source SourceType
				// selects, which may not be the one just assigned.
				GetDataOnChange();
			}
		}

		/// <summary>
		/// Not serialized, so this source exists only when assigned at runtime.
		/// </summary>
		object _objectData;
		/// <summary>
		/// Variable data source
		/// </summary>
		public object ObjectData
		{
			get { return _objectData; }
			set
			{
				_objectData = value;
				GetDataOnChange();
			}
		}


		[SerializeField]
		bool _updateOnStart = true;

		/// <summary>
		/// If OnStart the data will be updated once
		/// </summary>
		public bool UpdateOnStart
		{
			get { return _updateOnStart; }
			set { _updateOnStart = value; }
		}

		[SerializeField]
		bool _updateOnChange = true;

		/// <summary>
		/// If the source is OnChange the data will be updated
		/// </summary>
		public bool UpdateOnChange
		{
			get { return _updateOnChange; }
			set { _updateOnChange = value; }
		}

		/// <summary>
		/// If yes the data will be updated based on the assigned interval
		/// </summary>
		[SerializeField]
		bool _updateAtInterval;
		public bool UpdateAtInterval
		{
			get { return _updateAtInterval; }
			set { _updateAtInterval = value; }
		}

		/// <summary>
		/// If set on IntervalChange the source will be polled based on this interval in seconds
		/// </summary>
		[SerializeField]
		float _updateInterval = 1;
		public float UpdateInterval
		{
			get { return _updateInterval; }
			set { _updateInterval = value; }
		}

		/// <summary>
		/// Called when the data end are updated
		/// </summary>
		[SerializeField]
		UnityEventDicObj onDataOutputChanged;
		public UnityEventDicObj OnDataOutputChanged
		{
			get { return onDataOutputChanged; }
			set { onDataOutputChanged = value; }
		}

		Dictionary<string, object> _dataOutput = new Dictionary<string, object>();
		/// <summary>
		/// The output data Dictionary
		/// </summary>
		public Dictionary<string, object> DataOutput
		{
			get { return _dataOutput; }
			set { _dataOutput = value; }
		}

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
			if(SourceType == SourceTypes.ScriptableObject ||
				SourceType == SourceTypes.Object)
			{
				if(UpdateOnStart)
					GetData();
				if(UpdateAtInterval)
					InvokeRepeating("GetData", UpdateInterval, UpdateInterval);
			}
		}

		/// <summary>
		/// Gets the data based on the selected source.
		/// </summary>
		public void GetData()
		{
			switch (SourceType)
			{
				case SourceTypes.ScriptableObject:
					// Each refresh replaces DataOutput with a new dictionary, so anyone holding
					// the previous instance keeps the old values.
					DataOutput = GetObjectData(ScriptableObjectData);
					break;
				case SourceTypes.Object:
					DataOutput = GetObjectData(ObjectData);
					break;
				case SourceTypes.None:
					break;
				default:
					break;
			}
			// Raised for every source type. With None it passes the previous output unchanged.
			OnDataOutputChanged.Invoke(DataOutput);
		}

		void GetDataOnChange()
		{
			if(UpdateOnChange)
				GetData();
		}

		/// <summary>
		/// Gets the properties and fields of the target object as a dictionary<string, object>
		/// </summary>
		/// <returns>The object data.</returns>
		/// <param name="objectTarget">Target object could be anything.</param>
		Dictionary<string, object> GetObjectData(object objectTarget)
		{
			Dictionary<string, object> dataDict = new Dictionary<string, object>();
			// A null source yields an empty dictionary, never null.
			if(objectTarget == null)
				return dataDict;

			//IList Targets Get Count And Loop Through
			if(objectTarget != null && objectTarget is IList)
			{
				Type elementType = GetIListGenericArgumentTypeOrNull(objectTarget);

				// A list that implements only the non-generic IList has no element type and
				// produces no entries.
				if(elementType != null)
				{
					IList iList = (IList)objectTarget;

					// The count is keyed by the element type's short name. For example, a
					// List<Item> of 3 gives "Item" = 3, and each element's members follow as
					// "Item/0/Health".
					dataDict.Add(elementType.Name, iList.Count);

					for(int i = 0; i < iList.Count; i++)
					{
						GetObjectData(iList[i], ref dataDict, true, iList[i].GetType().Name + "/" + i + "/");
					}
				}
			}
			//Dictionaries returns Direct
			else if(objectTarget.GetType().IsGenericType && objectTarget.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
			{
				Type keyType = objectTarget.GetType().GetGenericArguments()[0];
				Type valueType = objectTarget.GetType().GetGenericArguments()[1];

				// Only Dictionary<string, object> is copied. Any other dictionary type yields an
				// empty result.
				if(keyType == typeof(string) && valueType == typeof(object))
				{
					foreach(KeyValuePair<string, object> kV in (Dictionary<string, object>)objectTarget)
					{
						dataDict.Add(kV.Key, kV.Value);
					}
				}
			}
			//Single object get all info
			else
			{
				// Keys take the form "TypeName/Member".
				GetObjectData(objectTarget, ref dataDict, true, objectTarget.GetType().Name + "/");
			}

			return dataDict;
		}
		/// <summary>
		/// Gets the properties and fileds of a object and return them as a dictionary through a reference
		/// </summary>
		/// <param name="objectTarget">Object target.</param>
		/// <param name="dataDict">Data dictionary.</param>
		/// <param name="loopThroughList">If set to <c>true</c> loop through list.</param>
		/// <param name="keyPrefix">Key Prefix</param>
		void GetObjectData(object objectTarget, ref Dictionary<string, object> dataDict, bool loopThroughList, string keyPrefix)
		{
			if(objectTarget == null)
				return;

			// hideFlags and name are skipped by name. Indexers are excluded because GetValue
			// without index arguments cannot read them.
			PropertyInfo[] pIs = objectTarget.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.Name != "hideFlags" && x.Name != "name" && x.GetIndexParameters().Length == 0).ToArray();

			for(int i = 0; i < pIs.Length; i++)
			{
				// Getters run here, so any side effect of a getter happens on every refresh.
				object p = pIs[i].GetValue(objectTarget);

				//If the property is a list get the items and loop
				if(loopThroughList && p != null && p is IList)
				{
					IList iList = (IList)p;

					// Elements are visited with loopThroughList false, so a list inside a list
					// element is stored as one value rather than expanded. Example: "Player/Items"
					// = 2, then "Player/Items/0/Name".
					dataDict.Add(keyPrefix + pIs[i].Name, iList.Count);

					for(int j = 0; j < iList.Count; j++)
					{
						GetObjectData(iList[j], ref dataDict, false, keyPrefix + pIs[i].Name + "/" + j + "/");
					}
				}
				//Dictionaries returns Direct
				else if(p != null &&
					p.GetType().IsGenericType && p.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
				{
					Type keyType = p.GetType().GetGenericArguments()[0];
					Type valueType = p.GetType().GetGenericArguments()[1];


					// Only string-to-object dictionaries are flattened, as "Prefix/Member/key".
					// Other dictionaries are dropped entirely rather than stored as a value.
					if(keyType == typeof(string) && valueType == typeof(object))
					{
						foreach(KeyValuePair<string, object> kV in (Dictionary<string, object>)p)
						{
							dataDict.Add(keyPrefix + pIs[i].Name + "/" + kV.Key, kV.Value);
						}
					}
				}
				else
				{
					// Anything else, including null and nested objects, is stored as the raw value
					// without recursion. Dictionary.Add throws if a generated key already exists.
					dataDict.Add(keyPrefix + pIs[i].Name, p);

				}
			}


			FieldInfo[] fIs = objectTarget.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(x => x.Name != "hideFlags" && x.Name != "name").ToArray();

			for(int i = 0; i < fIs.Length; i++)
			{
				object f = fIs[i].GetValue(objectTarget);
				//If the field is a list get the items and loop
				if(loopThroughList && f != null && f is IList)
				{
					IList iList = (IList)f;

					dataDict.Add(keyPrefix + fIs[i].Name, iList.Count);

					for(int j = 0; j < iList.Count; j++)
					{
						GetObjectData(iList[j], ref dataDict, false, keyPrefix + fIs[i].Name + "/" + j + "/");
					}
				}
				//Dictionaries returns Direct
				else if(f != null &&
					f.GetType().IsGenericType && f.GetType().GetGenericTypeDefinition() == typeof(Dictionary<,>))
				{
					Type keyType = f.GetType().GetGenericArguments()[0];
					Type valueType = f.GetType().GetGenericArguments()[1];

					if(keyType == typeof(string) && valueType == typeof(object))
					{
						foreach(KeyValuePair<string, object> kV in (Dictionary<string, object>)f)
						{
							dataDict.Add(keyPrefix + fIs[i].Name + "/" + kV.Key, kV.Value);
						}
					}
				}
				else
				{
					dataDict.Add(keyPrefix + fIs[i].Name, f);
				}
			}
		}

		/// <summary>
		/// Gets the I list generic argument type or null.
		/// </summary>
		/// <returns>The I list generic argument type or null.</returns>
		/// <param name="obj">Object.</param>
		Type GetIListGenericArgumentTypeOrNull(object obj)
		{
			// Arrays qualify too, since T[] implements IList<T>. The first IList<T> interface
			// found decides the type.
			Type objType = obj.GetType();

			foreach(Type intType in objType.GetInterfaces())
			{
				if(intType.IsGenericType && intType.GetGenericTypeDefinition() == typeof(IList<>))
				{
					return intType.GetGenericArguments()[0];
				}
			}

			return null;
		}
	}
}
