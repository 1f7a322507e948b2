// Stand-in for Lean Touch's components (Lean.Touch: LeanTwistRotateAxis, LeanPinchScale, LeanMultiUpdate): each Update reads its filtered fingers and acts.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace Lean.Touch
{
    // Turns the object around Axis as the fingers twist.
    public class LeanTwistRotateAxis : MonoBehaviour
    {
        public LeanFingerFilter Use = new LeanFingerFilter(true);
        public Vector3 Axis = Vector3.down;
        public float Sensitivity = 1.0f;

        protected virtual void Update()
        {
            var fingers = Use.UpdateAndGetFingers();
            var degrees = LeanGesture.GetTwistDegrees(fingers) * Sensitivity;
            if (degrees != 0f) transform.Rotate(Axis, degrees);
        }
    }

    // Scales the object as the fingers pinch.
    public class LeanPinchScale : MonoBehaviour
    {
        public LeanFingerFilter Use = new LeanFingerFilter(true);
        public float Sensitivity = 1.0f;

        protected virtual void Update()
        {
            var fingers = Use.UpdateAndGetFingers();
            var scale = LeanGesture.GetPinchScale(fingers);
            // This stub only multiplies localScale about the object's pivot; Lean Touch's
            // LeanPinchScale can also scale relative to the pinch centre, which moves the object's
            // position as well.
            if (scale != 1f) transform.localScale *= Mathf.Pow(scale, Sensitivity);
        }
    }

    // Reports the fingers' movement each frame they are down.
    public class LeanMultiUpdate : MonoBehaviour
    {
        public enum CoordinateType { ScaledPixels, ScreenPixels, ScreenPercentage }

        [System.Serializable] public class LeanFingerListEvent : UnityEvent<List<LeanFinger>> { }
        [System.Serializable] public class Vector2Event : UnityEvent<Vector2> { }
        [System.Serializable] public class FloatEvent : UnityEvent<float> { }

        public LeanFingerFilter Use = new LeanFingerFilter(true);
        public CoordinateType Coordinate;
        public float Multiplier = 1.0f;

        [SerializeField] private LeanFingerListEvent onFingers = new LeanFingerListEvent();
        [SerializeField] private Vector2Event onDelta = new Vector2Event();
        [SerializeField] private FloatEvent onDistance = new FloatEvent();

        public FloatEvent OnDistance => onDistance;

        protected virtual void Update()
        {
            var fingers = Use.UpdateAndGetFingers();
            if (fingers.Count == 0) return;
            onFingers.Invoke(fingers);
            var delta = LeanGesture.GetScreenDelta(fingers);
            if (Coordinate == CoordinateType.ScaledPixels) delta *= LeanTouch.ScalingFactor;
            else if (Coordinate == CoordinateType.ScreenPercentage) delta *= LeanTouch.ScreenFactor;
            delta *= Multiplier;
            onDelta.Invoke(delta);
            onDistance.Invoke(delta.magnitude);
        }
    }
}
