/*
 * Declares static methods to show and hide a broadcast picker; both bodies do nothing.
 */
using UnityEngine;

public class NativeiOSCode : MonoBehaviour
{
    public static void ShowBroadcastPicker(string extensionBundleId)
    {
        
    }

    public static void HideBroadcastPicker()
    {
        
    }
}
