/*
 * Base component for the databinder elements, providing a delayed start hook and a per-slot colour
 * that fades from red towards white on repeated calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace Aldalix.DataManagement
{
	[Serializable]
	public class UnityEventDicObj : UnityEvent<Dictionary<string, object>>
	{ }

	public abstract class DataElement : MonoBehaviour
	{
		/// <summary>
		/// Holds one fade value per colour slot, so a colorIdx passed below must be between 0 and
		/// 99.
		/// </summary>
		protected float[] eventsColorT = new float[100];

		void DoNothing1()
		{
		}

		void DoNothing2()
		{
		}
		void DoNothing3()
		{
		}

		protected void Reset()
		{
		}

		protected void Awake()
		{
		}

		protected void Start()
		{
			// The call is not awaited, so Start returns before an overriding LateStart finishes
			// its awaited work.
			LateStart(1);
		}

		protected virtual async void LateStart(int millisecondsDelay)
		{
			await Task.CompletedTask;
		}

		/// <summary>
		/// Each call raises the slot by 0.03 and clamps it, so the first call from zero gives (1,
		/// 0.03, 0.03) and the 34th reaches white.
		/// </summary>
		protected Color GetEventColor(int colorIdx)
		{
			eventsColorT[colorIdx] += 0.03f;
			eventsColorT[colorIdx] = Mathf.Clamp01(eventsColorT[colorIdx]);
			return new Color(1, eventsColorT[colorIdx], eventsColorT[colorIdx]);
		}

		protected void ResetEventColor(int colorIdx)
		{
			eventsColorT[colorIdx] = 0;
		}

		public static string GetOutputEventName(string className, string suffix)
		{
			return className + "/" + suffix;
		}
	}
}
