/*
 * Defines an asset that holds one typed list per supported value kind, with an enum field
 * recording which kind the asset is meant to use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Aldalix.DataManagement
{
	[CreateAssetMenu(fileName = "New Conversion List", menuName = "Aldalix/DataManagement/ConversionList")]
	[Serializable]
	public class ConversionList : ScriptableObject
	{
		public enum ConversionListType
		{
			String,
			Int,
			Float,
			Color,
			Object
		}

		/// <summary>
		/// Only this field marks which list is meant to be used; nothing here keeps the other lists
		/// empty.
		/// </summary>
		public ConversionListType type;

		public List<string> ListString = new List<string>();
		public List<int> ListInt = new List<int>();
		public List<float> ListFloat = new List<float>();
		public List<Color> ListColor = new List<Color>();
		public List<object> ListObject = new List<object>();
	}
}
