// Stand-in for TextMesh Pro (TMPro), Unity's text package, which cannot be had here. Plain: a
// text component holds its string, colour, alignment and size, and an input field its text,
// handing a submitted edit to its listeners. Nothing is drawn.
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left,
        Center,
        Right
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
        public float fontSize { get; set; } = 18f;
    }

    public class TMP_InputField : MonoBehaviour, ISubmitHandler
    {
        private string _text = string.Empty;

        /// <summary>The text shown in the field; kept in step with <see cref="text"/>.</summary>
        public TextMeshProUGUI? textComponent { get; set; }

        public bool isFocused { get; private set; }

        public string text
        {
            get => _text;
            set
            {
                _text = value;
                if (textComponent) textComponent!.text = value;
            }
        }

        /// <summary>Raised with the text when an edit is submitted.</summary>
        public event Action<string>? onEndEdit;

        /// <summary>Starts an edit; the host's typing sets <see cref="text"/> and then submits.</summary>
        public void ActivateInputField() => isFocused = true;

        /// <summary>Ends an edit without submitting it.</summary>
        public void DeactivateInputField(bool clearSelection) => isFocused = false;

        public void OnSubmit(BaseEventData eventData)
        {
            isFocused = false;
            onEndEdit?.Invoke(_text);
        }
    }
}
