/*
 * Logs a URL and opens it with the system handler, ignoring null or empty input.
 */
using UnityEngine;

namespace App
{
    public static class UrlOpener
    {
        private static void OpenSystemURL(string url)
        {
            Application.OpenURL(url);
        }

        public static void Open(string url)
        {
            // The guard means Application.OpenURL is never called with null or an empty string.
            if (string.IsNullOrEmpty(url)) return;
            Debug.Log("Opening URL: " + url);
            OpenSystemURL(url);
        }
    }
}
