/*
 * Keeps a static registry of every live instance so that one call can show or hide all their
 * MeshRenderers; each instance adds itself in Awake and removes itself in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

namespace App
{
    public class MeshVisualHelper : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances; only Awake and OnDestroy change it, so it lists components that
        /// were created and not yet destroyed.
        /// </summary>
        public static List<MeshVisualHelper> instances = new List<MeshVisualHelper>();

        private MeshRenderer _meshRenderer;

        private void Awake()
        {
            instances.Add(this);
            // Cached once here; EnableRender relies on it without looking it up again.
            _meshRenderer = GetComponent<MeshRenderer>();
        }

        private void OnDestroy()
        {
            instances.Remove(this);
        }

        public static void EnableRenderAll(bool enable)
        {
            foreach (MeshVisualHelper helper in instances)
            {
                helper.EnableRender(enable);
            }
        }

        private void EnableRender(bool enable)
        {
            _meshRenderer.enabled = enable;
        }
    }
}
