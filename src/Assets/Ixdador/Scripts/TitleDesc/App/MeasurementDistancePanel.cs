/*
 * Keeps a distance label beside a measured line each frame: it sits at the line's midpoint, copies
 * the camera rotation, shrinks with distance to stay within a share of screen height, and is
 * offset so it neither covers the two endpoint markers nor leaves the screen. Offsets are 2D
 * coordinates along the camera's right and up axes in a plane through the midpoint, onto which the
 * markers are projected. Axis, side and shifted state persist between frames to resist flipping.
 */
using UnityEngine;
using TMPro;

namespace App
{
    public class MeasurementDistancePanel : MonoBehaviour
    {
        [Header("References")]
        public Camera cam;
        public TextMeshPro label;
        public SpriteRenderer background;

        [Header("Size")]
        public float textPadding = 0.03f,
            maxScreenHeight = 0.06f;

        [Header("Placement")]
        public float padding = 0.01f,
            releaseMargin = 0.02f,
            axisSwitchRatio = 1.25f,
            screenEdgeOffset = 0.03f;

        [Header("Movement")]
        public float smoothTime = 0.12f;

        Vector3 _lineStart,
            _lineEnd,
            _startPoint,
            _endPoint;
        float _pointRadius;

        /// <summary>
        /// _preferRight and _shiftRight mean an offset along the camera's right axis when true and
        /// its up axis when false; _shiftSign is the direction on that axis.
        /// </summary>
        bool _hasMeasurement,
            _hasPoints,
            _preferRight,
            _shiftRight,
            _isShifted = false,
            _snap;
        int _shiftSign = 1;
        Vector2 _offset,
            _offsetVelocity;

        void OnEnable()
        {
            _snap = true;
            UpdatePlacement();
        }

        void LateUpdate()
        {
            UpdatePlacement();
            // Cleared afterwards, so a snap requested on enable or by SelectPlacement lasts one
            // frame.
            _snap = false;
        }

        public void SetMeasurement(Vector3 lineStart, Vector3 lineEnd, float inches)
        {
            _lineStart = lineStart;
            _lineEnd = lineEnd;
            _hasMeasurement = true;

            label.text = $"{inches:F2} inch.";

            // Text width plus textPadding on each side, divided by the background's x scale into
            // its local size; e.g. width 0.2, padding 0.03 and scale 2 give 0.13.
            float labelWidth = label.GetPreferredValues(label.text).x * label.transform.localScale.x;

            background.size = new Vector2(
                (labelWidth + textPadding * 2f) / background.transform.localScale.x,
                background.size.y);
        }

        public void SetPoints(Vector3 startPoint, Vector3 endPoint, float radius)
        {
            _startPoint = startPoint;
            _endPoint = endPoint;
            _pointRadius = radius;
            _hasPoints = true;
        }

        void UpdatePlacement()
        {
            if (!_hasMeasurement) return;

            Transform camTransform = cam.transform;
            Vector3 anchor = (_lineStart + _lineEnd) * 0.5f;
            float depth = Vector3.Dot(anchor - camTransform.position, camTransform.forward);

            transform.rotation = camTransform.rotation;

            // Nothing at or behind the near plane can be projected, so the label sits on the
            // midpoint and scale and offset are left as they were.
            if (depth <= cam.nearClipPlane)
            {
                transform.position = anchor;
                return;
            }

            float scale = CalculateScale(depth);
            transform.localScale = new Vector3(scale, scale, scale);

            Vector2 target = CalculateTargetOffset(camTransform, anchor, depth, scale);
            MoveOffset(target);

            transform.position = anchor + camTransform.right * _offset.x + camTransform.up * _offset.y;
        }

