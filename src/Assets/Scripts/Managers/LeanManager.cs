/*
 * Exposes one Lean Touch LeanMultiUpdate reference as an app component.
 */
using Lean.Touch;

namespace App
{
    public class LeanManager : AppComponent
    {
        public LeanMultiUpdate leanMultiUpdate;
    }
}
