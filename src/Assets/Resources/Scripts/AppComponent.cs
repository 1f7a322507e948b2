using UnityEngine;

namespace App
{
    /// <summary>
    /// AppComponent a derived class of MonoBehavior that provides several virtual inherited Unity functions that
    /// are manually sorted in an order that we believe is the most appropriate. This way, when we update members in the Inspector,
    /// we don't encounter conflict in the Git version
    /// System. Thus, it is highly recommended to inherit this class instead of MonoBehavior.
    /// </summary>
    public abstract class AppComponent : MonoBehaviour
    {
        void DoNothing1()
        {
        }

        void DoNothing2()
        {
        }

        void DoNothing3()
        {
        }


        protected void Reset()
        {
        }


        protected void Awake()
        {
        }
        
        protected float[] eventsColorT = new float[100];

        protected virtual void Start()
        {
            LateStart(1);
        }

        /// <summary>
        /// Instead of calling the Start function, this LateStart function may be used to do something in the middle
        /// of the initialization. Sometimes, we need particular aspects of the other scripts to be initailized first
        /// before using the current one safely. This will avoid any NullReferenceException
        /// </summary>
        /// <param name="millisecondsDelay">The amount of milliseconds to wait and delay the LateStart function.</param>
        protected virtual async void LateStart(int millisecondsDelay)
        {
            await System.Threading.Tasks.Task.CompletedTask;
        }

        protected Color GetEventColor(int colorIdx)
        {
            eventsColorT[colorIdx] += 0.03f;
            eventsColorT[colorIdx] = Mathf.Clamp01(eventsColorT[colorIdx]);
            return new Color(1, eventsColorT[colorIdx], eventsColorT[colorIdx]);
        }

        protected void ResetEventColor(int colorIdx)
        {
            eventsColorT[colorIdx] = 0;
        }

        public static string GetOutputEventName(string className, string suffix)
        {
            return $"{className}/{suffix}";
        }
    } 
}
