// Stand-in for TMPro.TMP_InputField (TextMeshPro): keeps the text and fires the events when TMP does:
// setting text fires onValueChanged when it changes (cut to characterLimit), SetTextWithoutNotify does
// not; selecting fires onSelect, ending the edit onEndEdit, Enter onSubmit, losing the selection
// onDeselect; enabled, it makes its caret. Type() is what a tap and the on-screen keyboard do (the
// Player's console calls it).
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField, HideInInspector] protected TMP_Text m_TextComponent;
        [SerializeField, HideInInspector] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [SerializeField] ContentType m_ContentType;
        [SerializeField] InputType m_InputType;
        [SerializeField] CharacterValidation m_CharacterValidation;
        [SerializeField] LineType m_LineType;
        [SerializeField] TouchScreenKeyboardType m_KeyboardType;
        [SerializeField] bool m_ReadOnly;
        [SerializeField] bool m_RichText = true;
        [SerializeField] char m_AsteriskChar = '*';
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        [SerializeField] SubmitEvent m_OnSubmit = new SubmitEvent();
        [SerializeField] SelectionEvent m_OnSelect = new SelectionEvent();
        [SerializeField] SelectionEvent m_OnDeselect = new SelectionEvent();
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [NonSerialized] bool m_AllowInput, m_ShouldActivateNextUpdate;
        [NonSerialized] int m_CaretPosition;
        [NonSerialized] RectTransform caretRectTrans;

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); if (m_CharacterLimit > 0 && m_Text.Length > m_CharacterLimit) text = m_Text.Substring(0, m_CharacterLimit); } }
        public bool readOnly { get => m_ReadOnly; set => m_ReadOnly = value; }
        /// <summary>
        /// richText only stores the flag in this stub, while TMP_InputField's setter also passes it
        /// on to the text component's richText.
        /// </summary>
        public bool richText { get => m_RichText; set => m_RichText = value; }
        public char asteriskChar { get => m_AsteriskChar; set { m_AsteriskChar = value; UpdateLabel(); } }
        public bool multiLine => m_LineType != LineType.SingleLine;
        public bool isFocused => m_AllowInput;
        public OnValidateInput onValidateInput { get; set; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public SelectionEvent onSelect { get => m_OnSelect; set => m_OnSelect = value; }
        public SelectionEvent onDeselect { get => m_OnDeselect; set => m_OnDeselect = value; }
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                switch (value)
                {
                    case ContentType.Standard: Set(LineKeep, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                    case ContentType.Autocorrected: Set(LineKeep, InputType.AutoCorrect, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                    case ContentType.IntegerNumber: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumberPad, CharacterValidation.Integer); break;
                    case ContentType.DecimalNumber: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.NumbersAndPunctuation, CharacterValidation.Decimal); break;
                    case ContentType.Alphanumeric: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.ASCIICapable, CharacterValidation.Alphanumeric); break;
                    case ContentType.Name: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.Default, CharacterValidation.Name); break;
                    case ContentType.EmailAddress: Set(LineType.SingleLine, InputType.Standard, TouchScreenKeyboardType.EmailAddress, CharacterValidation.EmailAddress); break;
                    case ContentType.Password: Set(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.Default, CharacterValidation.None); break;
                    case ContentType.Pin: Set(LineType.SingleLine, InputType.Password, TouchScreenKeyboardType.NumberPad, CharacterValidation.Digit); break;
                }
                UpdateLabel();
            }
        }

        LineType LineKeep => m_LineType;
        void Set(LineType line, InputType input, TouchScreenKeyboardType keyboard, CharacterValidation validation)
        {
            m_LineType = line; m_InputType = input; m_KeyboardType = keyboard; m_CharacterValidation = validation;
        }

        public string text { get => m_Text; set => SetText(value, true); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected void SetText(string value, bool sendCallback = true)
        {
            if (text == value) return;
            value = (value ?? "").Replace("\0", string.Empty);
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (m_CaretPosition > m_Text.Length) m_CaretPosition = m_Text.Length;
            if (sendCallback) m_OnValueChanged.Invoke(m_Text);
            UpdateLabel();
        }

        // The shown text: the text component gets the text (asterisks for a password); the placeholder shows when empty.
        void UpdateLabel()
        {
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            if (m_TextComponent != null)
                m_TextComponent.text = m_InputType == InputType.Password ? new string(m_AsteriskChar, m_Text.Length) : m_Text;
        }


        // As TMP does, the caret is an object made at run time: "Caret", the first child of the text component's parent (the text area).
        protected virtual void OnEnable()
        {
            if (caretRectTrans == null && m_TextComponent != null)
            {
                caretRectTrans = (RectTransform)new GameObject("Caret").transform;
                caretRectTrans.SetParent(m_TextComponent.transform.parent, false);
                caretRectTrans.SetSiblingIndex(0);
            }
            UpdateLabel();
        }
        protected virtual void OnDisable() { if (m_AllowInput) DeactivateInputField(); }


        protected virtual void LateUpdate()
        {
            if (!m_ShouldActivateNextUpdate) return;
            m_ShouldActivateNextUpdate = false;
            Activate();
        }

        void Activate()
        {
            if (m_AllowInput) return;
            m_AllowInput = true;
            m_CaretPosition = m_Text.Length;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject) es.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_AllowInput) return;
            m_AllowInput = false;
            m_ShouldActivateNextUpdate = false;
            UpdateLabel();
            if (IsInteractable()) m_OnEndEdit.Invoke(m_Text);
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            m_OnSelect.Invoke(m_Text);
            Activate();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            m_OnDeselect.Invoke(m_Text);
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) m_ShouldActivateNextUpdate = true;
            m_OnSubmit.Invoke(m_Text);
        }

        // A tap on the field, then typing `input` in place of its text (each character checked as the
        // field's validation and onValidateInput check typed characters), then Enter or closing the
        // keyboard: onSelect, onValueChanged, (onSubmit,) onEndEdit. The field stays selected.
        public void Type(string input, bool submit = false)
        {
            if (!IsActive() || !IsInteractable() || m_ReadOnly) return;
            Select();
            Activate();
            var sb = new StringBuilder();
            foreach (var c in input ?? "")
            {
                if (m_CharacterLimit > 0 && sb.Length >= m_CharacterLimit) break;
                if (!multiLine && (c == '\n' || c == '\r')) continue;
                char v = onValidateInput != null ? onValidateInput(sb.ToString(), sb.Length, c) : Validate(sb.ToString(), sb.Length, c);
                if (v != '\0') sb.Append(v);
            }
            text = sb.ToString();
            m_CaretPosition = m_Text.Length;
            if (submit) m_OnSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        protected char Validate(string text, int pos, char ch)
        {
            switch (m_CharacterValidation)
            {
                case CharacterValidation.Digit: return char.IsDigit(ch) ? ch : '\0';
                case CharacterValidation.Integer:
                    return char.IsDigit(ch) || (ch == '-' && pos == 0 && !text.Contains("-")) ? ch : '\0';
                case CharacterValidation.Decimal:
                    if (char.IsDigit(ch) || (ch == '-' && pos == 0 && !text.Contains("-"))) return ch;
                    return (ch == '.' || ch == ',') && !text.Contains(".") && !text.Contains(",") ? ch : '\0';
                case CharacterValidation.Alphanumeric: return char.IsLetterOrDigit(ch) && ch < 128 ? ch : '\0';
                case CharacterValidation.Name:
                    if (char.IsLetter(ch)) return pos == 0 || text[pos - 1] == ' ' ? char.ToUpper(ch) : char.ToLower(ch);
                    return (ch == ' ' || ch == '\'' || ch == '-') && pos > 0 && text[pos - 1] != ch ? ch : '\0';
                case CharacterValidation.EmailAddress:
                    if (char.IsLetterOrDigit(ch) && ch < 128) return ch;
                    if (ch == '@') return text.Contains("@") ? '\0' : ch;
                    if ("!#$%&'*+-/=?^_`{|}~".IndexOf(ch) >= 0) return ch;
                    return ch == '.' && (pos == 0 || text[pos - 1] != '.') ? ch : '\0';
                default: return ch;
            }
        }
    }
}
