/*
 * Writes a value into a named public property of a chosen component through reflection. Awake
 * calls Init, which resolves and caches the PropertyInfo and its type, so TargetComponent and
 * TargetPropertyName must be set first. Instantiate arranges this by configuring the component
 * while its GameObject is inactive. Assigning PropertyValue first runs the value through
 * ConvertPropertyValue, which applies a conversion list lookup, an optional null-to-flag mapping
 * and numeric, string and enum coercion toward the target type. With AutoSetProperty on, the
 * result is then written by SetDataProperty, which logs and stops if any piece is missing or the
 * types do not match.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Aldalix.DataManagement
{
	[AddComponentMenu("Aldalix/DataManagement/DataProperty")]
	public class DataProperty : DataEntity
	{
		object _propertyValue;
		public object PropertyValue
		{
			get => _propertyValue;
			set
			{
				// The getter returns the converted value, not the raw input. Coercion depends on
				// TargetPropertyType, which Init must already have resolved.
				_propertyValue = ConvertPropertyValue(value);
				if(AutoSetProperty)
					SetDataProperty();
			}
		}

		[SerializeField]
		Component _targetComponent;
		public Component TargetComponent
		{
			get => _targetComponent;
			set => _targetComponent = value;
		}

		[SerializeField]
		string _targetPropertyName;
		public string TargetPropertyName
		{
			get => _targetPropertyName;
			set => _targetPropertyName = value;
		}

		[SerializeField]
		string _targetPropertyTypeStr;
		/// <summary>
		/// Serialized mirror of TargetPropertyType.FullName, changed only through the
		/// TargetPropertyType setter.
		/// </summary>
		public string TargetPropertyTypeStr
		{
			get => _targetPropertyTypeStr;
			private set => _targetPropertyTypeStr = value;
		}

		[SerializeField]
		bool _autoSetProperty = true;
		public bool AutoSetProperty
		{
			get => _autoSetProperty;
			set => _autoSetProperty = value;
		}

		/// <summary>
		/// If this is checked all values are set to null
		/// if profided value is null, and set to a value
		/// if the value is not null, you may prefer this to
		/// enable or disable game objects, especially useful
		/// when you bind the DataBinder of DataProperty to Nullable types
		/// </summary>
		[SerializeField]
		bool _IsNullCheck;
		public bool IsNullCheck
		{
			get => _IsNullCheck;
			set => _IsNullCheck = value;
		}

		[SerializeField]
		bool _hideDifferentTypeError;
		public bool HideDifferentTypeError
		{
			get => _hideDifferentTypeError;
			set => _hideDifferentTypeError = value;
		}

		[SerializeField]
		ConversionList _conversionList;
		public ConversionList ConversionList
		{
			get => _conversionList;
			set => _conversionList = value;
		}

		/// <summary>
		/// Runtime only. Its setter keeps TargetPropertyTypeStr in step and clears it when given
		/// null.
		/// </summary>
		Type _targetPropertyType;
		public Type TargetPropertyType
		{
			get => _targetPropertyType;
			private set
			{
				_targetPropertyType = value;
				if(TargetPropertyType != null)
					TargetPropertyTypeStr = TargetPropertyType.FullName;
				else
					TargetPropertyTypeStr = null;
			}
		}

		PropertyInfo targetPropertyInfo;

		object targetComponentObj;
		/// <summary>
		/// True for reference types and Nullable&lt;T&gt;. SetDataProperty uses it to drop null
		/// values meant for plain value types.
		/// </summary>
		bool targetPropertyTypeCanBeNull;

		protected new void Reset()
		{
			base.Reset();
		}

		protected new void Awake()
		{
			base.Awake();
			Init();
		}

		protected new void Start()
		{
			base.Start();
		}

		/// <summary>
		/// Order matters: InitalizeReflection only checks the targetPropertyInfo that
		/// GetTargetPropertyInfo fills in.
		/// </summary>
		public void Init()
		{
			GetTargetPropertyInfo();
			InitalizeReflection();
		}

		object ConvertPropertyValue(object value)
		{
			var convertedVal = value;
			ApplyConversionList(ref convertedVal, ConversionList);

			// The !Equals(null) test also treats a destroyed Unity object as null. Only string,
			// int, float and bool targets get the 1/0 flag; other targets keep the value.
			if(IsNullCheck)
			{
				//if is NOT null
				if(convertedVal != null && !convertedVal.Equals(null))
				{
					if(TargetPropertyType == typeof(string))
						convertedVal = "1";
					// A float target receives the int 1 here, and the float branch below turns it
					// into 1f.
					if(TargetPropertyType == typeof(float) ||
						TargetPropertyType == typeof(int))
						convertedVal = 1;
					if(TargetPropertyType == typeof(bool))
						convertedVal = true;
				}
				//if is null
				else
				{
					if(TargetPropertyType == typeof(string))
						convertedVal = "0";
					if(TargetPropertyType == typeof(float) ||
						TargetPropertyType == typeof(int))
						convertedVal = 0;
					if(TargetPropertyType == typeof(bool))
						convertedVal = false;
				}
			}

			if(convertedVal != null)
			{
				// For string targets every non-null value becomes text, so the numeric branches
				// below find nothing to do.
				if(TargetPropertyType == typeof(string))
					convertedVal = Convert.ToString(convertedVal);

				// Example: a long 2 bound to an enum target becomes the int 2 here, and at the end
				// of the method it becomes the enum member whose value is 2.
				if(convertedVal.GetType() == typeof(long))//if is long int the output, convert it to int (this is necessary for converting it to enumerators)
					convertedVal = Convert.ToInt32(convertedVal);

				if(TargetPropertyType == typeof(int))
				{
					if(convertedVal.GetType() == typeof(float) ||
						convertedVal.GetType() == typeof(double) ||
						convertedVal.GetType() == typeof(bool) ||
						convertedVal.GetType().IsEnum)
					{
						convertedVal = Convert.ToInt32(convertedVal);
					}
					// A string that does not parse stays a string and later fails the type check
					// in SetDataProperty.
					if(convertedVal.GetType() == typeof(string) && int.TryParse((string)convertedVal, out int integer))
					{
						convertedVal = integer;
					}
				}
				if(TargetPropertyType == typeof(float))
				{
					if(
						convertedVal.GetType() == typeof(int) ||
						convertedVal.GetType() == typeof(double) ||
						convertedVal.GetType() == typeof(bool) ||
						convertedVal.GetType().IsEnum)
					{
						convertedVal = Convert.ToSingle(convertedVal);
					}
					// float.TryParse and double.TryParse read the text using the current culture's
					// number format.
					if(convertedVal.GetType() == typeof(string) && float.TryParse((string)convertedVal, out float fl))
					{
						convertedVal = fl;
					}
				}
				if(TargetPropertyType == typeof(double))
				{
					if(
						convertedVal.GetType() == typeof(float) ||
						convertedVal.GetType() == typeof(int) ||
						convertedVal.GetType() == typeof(bool) ||
						convertedVal.GetType().IsEnum)
					{
						convertedVal = Convert.ToDouble(convertedVal);
					}
					if(convertedVal.GetType() == typeof(string) && double.TryParse((string)convertedVal, out double doub))
					{
						convertedVal = doub;
					}
				}

				// Only int values become enums, so a float or double bound to an enum target stays
				// unconverted.
				if(TargetPropertyType.IsEnum &&
						convertedVal.GetType() == typeof(int))
				{
					convertedVal = Enum.ToObject(TargetPropertyType, (int)convertedVal);
				}
			}

			return convertedVal;
		}

		/// <summary>
		/// A numeric value is turned into an int and used as an index into the list chosen by
		/// conversion.type. Convert.ToInt32 rounds, so 2.6 picks index 3. The index must be valid
		/// for that list. Strings, bools and other types pass through unchanged.
		/// </summary>
		void ApplyConversionList(ref object value, ConversionList conversion)
		{
			if(conversion == null || value == null)
				return;

			if(value.GetType() == typeof(int) ||
				value.GetType() == typeof(long) ||
				value.GetType() == typeof(float) ||
				value.GetType() == typeof(double))//Conversion list only applies to ints
			{
				int iVal = Convert.ToInt32(value);

				switch(conversion.type)
				{
					case ConversionList.ConversionListType.String:
						value = conversion.ListString[iVal];
						break;
					case ConversionList.ConversionListType.Int:
						value = conversion.ListInt[iVal];
						break;
					case ConversionList.ConversionListType.Float:
						value = conversion.ListFloat[iVal];
						break;
					case ConversionList.ConversionListType.Color:
						value = conversion.ListColor[iVal];
						break;
					case ConversionList.ConversionListType.Object:
						value = conversion.ListObject[iVal];
						break;
				}
			}
		}

		/// <summary>
		/// Checks the cached reflection state in turn, logs with the instance ID on the first gap,
		/// and returns without writing.
		/// </summary>
		public void SetDataProperty()
		{
			if(TargetComponent == null)
			{
				Debug.LogError("The TargetComponent is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			if(TargetPropertyName == "" || TargetPropertyName == null)
			{
				Debug.LogError("The TargetPropertyName of the TargetComponent " + TargetComponent.name + " has not been set yet. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			if(targetPropertyInfo == null)
			{
				Debug.LogError("The property " + TargetPropertyName + " of the component " + TargetComponent.name + " is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			if(!targetPropertyInfo.CanWrite)
			{
				Debug.LogError("The property :" + targetPropertyInfo.Name + " of the component " + TargetComponent.name + " is readonly so it cant be written to. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			if(TargetPropertyType == null)
			{
				Debug.LogError("The TargetPropertyType of the property " + TargetPropertyName + " of the component " + TargetComponent.name + " is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			if(targetComponentObj == null)
			{
				Debug.LogError("The Target Component Object(Boxed) is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			// Null meant for a non-nullable value type is dropped silently, with no log.
			if(PropertyValue == null && !targetPropertyTypeCanBeNull)
				return;

			// An object-typed property accepts any value. Any other property needs the value's
			// runtime type to be assignable, so an int reaching a float property is rejected
			// unless the conversion above changed it.
			if(
			false
			|| (targetPropertyInfo.PropertyType != typeof(object)
			&& PropertyValue != null
			&& !targetPropertyInfo.PropertyType.IsAssignableFrom(PropertyValue.GetType())))
			{
				if(!HideDifferentTypeError)
				{
					Debug.LogError(
					$"The Target Property type:{TargetPropertyType} does not match the incoming value type:{PropertyValue.GetType()} "+
					$"-ID:{GetInstanceID()} -Name:{gameObject.name} -PropertyName:{PropertyName}");
				}

				return;
			}
			targetPropertyInfo.SetValue(targetComponentObj, PropertyValue);
		}

		/// <summary>
		/// Stores the component as the object that SetValue writes to. It logs again if the
		/// property lookup failed.
		/// </summary>
		void InitalizeReflection()
		{
			if(TargetComponent == null)
			{
				Debug.LogError("The TargetComponent is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			targetComponentObj = TargetComponent;

			if(targetPropertyInfo == null)
			{
				Debug.LogError("The property " + TargetPropertyName + " of the component " + TargetComponent.name + " is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}
		}

		/// <summary>
		/// Looks up a public property by exact name; fields are not considered. On an early return
		/// the type and nullability flags keep their earlier values. A read-only property stops the
		/// method before its type is cached.
		/// </summary>
		public void GetTargetPropertyInfo()
		{
			if(TargetComponent == null)
			{
				Debug.LogError("The TargetComponent is null. " + name + ". " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			if(TargetPropertyName == "" || TargetPropertyName == null)
			{
				Debug.LogError("The TargetPropertyName of the TargetComponent " + TargetComponent.name + " has not been set yet. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			targetPropertyInfo = TargetComponent.GetType().GetProperty(TargetPropertyName);

			if(targetPropertyInfo == null)
			{
				Debug.LogError("The property " + TargetPropertyName + " of the component " + TargetComponent.name + " is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			if(!targetPropertyInfo.CanWrite)
			{
				Debug.LogError("The Property :" + targetPropertyInfo.Name + " of the component " + TargetComponent.name + " is readonly so it cant be written to. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			TargetPropertyType = targetPropertyInfo.PropertyType;

			if(TargetPropertyType == null)
			{
				Debug.LogError("The TargetPropertyType of the property " + TargetPropertyName + " of the component " + TargetComponent.name + " is null. " + "UUID: " + gameObject.GetInstanceID());
				return;
			}

			// Examples: string gives true, int gives false, int? gives true.
			targetPropertyTypeCanBeNull = !TargetPropertyType.IsValueType || Nullable.GetUnderlyingType(TargetPropertyType) != null;
		}


		public enum InfoType
		{
			Property,
			Field,
			Unknown
		}

		/// <summary>
		/// The target component is found by type name on the same GameObject. Deactivating the
		/// GameObject first delays Awake, and so Init, until every setting is in place. The
		/// GameObject is always active afterwards.
		/// </summary>
		public static DataProperty Instantiate(GameObject aGameObject, bool overridePropertyName, string propertyName, string targetComponentName, string targetPropertyName)
		{
			aGameObject.SetActive(false);
			DataProperty dataProperty = aGameObject.AddComponent<DataProperty>();
			dataProperty.OverridePropertyName = overridePropertyName;
			dataProperty.PropertyName = propertyName;
			dataProperty.TargetComponent = aGameObject.GetComponent(targetComponentName);
			dataProperty.TargetPropertyName = targetPropertyName;
			aGameObject.SetActive(true);

			return dataProperty;
		}

		/// <summary>
		/// Writes the current PropertyValue again without changing it, which is useful when
		/// AutoSetProperty is off.
		/// </summary>
		public void SetProperty()
		{
			SetDataProperty();
		}
	}
}
