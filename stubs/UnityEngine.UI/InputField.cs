// Stand-in for Unity UI: the legacy input field holds its text and focus, raises its events and, while focused, takes the person's keyboard.
using System;
using Rewired;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public class InputField : Selectable, ISubmitHandler, IPointerClickHandler
    {
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected Text m_TextComponent;
        [SerializeField] protected Graphic m_Placeholder;
        [SerializeField] protected string m_Text = string.Empty;

        private bool m_HasFocus;
        private string m_OriginalText = string.Empty;
        private int m_FocusFrame = -1;

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public Text textComponent { get { return m_TextComponent; } set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get { return m_Placeholder; } set { m_Placeholder = value; UpdateLabel(); } }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused => m_HasFocus;

        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        private void SetText(string value, bool sendCallback)
        {
            value = value ?? string.Empty;
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || m_HasFocus) return;
            m_OriginalText = m_Text;
            m_FocusFrame = Time.frameCount;
            m_HasFocus = true;
        }

        /// <summary>
        /// While focused, from the frame after it got the focus, the field takes the keys of the
        /// frame: characters are added at the end, Backspace erases the last one, Enter submits and
        /// ends the edit, Escape ends it with the text from before it.
        /// </summary>
        private void LateUpdate()
        {
            if (!m_HasFocus || m_FocusFrame == Time.frameCount) return;
            foreach (PlayerKeyboard.Typed typed in PlayerKeyboard.TypedThisFrame())
            {
                if (typed.Key == Key.Enter || typed.Key == Key.NumpadEnter)
                {
                    onSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    return;
                }
                if (typed.Key == Key.Escape)
                {
                    SetText(m_OriginalText, true);
                    DeactivateInputField();
                    return;
                }
                if (readOnly) continue;
                if (typed.Key == Key.Backspace && m_Text.Length > 0) SetText(m_Text.Substring(0, m_Text.Length - 1), true);
                else if (typed.Character >= ' ' && (characterLimit <= 0 || m_Text.Length < characterLimit)) SetText(m_Text + typed.Character, true);
            }
        }

        public void DeactivateInputField()
        {
            if (!m_HasFocus) return;
            m_HasFocus = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            if (!isFocused) ActivateInputField();
            else onSubmit.Invoke(m_Text);
        }

        protected override void OnDisable()
        {
            m_HasFocus = false;
            base.OnDisable();
        }
    }
}
