/*
 * Shows an error text in a popup whose panel grows with the message, and outside the editor saves
 * messages that look like exceptions or carry a stack trace as Firebase error logs. Start records
 * the panel's designed size before the base class hides the popup, so every later hide can restore
 * it. Display sets the text and resizes the panel. It then either shows the popup until the close
 * button is pressed or runs the base timed show.
 */
using Desktop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace App
{
    public class ErrorMessagePopup : Popup
    {
        public TMP_Text ErrorMessageText;

        /// <summary>
        /// When set, qualifying messages are saved as error logs, except when running in the
        /// editor.
        /// </summary>
        [SerializeField] private bool logToFirebase;
        /// <summary>
        /// When set, Display shows the popup without a timer, and only the close button hides it.
        /// </summary>
        [SerializeField] private bool closeManually;
        [SerializeField] private Button closeButton;

        [Header("Dynamic Sizing")]
        [SerializeField] private RectTransform panelRect;
        [SerializeField] private RectTransform safeAreaRect;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private RectTransform scrollContentRect;

        /// <summary>
        /// Kept free above and below the panel inside the safe area, so the panel height is at most
        /// the safe-area height minus 120.
        /// </summary>
        private const float MOBILE_EDGE_MARGIN = 60f;

        private Vector2 _defaultPanelSize;
        private float _labelVerticalPadding;

        protected new void Start()
        {
            if (closeButton)
            {
                closeButton.onClick.AddListener(OnCloseClick);
            }

            if (panelRect)
            {
                _defaultPanelSize = panelRect.sizeDelta;
                // The padding is the panel height not used by the scroll viewport (the content's
                // parent). For example, a 400 panel with a 300 viewport gives 100, which is added
                // back to the text height when resizing. This must run before base.Start, whose
                // Hide restores this size.
                _labelVerticalPadding = _defaultPanelSize.y - scrollContentRect.parent.GetComponent<RectTransform>().rect.height;
            }

            base.Start();
        }

        public void Display(string errorMessage, float displayTime = DEFAULT_POPUP_DURATION)
        {
            if (ErrorMessageText)
            {
                ErrorMessageText.text = errorMessage;
            }

            if (!Application.isEditor && logToFirebase && MayBeLoggedToFirebase(errorMessage))
            {
                var isDesktop = AppManager.instance.isDesktop;
                var userId = isDesktop ? DesktopStateMachine.Instance.AuthManager.User.Id : AppStateMachine.Instance.AuthManager.User.Id;
                var currentState = isDesktop ? DesktopStateMachine.Instance.GetCurrentState().ToString() : AppStateMachine.Instance.GetCurrentState().ToString();

                // The log write runs as a coroutine on the active state machine, so neither this
                // popup's StopAllCoroutines below nor hiding the popup cancels it.
                var errorLog = ErrorLog.CreateFromContext(errorMessage, userId, isDesktop, currentState);

                (isDesktop ? (MonoBehaviour)DesktopStateMachine.Instance : AppStateMachine.Instance).StartCoroutine(errorLog.AddOrUpdateDbWithTask());
            }

            Debug.Log(ErrorMessageText.text);

            ApplyDynamicSize(errorMessage);

            // Cancels a running timed show, so an earlier timer cannot hide this new message
            // early.
            StopAllCoroutines();

            if (closeManually)
            {
                Show();

                return;
            }

            StartCoroutine(DisplayCor(displayTime));
        }

        private void ApplyDynamicSize(string message)
        {
            if (!panelRect || !scrollRect || !scrollContentRect || !ErrorMessageText)
            {
                return;
            }

            // Rebuilds the layout first, so the label's rect width is current before the wrapped
            // height is measured.
            Canvas.ForceUpdateCanvases();

            var availableWidth = ErrorMessageText.rectTransform.rect.width;
            var preferredValues = ErrorMessageText.GetPreferredValues(message, availableWidth, 0);

            var panelMaxHeight = safeAreaRect.rect.height - (MOBILE_EDGE_MARGIN * 2);
            // Example: a text height of 250 plus padding 100 gives 350, which is raised to the
            // default 400. A text height of 1500 gives 1600, which is capped at 1080 for a 1200
            // safe area, while the content keeps 1500 so the rest scrolls.
            var requiredPanelHeight = Mathf.Clamp(preferredValues.y + _labelVerticalPadding, _defaultPanelSize.y, panelMaxHeight);

            panelRect.sizeDelta = new Vector2(panelRect.sizeDelta.x, requiredPanelHeight);
            scrollContentRect.sizeDelta = new Vector2(scrollContentRect.sizeDelta.x, preferredValues.y);

            Canvas.ForceUpdateCanvases();
            // 1 is the top of the scroll range, so long messages start at their first line.
            scrollRect.verticalNormalizedPosition = 1f;
        }

        private void RestoreDefaultSize()
        {
            if (panelRect)
            {
                panelRect.sizeDelta = _defaultPanelSize;
            }
        }

        private void OnCloseClick()
        {
            // ForceHide disables the canvas directly without calling Hide, so the size is restored
            // here explicitly.
            RestoreDefaultSize();
            ForceHide();
        }

        protected override void Hide()
        {
            base.Hide();
            RestoreDefaultSize();
        }

        private bool MayBeLoggedToFirebase(string errorMessage) => ErrorParseUtility.LooksLikeException(errorMessage) || ErrorParseUtility.HasStackTrace(errorMessage);
    }
}
