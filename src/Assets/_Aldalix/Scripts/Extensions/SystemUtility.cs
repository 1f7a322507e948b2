using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace Aldalix
{
    public static class SystemUtility
    {
        /// <summary>
        /// Load a texture from a local file without keeping a CPU-readable copy; null when it fails
        /// </summary>
        public static IEnumerator LoadTextureFromFileNonReadable(string filePath, Action<Texture2D> onSuccess)
        {
            using (UnityWebRequest request = UnityWebRequestTexture.GetTexture("file://" + filePath, true))
            {
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("Could not load texture from " + filePath + ": " + request.error);
                    onSuccess?.Invoke(null);
                    yield break;
                }

                onSuccess?.Invoke(DownloadHandlerTexture.GetContent(request));
            }
        }
    }
}
