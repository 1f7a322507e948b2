// Stand-in for Lean Touch (Lean.Touch, Carlos Wilkes): fingers read from UnityEngine.Input each frame, finger filters and the gesture maths.
using System.Collections.Generic;
using UnityEngine;

namespace Lean.Touch
{
    public class LeanFinger
    {
        public int Index;
        public float Age;
        /// <summary>
        /// StartedOverGui is never set true in this stub, so ignoring fingers that started over GUI
        /// filters nothing, where Lean Touch marks fingers that began over UI.
        /// </summary>
        public bool Set, LastSet, StartedOverGui;
        public Vector2 StartScreenPosition, LastScreenPosition, ScreenPosition;

        public bool Down => Set && !LastSet;
        public bool Up => !Set && LastSet;
    }

    public class LeanTouch : MonoBehaviour
    {
        public static List<LeanFinger> Fingers = new List<LeanFinger>();
        public static System.Action<LeanFinger> OnFingerDown, OnFingerUpdate, OnFingerUp;
        public static System.Action<List<LeanFinger>> OnGesture;

        static int updatedFrame = -1;

        public static float ScalingFactor => Screen.dpi <= 0 ? 1f : 200f / Screen.dpi;
        public static float ScreenFactor => 1f / Mathf.Max(1, Mathf.Min(Screen.width, Screen.height));

        // Brings Fingers up to this frame's touches (or the left mouse button), once per frame.
        public static void UpdateFingers()
        {
            if (updatedFrame == Time.frameCount) return;
            updatedFrame = Time.frameCount;
            Fingers.RemoveAll(f => !f.Set);
            foreach (var f in Fingers) { f.LastSet = f.Set; f.LastScreenPosition = f.ScreenPosition; f.Set = false; }

            for (int i = 0; i < Input.touchCount; i++)
            {
                var t = Input.GetTouch(i);
                if (t.phase != TouchPhase.Ended && t.phase != TouchPhase.Canceled) Press(t.fingerId, t.position);
            }
            if (Input.touchCount == 0 && Input.mousePresent && Input.GetMouseButton(0)) Press(-1, Input.mousePosition);

            var gesture = new List<LeanFinger>();
            foreach (var f in Fingers)
            {
                if (f.Down) OnFingerDown?.Invoke(f);
                if (f.Set) { f.Age += Time.deltaTime; OnFingerUpdate?.Invoke(f); gesture.Add(f); }
                if (f.Up) OnFingerUp?.Invoke(f);
            }
            if (gesture.Count > 0) OnGesture?.Invoke(gesture);
        }

        static void Press(int index, Vector2 position)
        {
            var f = Fingers.Find(x => x.Index == index);
            if (f == null)
            {
                f = new LeanFinger { Index = index, StartScreenPosition = position, LastScreenPosition = position };
                Fingers.Add(f);
            }
            f.Set = true;
            f.ScreenPosition = position;
        }

        /// <summary>
        /// ignoreIfOverGui has no effect here, whereas Lean Touch drops fingers that are currently
        /// over GUI when it is true.
        /// </summary>
        public static List<LeanFinger> GetFingers(bool ignoreIfStartedOverGui, bool ignoreIfOverGui, int requiredFingerCount = 0)
        {
            UpdateFingers();
            var list = Fingers.FindAll(f => f.Set && !(ignoreIfStartedOverGui && f.StartedOverGui));
            if (requiredFingerCount > 0 && list.Count != requiredFingerCount) list.Clear();
            return list;
        }

        void Update() => UpdateFingers();
    }

    [System.Serializable]
    public class LeanFingerFilter
    {
        public enum FilterType { AllFingers, ManuallyAddedFingers }

        public FilterType Filter;
        public bool IgnoreStartedOverGui = true;
        public bool IgnoreIsOverGui;
        public int RequiredFingerCount;

        readonly List<LeanFinger> manual = new List<LeanFinger>();

        public LeanFingerFilter(bool ignoreStartedOverGui) { IgnoreStartedOverGui = ignoreStartedOverGui; }


        public List<LeanFinger> UpdateAndGetFingers()
        {
            List<LeanFinger> list;
            if (Filter == FilterType.AllFingers) list = LeanTouch.GetFingers(IgnoreStartedOverGui, IgnoreIsOverGui);
            else { LeanTouch.UpdateFingers(); manual.RemoveAll(f => !f.Set); list = new List<LeanFinger>(manual); }
            if (RequiredFingerCount > 0 && list.Count != RequiredFingerCount) list.Clear();
            return list;
        }
    }

    public static class LeanGesture
    {
        public static Vector2 GetScreenCenter(List<LeanFinger> fingers) => Center(fingers, f => f.ScreenPosition);
        public static Vector2 GetLastScreenCenter(List<LeanFinger> fingers) => Center(fingers, f => f.LastScreenPosition);
        public static Vector2 GetScreenDelta(List<LeanFinger> fingers) => GetScreenCenter(fingers) - GetLastScreenCenter(fingers);

        static Vector2 Center(List<LeanFinger> fingers, System.Func<LeanFinger, Vector2> pos)
        {
            var sum = Vector2.zero;
            foreach (var f in fingers) sum += pos(f);
            return fingers.Count > 0 ? sum / fingers.Count : sum;
        }

        // How far the fingers turned around their centre since the last frame, in degrees (clockwise positive).
        public static float GetTwistDegrees(List<LeanFinger> fingers)
        {
            if (fingers.Count < 2) return 0f;
            Vector2 center = GetScreenCenter(fingers), lastCenter = GetLastScreenCenter(fingers);
            float total = 0f;
            foreach (var f in fingers)
            {
                var a = f.LastScreenPosition - lastCenter;
                var b = f.ScreenPosition - center;
                if (a.sqrMagnitude > 0f && b.sqrMagnitude > 0f)
                    total += Mathf.DeltaAngle(Mathf.Atan2(b.y, b.x) * Mathf.Rad2Deg, Mathf.Atan2(a.y, a.x) * Mathf.Rad2Deg);
            }
            return total / fingers.Count;
        }

        // The ratio of the fingers' spread now to their spread last frame (below 1 = pinching in).
        public static float GetPinchScale(List<LeanFinger> fingers)
        {
            if (fingers.Count < 2) return 1f;
            Vector2 center = GetScreenCenter(fingers), lastCenter = GetLastScreenCenter(fingers);
            float now = 0f, last = 0f;
            foreach (var f in fingers) { now += Vector2.Distance(f.ScreenPosition, center); last += Vector2.Distance(f.LastScreenPosition, lastCenter); }
            return last > 0f ? now / last : 1f;
        }
    }
}
