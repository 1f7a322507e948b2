/*
 * Holds one App.SharedFile reference passed in at construction.
 */
using UnityEngine;

namespace Desktop
{
	public class SharedData
	{
		public App.SharedFile sharedFile;

		public SharedData(App.SharedFile sharedFile)
		{
			this.sharedFile = sharedFile;
		}
	}
}
