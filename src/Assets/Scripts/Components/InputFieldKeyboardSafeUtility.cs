using System;
using UnityEngine;
using UnityEngine.Events;

namespace Aldalix
{
    // Tells when the on-screen keyboard opens or closes, so that the input field's view can stay above it
    public class InputFieldKeyboardSafeUtility : MonoBehaviour
    {
        [Serializable] public class KeyboardStateChangedEvent : UnityEvent<bool> { }

        public KeyboardStateChangedEvent OnKeyboardStateChanged = new KeyboardStateChangedEvent();

        private bool _isKeyboardVisible;

        private void Update()
        {
            if (TouchScreenKeyboard.visible == _isKeyboardVisible)
                return;

            _isKeyboardVisible = TouchScreenKeyboard.visible;
            OnKeyboardStateChanged.Invoke(_isKeyboardVisible);
        }
    }
}