        float CalculateScale(float depth)
        {
            // For a perspective camera m11 is the cotangent of half the vertical field of view, so
            // this is the visible height at that depth; 60° at depth 1 gives about 1.155.
            float viewHeight = 2f * depth / cam.projectionMatrix.m11;
            float height = background.size.y * background.transform.localScale.y * transform.parent.lossyScale.y;

            // Capped at 1 so the label only shrinks; continuing, a background 0.1 tall with
            // maxScreenHeight 0.06 gets 0.06 × 1.155 / 0.1 ≈ 0.69.
            return Mathf.Min(1f, maxScreenHeight * viewHeight / height);
        }

        Vector2 CalculateTargetOffset(Transform camTransform, Vector3 anchor, float depth, float scale)
        {
            // The preferred axis follows the line's projected direction only when both ends are in
            // front of the near plane.
            if (TryProject(camTransform, anchor, depth, _lineStart, out Vector2 p0, out _) &&
                TryProject(camTransform, anchor, depth, _lineEnd, out Vector2 p1, out _))
            {
                UpdatePreferredAxis(p1 - p0);
            }

            // With a marker missing or off screen no avoidance is tried: state resets and the
            // label sits on the midpoint.
            if (!_hasPoints || !IsOnScreen(_startPoint) || !IsOnScreen(_endPoint))
            {
                _isShifted = false;
                _shiftRight = _preferRight;
                _shiftSign = 1;

                return Vector2.zero;
            }

            Vector3 size = background.transform.lossyScale;
            var context = new PlacementContext
            {
                StartPoint = ProjectPoint(camTransform, anchor, depth, _startPoint),
                EndPoint = ProjectPoint(camTransform, anchor, depth, _endPoint),
                HalfSize = new Vector2(background.size.x * size.x, background.size.y * size.y) * 0.5f,
                Margin = (_isShifted ? padding + releaseMargin : padding) * scale,
                Bounds = GetScreenBounds(camTransform, anchor, depth),
                Tolerance = _isShifted ? releaseMargin * scale : 0f
            };

            // Any overlap at the centre yields a positive shift, so zero means the centred label
            // clears both markers and just needs keeping on screen.
            if (CalculateShift(_preferRight, 1, context) <= 0f)
            {
                _isShifted = false;
                _shiftRight = _preferRight;
                _shiftSign = 1;

                return PushIntoScreen(Vector2.zero, context);
            }

            bool oppositeRight = !_preferRight;

            // Tried in order: preferred axis forwards, then backwards, then the other axis
            // forwards and backwards; the first that fits wins.
            if (TryPlace(_preferRight, 1, context, out Vector2 target) ||
                TryPlace(_preferRight, -1, context, out target) ||
                TryPlace(oppositeRight, 1, context, out target) ||
                TryPlace(oppositeRight, -1, context, out target))
            {
                _isShifted = true;

                return target;
            }

            // If none fits, the preferred forward placement is used anyway, pushed on screen as
            // far as the markers allow.
            target = Place(_preferRight, 1, context);
            SelectPlacement(_preferRight, 1);
            _isShifted = true;

            return target;
        }

        bool IsOnScreen(Vector3 worldPoint)
        {
            Vector3 viewport = cam.WorldToViewportPoint(worldPoint);

            return viewport.z > 0f &&
                viewport.x > 0f && viewport.x < 1f &&
                viewport.y > 0f && viewport.y < 1f;
        }

        bool TryPlace(bool right, int sign, PlacementContext context, out Vector2 offset)
        {
            offset = Place(right, sign, context);

            // Only the placement already in use gets the tolerance, so it is kept until it
            // overhangs the bounds by more than releaseMargin × scale.
            bool keepCurrent = right == _shiftRight && sign == _shiftSign;

            if (!FitsOnScreen(offset, context.HalfSize, context.Bounds, keepCurrent ? context.Tolerance : 0f))
            {
                return false;
            }

            SelectPlacement(right, sign);

            return true;
        }

        Vector2 Place(bool right, int sign, PlacementContext context)
        {
            // CalculateShift returns a distance in sign-flipped coordinates; multiplying by sign
            // makes it a signed offset on the chosen axis.
            float shift = CalculateShift(right, sign, context) * sign;
            Vector2 target = right ? new Vector2(shift, 0f) : new Vector2(0f, shift);

            return PushIntoScreen(target, context);
        }

