/*
 * Base with empty Reset and Awake hooks; Start calls the virtual LateStart with 1, whose default
 * body ignores the delay and does nothing.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace Aldalix.UICollection
{
    public abstract class UICollectionMonoBehaviour : MonoBehaviour
    {
        protected void Reset() { }
        protected void Awake() { }
        protected void Start() { LateStart(1); }
        protected virtual async void LateStart(int millisecondsDelay) { await Task.CompletedTask; }
    }
}
