// Stand-in for TextMeshPro: the input field holds its text and settings, raises its events and takes typed text through the game's calls and, while focused, from the person's keyboard.
using System;
using Rewired;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom,
        }

        public enum InputType
        {
            Standard,
            AutoCorrect,
            Password,
        }

        public enum CharacterValidation
        {
            None,
            Digit,
            Integer,
            Decimal,
            Alphanumeric,
            Name,
            Regex,
            EmailAddress,
            CustomValidator,
        }

        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline,
        }

        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = string.Empty;

        private bool m_ShouldActivateNextUpdate;
        private bool m_HasFocus;
        private string m_OriginalText = string.Empty;
        private int m_FocusFrame = -1;

        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public OnValidateInput onValidateInput;

        public TMP_Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public TouchScreenKeyboardType keyboardType { get; set; }
        public TouchScreenKeyboard touchScreenKeyboard => null;
        public bool shouldActivateOnSelect { get; set; } = true;
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool onFocusSelectAll { get; set; } = true;
        public char asteriskChar { get; set; } = '*';
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; }
        public int caretPosition { get; set; }
        public int stringPosition { get { return caretPosition; } set { caretPosition = value; } }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public int selectionStringAnchorPosition { get { return selectionAnchorPosition; } set { selectionAnchorPosition = value; } }
        public int selectionStringFocusPosition { get { return selectionFocusPosition; } set { selectionFocusPosition = value; } }
        public bool isFocused => m_HasFocus;
        public bool wasCanceled { get; private set; }
        public bool multiLine => lineType != LineType.SingleLine;

        public string text
        {
            get { return m_Text; }
            set { SetText(value); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        protected virtual void SetText(string value, bool sendCallback = true)
        {
            value = value ?? string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (caretPosition > m_Text.Length) caretPosition = selectionAnchorPosition = selectionFocusPosition = m_Text.Length;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        /// <summary>Shows the text (masked for passwords) in the text component and the placeholder when empty.</summary>
        public void ForceLabelUpdate()
        {
            UpdateLabel();
        }

        protected void UpdateLabel()
        {
            if (m_TextComponent != null)
            {
                m_TextComponent.text = contentType == ContentType.Password || inputType == InputType.Password
                    ? new string(asteriskChar, m_Text.Length)
                    : m_Text;
            }
            if (m_Placeholder != null)
            {
                m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
            }
        }

        /// <summary>Appends a typed character through the validator, as a keystroke would: it replaces the selection.</summary>
        public void Append(char input)
        {
            if (readOnly) return;
            if (onValidateInput != null) input = onValidateInput(m_Text, caretPosition, input);
            if (input == 0) return;
            Selection(out int from, out int to);
            if (characterLimit > 0 && m_Text.Length - (to - from) >= characterLimit) return;
            SetText(m_Text.Remove(from, to - from).Insert(from, input.ToString()));
            PlaceCaret(from + 1);
        }

        /// <summary>The selected span, clamped to the text; with nothing selected, the empty span at the caret.</summary>
        private void Selection(out int from, out int to)
        {
            from = Mathf.Clamp(Math.Min(selectionAnchorPosition, selectionFocusPosition), 0, m_Text.Length);
            to = Mathf.Clamp(Math.Max(selectionAnchorPosition, selectionFocusPosition), 0, m_Text.Length);
            if (to == from) from = to = Mathf.Clamp(caretPosition, 0, m_Text.Length);
        }

        private void PlaceCaret(int at)
        {
            caretPosition = selectionAnchorPosition = selectionFocusPosition = at;
        }

        /// <summary>Backspace (or Delete, forward): the selection, else the character beside the caret.</summary>
        private void Erase(bool forward)
        {
            if (readOnly) return;
            Selection(out int from, out int to);
            if (to == from)
            {
                if (forward) to = Math.Min(to + 1, m_Text.Length);
                else from = Math.Max(from - 1, 0);
            }
            if (to == from) return;
            SetText(m_Text.Remove(from, to - from));
            PlaceCaret(from);
        }

        /// <summary>
        /// While focused, the field takes the keys of the frame as the engine's does, from the frame
        /// after it got the focus: characters go in through the validator, Backspace and Delete erase,
        /// the arrows, Home and End move the caret, Enter submits a single line and ends the edit (a
        /// new line in a multi-line field), Escape ends it canceled (the text from before it back).
        /// </summary>
        private void LateUpdate()
        {
            if (!m_HasFocus || m_FocusFrame == Time.frameCount) return;
            foreach (PlayerKeyboard.Typed typed in PlayerKeyboard.TypedThisFrame())
            {
                if (!m_HasFocus) return;
                switch (typed.Key)
                {
                    case Key.Backspace: Erase(false); break;
                    case Key.Delete: Erase(true); break;
                    case Key.LeftArrow: PlaceCaret(Math.Max(caretPosition - 1, 0)); break;
                    case Key.RightArrow: PlaceCaret(Math.Min(caretPosition + 1, m_Text.Length)); break;
                    case Key.Home: MoveTextStart(false); break;
                    case Key.End: MoveTextEnd(false); break;
                    case Key.Enter:
                    case Key.NumpadEnter:
                        if (lineType == LineType.MultiLineNewline)
                        {
                            Append('\n');
                            break;
                        }
                        onSubmit.Invoke(m_Text);
                        DeactivateInputField();
                        return;
                    case Key.Escape:
                        wasCanceled = true;
                        if (restoreOriginalTextOnEscape) SetText(m_OriginalText);
                        DeactivateInputField();
                        return;
                    default:
                        if (typed.Character >= ' ') Append(typed.Character);
                        break;
                }
            }
        }

        public void Append(string input)
        {
            foreach (char c in input) Append(c);
        }

        public void ActivateInputField()
        {
            if (m_TextComponent == null || !isActiveAndEnabled) return;
            m_ShouldActivateNextUpdate = true;
            if (!m_HasFocus)
            {
                // Focus keeps the text to restore on Escape and selects it all (or puts the caret at its end).
                m_OriginalText = m_Text;
                m_FocusFrame = Time.frameCount;
                selectionAnchorPosition = onFocusSelectAll ? 0 : m_Text.Length;
                caretPosition = selectionFocusPosition = m_Text.Length;
            }
            m_HasFocus = true;
            m_ShouldActivateNextUpdate = false;
            wasCanceled = false;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!m_HasFocus) return;
            m_HasFocus = false;
            if (clearSelection) selectionAnchorPosition = selectionFocusPosition = caretPosition;
            onEndEdit.Invoke(m_Text);
        }

        public void MoveTextEnd(bool shift)
        {
            caretPosition = selectionFocusPosition = m_Text.Length;
            if (!shift) selectionAnchorPosition = caretPosition;
        }

        public void MoveTextStart(bool shift)
        {
            caretPosition = selectionFocusPosition = 0;
            if (!shift) selectionAnchorPosition = 0;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            if (shouldActivateOnSelect) ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused)
            {
                m_ShouldActivateNextUpdate = true;
                ActivateInputField();
                return;
            }
            onSubmit.Invoke(m_Text);
        }

        protected override void OnDisable()
        {
            m_HasFocus = false;
            base.OnDisable();
        }
    }
}