        void SelectPlacement(bool right, int sign)
        {
            // Changing side or axis while shifted snaps, so the label jumps instead of easing
            // across the line and its markers.
            if (_isShifted && (right != _shiftRight || sign != _shiftSign))
            {
                _snap = true;
            }

            _shiftRight = right;
            _shiftSign = sign;
        }

        PlanePoint ProjectPoint(Transform camTransform, Vector3 anchor, float depth, Vector3 worldPoint)
        {
            bool visible = TryProject(camTransform, anchor, depth, worldPoint, out Vector2 planePoint, out float scale);

            return new PlanePoint
            {
                Visible = visible,
                Position = planePoint,
                Radius = _pointRadius * scale
            };
        }

        float CalculateShift(bool right, int sign, PlacementContext context)
        {
            float shift = 0f;

            // Clearing one marker can push the panel onto the other and shift only grows, so a
            // second pass catches a marker passed in the first; it stops early once nothing
            // overlaps.
            for (int i = 0; i < 2; i++)
            {
                bool found = false;

                if (context.StartPoint.Visible)
                {
                    found |= TryClearPoint(context.StartPoint, right, sign, context, ref shift);
                }

                if (context.EndPoint.Visible)
                {
                    found |= TryClearPoint(context.EndPoint, right, sign, context, ref shift);
                }

                if (!found) break;
            }

            return shift;
        }

        bool TryClearPoint(PlanePoint point, bool right, int sign, PlacementContext context, ref float shift)
        {
            float along = (right ? point.Position.x : point.Position.y) * sign;
            float across = right ? point.Position.y : point.Position.x;

            float alongSpace = right ? context.HalfSize.x : context.HalfSize.y;
            float acrossSpace = right ? context.HalfSize.y : context.HalfSize.x;

            float safeDistance = point.Radius + context.Margin;

            // No overlap if the marker is far enough across the axis, or the panel already lies
            // wholly before or after it along the axis.
            if (Mathf.Abs(across) >= acrossSpace + safeDistance ||
                shift <= along - alongSpace - safeDistance ||
                shift >= along + alongSpace + safeDistance)
            {
                return false;
            }

            // Otherwise the panel moves just past the marker; e.g. marker at along 0.05,
            // alongSpace 0.04 and safeDistance 0.02 set shift to 0.11.
            shift = along + alongSpace + safeDistance;

            return true;
        }

        Rect GetScreenBounds(Transform camTransform, Vector3 anchor, float depth)
        {
            float marginX = screenEdgeOffset;
            // Scaling the viewport inset by aspect for y makes the vertical inset the same pixel
            // count as the horizontal one.
            float marginY = screenEdgeOffset * cam.aspect;

            // Inset viewport corners at the label's depth, relative to the midpoint and projected
            // on right and up, bound the allowed region in plane coordinates.
            Vector3 min = cam.ViewportToWorldPoint(new Vector3(marginX, marginY, depth)) - anchor;
            Vector3 max = cam.ViewportToWorldPoint(new Vector3(1f - marginX, 1f - marginY, depth)) - anchor;

            return Rect.MinMaxRect(
                Vector3.Dot(min, camTransform.right),
                Vector3.Dot(min, camTransform.up),
                Vector3.Dot(max, camTransform.right),
                Vector3.Dot(max, camTransform.up));
        }

        bool FitsOnScreen(Vector2 offset, Vector2 halfSize, Rect bounds, float tolerance)
        {
            return offset.x - halfSize.x >= bounds.xMin - tolerance &&
                offset.x + halfSize.x <= bounds.xMax + tolerance &&
                offset.y - halfSize.y >= bounds.yMin - tolerance &&
                offset.y + halfSize.y <= bounds.yMax + tolerance;
        }

