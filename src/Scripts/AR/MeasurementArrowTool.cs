/*
 * Steers the user's camera toward two tracked world points and then captures a screenshot of the
 * measurement. After Open, each Update projects both points into the viewport. While either point
 * is off-screen, an arrow slides along the canvas edge toward the missing point and a hint label
 * follows it. Once both points are on-screen, that UI hides and a countdown runs. When the
 * countdown reaches zero or the photo button is pressed, MakePicture freezes tracking, grabs the
 * frame and shows a confirm popup; retry resumes tracking and save hands the texture to Open's
 * callback.
 */
using System;
using System.Collections;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class MeasurementArrowTool : MonoBehaviour
    {
        #region Global Variables

        [Header("References")] 
        public Camera cam;
        public Canvas canvas;
        /// <summary>
        /// Arrow target positions are built from this rect's local corners.
        /// </summary>
        public RectTransform canvasRect;
        public RectTransform arrow;
        public RectTransform label;

        public Transform pointA;
        public Transform pointB;

        /// <summary>
        /// SmoothDamp time shared by the arrow and the label; smaller values make both reach their
        /// targets sooner.
        /// </summary>
        [Header("Movement")]
        public float smoothTime = 0.12f;

        /// <summary>
        /// A direction counts as a corner only when both absolute components of the normalized
        /// direction exceed this value.
        /// </summary>
        [Header("Corner Behavior")]
        public float cornerThreshold = 0.9f;
        
        public Button photoButton;
        public TextMeshProUGUI labelText;
        public TextMeshProUGUI countDownLabel;

        /// <summary>
        /// SmoothDamp velocity state for the arrow (and _labelVelocity for the label); it must
        /// persist between frames for the damping to carry on smoothly.
        /// </summary>
        private Vector2 _arrowVelocity;
        private Vector2 _labelVelocity;

        /// <summary>
        /// How far the label is pulled inward from the arrow when the arrow sits on the top or
        /// bottom edge.
        /// </summary>
        [Header("Label")]
        public float labelYOffset = 80f;

        /// <summary>
        /// The label's x is pinned to this value; only its y follows the arrow.
        /// </summary>
        public float labelFixedX; 

        /// <summary>
        /// Gates all per-frame tracking: set by Open and the retry button, cleared by Close and
        /// MakePicture.
        /// </summary>
        private bool _isLookingPoint;
        private bool _countDowning;
        
        private Action<Texture2D> _onPhotoTaken;
        /// <summary>
        /// Refreshed on each tracked frame and read later by the hint text, the photo button and
        /// the screenshot callback, so those act on the last frame tracked before a capture.
        /// </summary>
        private VisibilityState _lastVisibility;
        private Texture2D _lastPhotoTexture;

        private float _countDownCurrentValue;
        /// <summary>
        /// Countdown length in seconds; copied into _countDownCurrentValue on every start or stop.
        /// </summary>
        private float _countDownStartValue = 3;

        #endregion

        #region Standard Functions

        private void Update()
        {
            // Tracking runs before the countdown tick, so a countdown started this frame already
            // loses this frame's delta time.
            ArrowUpdate();
            CountDowning();
        }

        #endregion

        #region General Functions

        /// <summary>
        /// The parameters shadow the fields, hence the this. qualifiers; only the transforms are
        /// kept.
        /// </summary>
        public void Open(GameObject pointA, GameObject pointB, Action<Texture2D> onPhotoTaken)
        {
            this.pointA = pointA.transform;
            this.pointB = pointB.transform;

            _onPhotoTaken = onPhotoTaken;
            _isLookingPoint = true;
            _countDowning = false;
            AppStateMachine.Instance.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = true;
            
            // Close removes exactly this listener.
            photoButton.onClick.AddListener(PhotoButtonCLicked);
            countDownLabel.transform.parent.gameObject.SetActive(false);
            canvas.enabled = true;
        }

        public void Close()
        {
            photoButton.onClick.RemoveListener(PhotoButtonCLicked);
            canvas.enabled = false;
            _isLookingPoint = false;
            _countDowning = false;
            _onPhotoTaken = null;
            _lastPhotoTexture = null;
        }

        private void ArrowUpdate()
        {
            if (!_isLookingPoint)
                return;
            
            _lastVisibility = GetPointsVisibility();

            // With both points in view the arrow is not needed; SetUIActive(false) already starts
            // the countdown, and StartCountdown ignores the repeated request.
            if (_lastVisibility.BothVisible)
            {
                SetUIActive(false);
                StartCountdown(true);
                return;
            }

            // Showing the arrow stops the countdown through SetUIActive, so losing either point
            // makes the next countdown start from full length.
            SetUIActive(true);

            Transform target = SelectTarget(_lastVisibility);

            Vector2 dir = GetScreenDirection(target);
            Vector2 arrowPos = CalculateArrowPosition(dir);
            
            MoveArrow(arrowPos);
            RotateArrow(dir);
            
            Vector2 labelPos = CalculateLabelPosition(arrowPos);
            MoveLabel(labelPos);
        }
        
        private VisibilityState GetPointsVisibility()
        {
            Vector3 vpA = cam.WorldToViewportPoint(pointA.position);
            Vector3 vpB = cam.WorldToViewportPoint(pointB.position);

            bool visibleA = IsVisible(vpA);
            bool visibleB = IsVisible(vpB);

            return new VisibilityState
            {
                PointAVisible = visibleA,
                PointBVisible = visibleB,
                BothVisible = visibleA && visibleB
            };
        }
        
        private bool IsVisible(Vector3 vp)
        {
            // z > 0 rejects points behind the camera; the strict bounds mean a point exactly on
            // the viewport border counts as hidden.
            return vp.z > 0 &&
                   vp.x > 0 && vp.x < 1 &&
                   vp.y > 0 && vp.y < 1;
        }
        
        private void SetUIActive(bool state)
        {
            arrow.gameObject.SetActive(state);
            label.gameObject.SetActive(state);
            
            // One visible point gives the find-the-other hint and none gives the general hint; the
            // text is also set when hiding, where the label is not shown.
            labelText.text = _lastVisibility.PointAVisible || _lastVisibility.PointBVisible ? "Find the other point of the measurement" : "Point your phone towards your measurement";
            
            StartCountdown(!state);
        }
        
        /// <summary>
        /// Exactly one visible: aim at the hidden one. Neither visible: aim at the one nearer the
        /// camera in world distance. Both visible never reaches here because ArrowUpdate returns
        /// first.
        /// </summary>
        private Transform SelectTarget(VisibilityState visibility)
        {
            if (!visibility.PointAVisible && visibility.PointBVisible)
                return pointA;

            if (!visibility.PointBVisible && visibility.PointAVisible)
                return pointB;
            
            return GetClosestPoint();
        }

        private Transform GetClosestPoint()
        {
            float distA = Vector3.Distance(cam.transform.position, pointA.position);
            float distB = Vector3.Distance(cam.transform.position, pointB.position);

            return distA < distB ? pointA : pointB;
        }
        
        private Vector2 GetScreenDirection(Transform target)
        {
            Vector3 vp = cam.WorldToViewportPoint(target.position);

            // Direction is measured from the viewport centre (0.5, 0.5); a target at viewport
            // (1.3, 0.5) gives (0.8, 0), normalized to (1, 0), pointing right.
            Vector2 dir = new Vector2(vp.x - 0.5f, vp.y - 0.5f);

            // Points behind the camera project mirrored through the centre, so the direction is
            // flipped to point the user the right way.
            if (vp.z < 0)
                dir *= -1;

            return dir.normalized;
        }
        
        private Vector2 CalculateArrowPosition(Vector2 dir)
        {
            Rect bounds = GetScreenBounds();

            // Ties between |x| and |y| fall to the vertical edge because the comparison is strict.
            bool isHorizontal = Mathf.Abs(dir.x) > Mathf.Abs(dir.y);

            if (IsCornerDirection(dir))
                return GetCornerPosition(dir, bounds);

            if (!isHorizontal)
                return GetVerticalEdgePosition(dir, bounds);

            return GetHorizontalEdgePosition(dir, bounds);
        }
        
        private Rect GetScreenBounds()
        {
            // GetLocalCorners fills bottom-left, top-left, top-right, bottom-right, so indices 0
            // and 2 are opposite corners.
            Vector3[] corners = new Vector3[4];
            canvasRect.GetLocalCorners(corners);

            float left = corners[0].x;
            float bottom = corners[0].y;
            float right = corners[2].x;
            float top = corners[2].y;

            return Rect.MinMaxRect(left, bottom, right, top);
        }

        private bool IsCornerDirection(Vector2 dir)
        {
            return Mathf.Abs(dir.x) > cornerThreshold && Mathf.Abs(dir.y) > cornerThreshold;
        }
        
        private Vector2 GetCornerPosition(Vector2 dir, Rect bounds)
        {
            float x = dir.x > 0 ? bounds.xMax : bounds.xMin;
            float y = dir.y > 0 ? bounds.yMax : bounds.yMin;
            return new Vector2(x, y);
        }
        
        private Vector2 GetHorizontalEdgePosition(Vector2 dir, Rect bounds)
        {
            float x = dir.x > 0 ? bounds.xMax : bounds.xMin;

            // Maps dir.y from [-1, 1] onto the edge height: bounds y from -960 to 960 and dir
            // (0.8, 0.6) give t = 0.8 and y = -960 + 0.8 * 1920 = 576 on the right edge.
            float t = Mathf.InverseLerp(-1, 1, dir.y);
            float y = Mathf.Lerp(bounds.yMin, bounds.yMax, t);

            return new Vector2(x, y);
        }

        private Vector2 GetVerticalEdgePosition(Vector2 dir, Rect bounds)
        {
            float y = dir.y > 0 ? bounds.yMax : bounds.yMin;

            // Same mapping along the top or bottom edge: dir (-0.6, -0.8) with x bounds -540 to
            // 540 gives t = 0.2 and x = -324 on the bottom edge.
            float t = Mathf.InverseLerp(-1, 1, dir.x);
            float x = Mathf.Lerp(bounds.xMin, bounds.xMax, t);

            return new Vector2(x, y);
        }
        
        private void MoveArrow(Vector2 targetPos)
        {
            // Moves only part of the way each frame; the target itself jumps at once when the edge
            // choice changes.
            arrow.anchoredPosition = Vector2.SmoothDamp(arrow.anchoredPosition, targetPos, ref _arrowVelocity, smoothTime);
        }

        private void RotateArrow(Vector2 dir)
        {
            float angle = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;
            // The -90 offset makes a graphic drawn pointing up face dir: dir (1, 0) gives angle 0
            // and a -90 degree roll, pointing right. Rotation is set directly, not damped.
            arrow.rotation = Quaternion.Euler(0, 0, angle - 90); 
        }

        private Vector2 CalculateLabelPosition(Vector2 arrowPos)
        {
            Rect bounds = GetScreenBounds();

            // These compare the undamped target, which top, bottom and corner placements set to
            // exactly yMax or yMin; with yMax 960 and offset 80 the label lands at 880, while
            // side-edge placements keep the arrow's y.
            bool isTop = Mathf.Abs(arrowPos.y - bounds.yMax) < 0.01f;
            bool isBottom = Mathf.Abs(arrowPos.y - bounds.yMin) < 0.01f;

            float y = arrowPos.y;

            if (isTop)
                y -= labelYOffset;
            else if (isBottom)
                y += labelYOffset;

            return new Vector2(labelFixedX, y);
        }
        
        private void MoveLabel(Vector2 targetPos)
        {
            label.anchoredPosition = Vector2.SmoothDamp(label.anchoredPosition, targetPos, ref _labelVelocity, smoothTime);
        }

        private void PhotoButtonCLicked()
        {
            AppStateMachine sm = AppStateMachine.Instance;
            // Uses the visibility of the last tracked frame and refuses only when neither point is
            // visible, so a photo with one point still goes through to the confirm popup.
            var visibility = _lastVisibility;

            if (!visibility.PointAVisible && !visibility.PointBVisible)
            {
                sm.Popup_ErrorMessagePopup.Display("No measurement in sight", 3.0f);
                return;
            }
            _countDowning = false;
            countDownLabel.transform.parent.gameObject.SetActive(false);
            MakePicture();
        }

        private void MakePicture()
        {
            AppStateMachine sm = AppStateMachine.Instance;
            
            // Stops tracking so ArrowUpdate no longer re-shows the arrow or restarts the countdown
            // during capture and review.
            _isLookingPoint = false;
            countDownLabel.transform.parent.gameObject.SetActive(false);
            arrow.gameObject.SetActive(false);
            label.gameObject.SetActive(false);
            // The back and photo buttons stay disabled until retry re-enables them; save does not.
            sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = false;
            sm.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = false;
            // The yellow distance group is shown only for the capture and hidden again in the
            // screenshot callback.
            sm.CustomerViewsMeasurementAR_DistanceGrp_Yellow.gameObject.SetActive(true);

            // Hides the AR mesh before capture; this class does not show it again.
            if (sm.ARManager.IsMeshVisible)
            {
                sm.ARManager.ShowMesh(false, 0.0f);
            }
            
            // Taking screenshot
            sm.StartCoroutine(RecordFrame(tex =>

            {
                sm.CustomerViewsMeasurementAR_DistanceGrp_Yellow.gameObject.SetActive(false);
                _lastPhotoTexture = tex;
                var visibility = _lastVisibility;
                // Title and message depend on whether both points were visible on the last tracked
                // frame.
                string title = visibility.BothVisible ?
                    "Measurement looks good" : 
                    "Measurement not fully visible";
                string msg = visibility.BothVisible ? 
                    "Do you confirm the image of the measurement?" : 
                    "Are you sure that you want to save this image anyway?";
                sm.CustomerViewsMeasurementAR_TakeMeasurementPopup.Display(tex,
                    OnButtonRetryPhotoClicked,
                    OnButtonSavePhotoClicked, title, msg);
            }));
        }

        /// <summary>
        /// Waiting for end of frame lets the frame render with the arrow, label and countdown
        /// hidden before the screenshot is read. It is started on the state machine, so the
        /// coroutine runs on that object rather than on this one.
        /// </summary>
        private IEnumerator RecordFrame(Action<Texture2D> callback)
        {
            yield return new WaitForEndOfFrame();
            var texture = Aldalix.ScreenshotUtility.TakeScreenshot(); 
            callback.Invoke(texture);
        }

        private void OnButtonSavePhotoClicked()
        {
            // Passes the texture kept from the last capture; tracking stays stopped until retry or
            // another Open.
            _onPhotoTaken?.Invoke(_lastPhotoTexture);
        }

        private void OnButtonRetryPhotoClicked()
        {
            // The countdown was stopped before capture, so once both points are back in view it
            // restarts from full length.
            _isLookingPoint = true;
            var sm = AppStateMachine.Instance;
            sm.CustomerViewsMeasurementAR_Canvas_MainBackButton.enabled = true;
            sm.CustomerViewsMeasurementAR_Canvas_Panel_PhotoButton.enabled = true;
        }

        private void StartCountdown(bool start)
        {
            // Acts only on a change of state, so repeated per-frame calls do not reset the timer.
            if (_countDowning == start)
                return;

            _countDowning = start;
            // Reset on both start and stop, so each start counts the full length again.
            _countDownCurrentValue = _countDownStartValue;
            countDownLabel.transform.parent.gameObject.SetActive(start);
        }
        
        private void CountDowning()
        {
            if (_countDowning == false)
                return;
            
            _countDownCurrentValue -= Time.deltaTime;
            // Shows the ceiling of the remaining time: with a 3 s start, 2.5 s left shows 3 and
            // 0.9 s left shows 1.
            countDownLabel.text = Mathf.Ceil(_countDownCurrentValue).ToString(CultureInfo.InvariantCulture);
            if (_countDownCurrentValue > 0.0f)
                return;
            _countDowning = false;
            countDownLabel.transform.parent.gameObject.SetActive(false);
            MakePicture();
        }
        #endregion
    }
}
