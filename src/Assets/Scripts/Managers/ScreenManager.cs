/*
 * Checks the screen every frame and raises a static event when its orientation, safe area or pixel
 * size differs from the last value seen; Start records the starting values, so nothing fires for
 * the state the app opens in. It also works out the scale a Scale With Screen Size canvas gives
 * the UI.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace App
{
    public class ScreenManager : AppComponent
    {
        #region Variables

        public CanvasScaler RootUICanvasScaler;

        public static UnityEvent onOrientationChange = new UnityEvent();
        public static UnityEvent onSafeAreaChange = new UnityEvent();
        public static UnityEvent onResolutionChange = new UnityEvent();

        public static bool isLandscape => Screen.width > Screen.height;

        private ScreenOrientation _orientation;
        private Rect _safeArea;
        private Vector2Int _resolution;

        #endregion

        #region Unity Callback

        protected override void Start()
        {
            base.Start();

            // Without this baseline, the first Update would compare against default values and
            // fire all three events at once.
            _orientation = Screen.orientation;
            _safeArea = Screen.safeArea;
            _resolution = new Vector2Int(Screen.width, Screen.height);
        }

        private void Update()
        {
            if (Screen.orientation != _orientation)
            {
                _orientation = Screen.orientation;
                onOrientationChange.Invoke();
            }

            if (Screen.safeArea != _safeArea)
            {
                _safeArea = Screen.safeArea;
                onSafeAreaChange.Invoke();
            }

            var resolution = new Vector2Int(Screen.width, Screen.height);
            if (resolution != _resolution)
            {
                _resolution = resolution;
                onResolutionChange.Invoke();
            }
        }

        #endregion

        #region Core

        // The scale the root canvas scaler gives the UI (Scale With Screen Size, matching width or height).
        public float GetUIScale()
        {
            var reference = RootUICanvasScaler.referenceResolution;
            var logWidth = Mathf.Log(Screen.width / reference.x, 2);
            var logHeight = Mathf.Log(Screen.height / reference.y, 2);

            // Interpolating in log2 space gives a weighted geometric mean: reference 1080x1920,
            // screen 2160x1920 and match 0.5 give logs 1 and 0, so 2^0.5 ≈ 1.41.
            return Mathf.Pow(2, Mathf.Lerp(logWidth, logHeight, RootUICanvasScaler.matchWidthOrHeight));
        }

        #endregion
    }
}
