/*
 * Keeps references to the AR Foundation and Lightship components of a scene and exposes the
 * session, the camera and mesh state to other code. EnableArComponents switches all of these
 * components on or off together. EnableMesh shows or hides the scanned mesh. ShowMeshCor shows it
 * for a set time, and its handle in _showMeshCoroutine lets StopShowMeshCoroutine cancel that
 * timed display.
 */
namespace App {
    using Niantic.Lightship.AR.Meshing;
    using Niantic.Lightship.AR.Semantics;
    using System.Collections;
    using Unity.XR.CoreUtils;
    using UnityEngine;
    using UnityEngine.InputSystem.XR;
    using UnityEngine.XR.ARFoundation;

    public class ARManager : AppComponent {
        [SerializeField]
        private Camera camera;
        [Space]
        [Header("AR Foundation")]
        [SerializeField]
        private ARSession arSession;
        [SerializeField]
        private ARMeshManager meshMgr;
        [SerializeField]
        private XROrigin xrOrigin;
        [SerializeField]
        private ARPlaneManager arPlaneManager;
        [SerializeField]
        private ARInputManager arInputManager;
        [SerializeField]
        private ARCameraBackground arCameraBackground;
        [SerializeField]
        private ARCameraManager arCameraManager;
        [SerializeField]
        private TrackedPoseDriver trackedPoserDriver;
        [SerializeField]
        private AROcclusionManager arOcclusionManager;
        [SerializeField]
        private ARSemanticSegmentationManager arSemanticSegmentationManager;
        [SerializeField]
        private LightshipMeshingExtension lightshipMeshingExtension;
        [Header("Mesh Prefab")]
        [SerializeField]
        private MeshRenderer prefabMeshRenderer;
        private bool _disabledOnPause;
        /// <summary>
        /// Handle of the running timed-display coroutine, or null when none is tracked.
        /// </summary>
        private Coroutine _showMeshCoroutine;
        private MeshRenderer _prefabMeshRenderer;
        private bool _setPrivateData;

        public ARSession ArSession {
            get { return arSession; }
        }

        public Camera Camera {
            get { return camera; }
        }

        public bool IsMeshVisible { get; private set; }

        /// <summary>
        /// The null checks short-circuit, so a missing manager or mesh list reports false instead
        /// of throwing.
        /// </summary>
        public bool HasAnyMeshes {
            get { return meshMgr != null && meshMgr.meshes != null && meshMgr.meshes.Count > 0; }
        }

        protected override void Start() {
            base.Start();
        }

        void OnApplicationPause(bool pauseStatus) {
        }

        void OnApplicationQuit() {
        }

        void OnPauseHandler(bool pauseStatus) {
        }

        /// <summary>
        /// Each reference is tested with Unity's object truth check, so unassigned or destroyed
        /// components are skipped. The order of the toggles holds no dependency.
        /// </summary>
        private void EnableArComponents(bool enable) {
            if (arSession)
                arSession.enabled = enable;

            if (arPlaneManager)
                arPlaneManager.enabled = enable;

            if (xrOrigin)
                xrOrigin.enabled = enable;

            if (arInputManager)
                arInputManager.enabled = enable;

            if (arCameraBackground)
                arCameraBackground.enabled = enable;

            if (arCameraManager)
                arCameraManager.enabled = enable;

            if (trackedPoserDriver)
                trackedPoserDriver.enabled = enable;

            if (arSemanticSegmentationManager)
                arSemanticSegmentationManager.enabled = enable;

            if (lightshipMeshingExtension)
                lightshipMeshingExtension.enabled = enable;

            if (meshMgr) {
                meshMgr.enabled = enable;

                // Disabling also destroys every generated mesh, so after re-enabling, HasAnyMeshes
                // stays false until meshing produces new meshes.
                if (!enable)
                    meshMgr.DestroyAllMeshes();
            }
        }

        private void SetPrivacyData() {
        }

        public void ClearUserData() {
        }

        public void EnableAR() {
        }

        public void DisableAR() {
        }

        public void ShowMesh(bool show, float duration = 0) {
        }

        /// <summary>
        /// IsMeshVisible is set after both render toggles and records the last requested state.
        /// </summary>
        private void EnableMesh(bool enable) {
            if (prefabMeshRenderer)
                prefabMeshRenderer.enabled = enable;

            MeshVisualHelper.EnableRenderAll(enable);
            IsMeshVisible = enable;
        }

        /// <summary>
        /// Shows the mesh, waits the given scaled-time seconds, then hides it. For example, 3 keeps
        /// it visible for three seconds. If the coroutine is stopped early, the hide step never
        /// runs and the mesh stays visible.
        /// </summary>
        IEnumerator ShowMeshCor(float seconds) {
            EnableMesh(true);
            yield return new WaitForSeconds(seconds);
            EnableMesh(false);
        }

        void StopShowMeshCoroutine() {
            if (_showMeshCoroutine == null)
                return;

            StopCoroutine(_showMeshCoroutine);
            // Clearing the handle means a repeated call returns early instead of stopping a
            // finished coroutine.
            _showMeshCoroutine = null;
        }
    }
}