        Vector2 PushIntoScreen(Vector2 offset, PlacementContext context)
        {
            offset.x = PushIntoScreen(offset, 0, context);
            offset.y = PushIntoScreen(offset, 1, context);

            return offset;
        }

        float PushIntoScreen(Vector2 offset, int axis, PlacementContext context)
        {
            float current = offset[axis];
            float min = context.Bounds.min[axis] + context.HalfSize[axis];
            float max = context.Bounds.max[axis] - context.HalfSize[axis];

            if (min > max)
            {
                return current;
            }

            float target = Mathf.Clamp(current, min, max);

            if (Mathf.Approximately(target, current))
            {
                return current;
            }

            // The clamp is shortened so the move stops before a marker, even if the label then
            // stays partly off screen.
            target = LimitMoveByPoint(context.StartPoint, axis, offset, target, context);
            target = LimitMoveByPoint(context.EndPoint, axis, offset, target, context);

            return target;
        }

        float LimitMoveByPoint(PlanePoint point, int axis, Vector2 offset, float target, PlacementContext context)
        {
            if (!point.Visible)
            {
                return target;
            }

            int other = 1 - axis;
            float safeDistance = point.Radius + context.Margin;

            if (Mathf.Abs(offset[other] - point.Position[other]) >= context.HalfSize[other] + safeDistance)
            {
                return target;
            }

            float current = offset[axis];
            float pointMin = point.Position[axis] - context.HalfSize[axis] - safeDistance;
            float pointMax = point.Position[axis] + context.HalfSize[axis] + safeDistance;

            // Only a marker still ahead in the direction of travel limits the move; one behind or
            // overlapping is ignored.
            if (target > current)
            {
                return pointMin >= current ? Mathf.Min(target, pointMin) : target;
            }

            return pointMax <= current ? Mathf.Max(target, pointMax) : target;
        }

        bool TryProject(Transform camTransform, Vector3 anchor, float depth, Vector3 worldPoint, out Vector2 planePoint,
            out float scale)
        {
            Vector3 toPoint = worldPoint - camTransform.position;
            float pointDepth = Vector3.Dot(toPoint, camTransform.forward);

            if (pointDepth <= cam.nearClipPlane)
            {
                planePoint = Vector2.zero;
                scale = 0f;

                return false;
            }

            // The camera-to-point ray is scaled to reach the label's depth; a point at depth 2
            // with the label at depth 1 gives 0.5.
            scale = depth / pointDepth;

            Vector3 projected = camTransform.position + toPoint * scale - anchor;
            planePoint = new Vector2(Vector3.Dot(projected, camTransform.right),
                Vector3.Dot(projected, camTransform.up));

            return true;
        }

        void UpdatePreferredAxis(Vector2 lineDirection)
        {
            float horizontal = Mathf.Abs(lineDirection.x);
            float vertical = Mathf.Abs(lineDirection.y);

            if (_preferRight)
            {
                if (horizontal > vertical * axisSwitchRatio)
                    _preferRight = false;
            }
            else
            {
                if (vertical > horizontal * axisSwitchRatio)
                    _preferRight = true;
            }
        }

        void MoveOffset(Vector2 target)
        {
            // A non-positive smoothTime also jumps straight to the target; velocity is zeroed so
            // the next eased move starts from rest.
            if (_snap || smoothTime <= 0f)
            {
                _offset = target;
                _offsetVelocity = Vector2.zero;

                return;
            }

            _offset = Vector2.SmoothDamp(_offset, target, ref _offsetVelocity, smoothTime);
        }

        struct PlacementContext
        {
            public PlanePoint StartPoint;
            public PlanePoint EndPoint;
            public Vector2 HalfSize;
            public float Margin;
            public Rect Bounds;
            public float Tolerance;
        }

        struct PlanePoint
        {
            /// <summary>
            /// False for a point at or behind the near plane; such markers are skipped by the
            /// overlap and push checks.
            /// </summary>
            public bool Visible;
            public Vector2 Position;
            public float Radius;
        }
    }
}
