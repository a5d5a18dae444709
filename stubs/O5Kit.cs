// Stand-in for O5Kit, the UI kit the mod builds its panel on, which cannot be had here. A small
// working replacement on top of the Unity stand-in: windows, rows, toggles, sliders and buttons
// keep their values, call their callbacks, clamp and filter typed values, follow their
// EnabledWhen, show tooltips and answer key shortcuts. Texts are real; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using O5Kit.Core;
using O5Kit.Control;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace O5Kit.Core
{
    public sealed class O5Config
    {
        public KeyCode ToggleKey { get; set; }
    }

    public sealed class O5Theme
    {
        public Color PanelBG { get; set; }
        public Color TopBar { get; set; }
        public Color MenuBG { get; set; }
        public Color ObjectBG { get; set; }
        public Color ObjectButton { get; set; }
        public Color ButtonHover { get; set; }
        public Color ButtonPressed { get; set; }
        public Color ObjectActive { get; set; }
        public Color ObjectActiveBright { get; set; }
        public Color MenuHover { get; set; }
        public Color Text { get; set; } = Color.white;
        public Color TextDim { get; set; } = Color.gray;
        public Color Outline { get; set; }
        public Color ControlOutlineIdle { get; set; }
        public Color ControlOutlineHover { get; set; }
        public float ControlHeight { get; set; } = 40f;
        public float FontSizeBody { get; set; } = 16f;
    }

    public sealed class O5Context : IDisposable
    {
        public O5Context(O5Config config, O5Theme theme)
        {
            Config = config;
            Theme = theme;
        }

        public O5Config Config { get; }
        public O5Theme Theme { get; }
        public O5Tooltip Tooltip { get; } = new();
        public O5Shapes Shapes { get; } = new();

        /// <summary>The owner's master switch changed: every control re-reads its EnabledWhen now.</summary>
        public void NotifyEnabledChanged(bool enabled) => O5Object.TickAll();

        public void Dispose() => Tooltip.Hide();
    }

    /// <summary>Outlines are drawn at the canvas scale; nothing is drawn here, so a tick does nothing.</summary>
    public sealed class O5Shapes
    {
        public void Tick(float scaleFactor)
        {
        }
    }

    /// <summary>One text box that shows the hovered control's tooltip on top of the canvas.</summary>
    public sealed class O5Tooltip
    {
        private GameObject? _root;
        private TextMeshProUGUI? _text;
        private Func<string>? _source;

        public void Initialize(Transform parent)
        {
            _root = new GameObject("O5Tooltip");
            _root.transform.SetParent(parent);
            _text = O5Parts.Text(_root.transform, string.Empty, 14f);
            _root.SetActive(false);
        }

        public void Show(Func<string> source)
        {
            _source = source;
            Tick();
            if (!_root) return;
            _root!.transform.SetAsLastSibling();
            _root.SetActive(true);
        }

        public void Hide()
        {
            _source = null;
            if (_root) _root!.SetActive(false);
        }

        /// <summary>Re-reads the text, so it follows a language change while shown.</summary>
        public void Tick()
        {
            if (_source != null && _text) _text!.text = _source();
        }
    }

    /// <summary>Base of every control: its object, its EnabledWhen and its disposal.</summary>
    public abstract class O5Object : IDisposable
    {
        private static readonly List<O5Object> All = new();

        protected O5Object(RectTransform rect)
        {
            Rect = rect;
            All.Add(this);
        }

        public RectTransform Rect { get; }
        public Func<bool>? EnabledWhen { get; set; }
        public bool Interactable { get; private set; } = true;
        public bool IsDisposed { get; private set; }

        public virtual void Tick() => Interactable = EnabledWhen?.Invoke() ?? true;

        public static void TickAll()
        {
            foreach (var o in All.ToArray()) o.Tick();
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            All.Remove(this);
            UnityEngine.Object.Destroy(Rect.gameObject);
        }
    }

    /// <summary>Hands clicks and cancels on its object to the control that owns it.</summary>
    public sealed class O5EventRelay : MonoBehaviour, IPointerClickHandler, ICancelHandler
    {
        public Action? Click { get; set; }
        public Action? Cancel { get; set; }

        public void OnPointerClick(PointerEventData eventData) => Click?.Invoke();

        public void OnCancel(BaseEventData eventData) => Cancel?.Invoke();
    }

    public sealed class O5TooltipTrigger : MonoBehaviour, IPointerEnterHandler
    {
        public O5Context? Context { get; set; }
        public Func<string>? Source { get; set; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (Context != null && Source != null) Context.Tooltip.Show(Source);
        }
    }

    internal static class O5Parts
    {
        public static RectTransform Child(Transform parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            return (RectTransform)go.transform;
        }

        public static TextMeshProUGUI Text(Transform parent, string text, float size)
        {
            var label = Child(parent, "Text").gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            return label;
        }
    }

    public sealed class O5Canvas
    {
        public O5Canvas(GameObject root, Canvas canvas)
        {
            Root = root;
            Canvas = canvas;
        }

        public GameObject Root { get; }
        public Canvas Canvas { get; }
    }

    public sealed class O5WindowOptions
    {
        public string Id { get; set; } = "window";
        public string Title { get; set; } = string.Empty;
        public Vector2 Size { get; set; }
        public Vector2 MinSize { get; set; }
        public bool Draggable { get; set; }
        public bool Resizable { get; set; }
        public bool ShowCloseButton { get; set; }
    }

    public sealed class O5Window
    {
        private readonly TextMeshProUGUI _title;

        internal O5Window(O5Context ctx, Transform parent, O5WindowOptions options)
        {
            Rect = O5Parts.Child(parent, options.Id);
            Rect.sizeDelta = options.Size;
            var titleBar = O5Parts.Child(Rect, "TitleBar");
            _title = O5Parts.Text(titleBar, options.Title, ctx.Theme.FontSizeBody);
            if (options.ShowCloseButton)
            {
                var close = O5Parts.Child(titleBar, "Close");
                O5Parts.Text(close, "X", ctx.Theme.FontSizeBody);
                close.gameObject.AddComponent<O5EventRelay>().Click = () => CloseRequested?.Invoke(this);
            }
            Content = O5Parts.Child(Rect, "Content");
        }

        public RectTransform Rect { get; }
        public RectTransform Content { get; }

        public event Action<O5Window>? CloseRequested;

        public void SetTitle(string title) => _title.text = title;

        public void BringToFront() => Rect.SetAsLastSibling();
    }

    public sealed class O5WindowManager : IDisposable
    {
        private readonly O5Context _ctx;

        private O5WindowManager(O5Context ctx, O5Canvas canvas)
        {
            _ctx = ctx;
            Canvas = canvas;
        }

        public O5Canvas Canvas { get; }

        public static O5WindowManager Create(O5Context ctx, Transform parent, string name)
        {
            var root = new GameObject(name);
            root.transform.SetParent(parent);
            return new O5WindowManager(ctx, new O5Canvas(root, root.AddComponent<Canvas>()));
        }

        public O5Window Create(O5WindowOptions options) => new(_ctx, Canvas.Root.transform, options);

        public void Dispose() => UnityEngine.Object.Destroy(Canvas.Root);
    }
}

namespace O5Kit.Control
{
    public sealed class O5ToggleOptions
    {
        public bool DefaultValue { get; set; }
        public bool Value { get; set; }
        public string Text { get; set; } = string.Empty;
        public Action<bool>? OnChanged { get; set; }
    }

    /// <summary>A check box: "[x]" or "[ ]" beside its label; a click flips it.</summary>
    public sealed class O5Toggle : O5Object
    {
        private readonly TextMeshProUGUI _check;
        private readonly Action<bool>? _onChanged;

        internal O5Toggle(O5Context ctx, RectTransform rect, O5ToggleOptions options) : base(rect)
        {
            _onChanged = options.OnChanged;
            _check = O5Parts.Text(rect, string.Empty, ctx.Theme.FontSizeBody);
            Label = O5Parts.Text(rect, options.Text, ctx.Theme.FontSizeBody);
            Set(options.Value, false);
            rect.gameObject.AddComponent<O5EventRelay>().Click = () =>
            {
                if (Interactable) Set(!Value, true);
            };
        }

        public TextMeshProUGUI Label { get; }
        public bool Value { get; private set; }

        public void Set(bool value, bool notify)
        {
            Value = value;
            _check.text = value ? "[x]" : "[ ]";
            if (notify) _onChanged?.Invoke(value);
        }
    }

    public sealed class O5SliderOptions
    {
        public double DefaultValue { get; set; }
        public double Min { get; set; }
        public double Max { get; set; } = 1.0;
        public double Value { get; set; }
        public string Format { get; set; } = "F2";
        public bool ClampDrag { get; set; }
        public bool ClampInput { get; set; }
        public double InputMin { get; set; } = double.MinValue;
        public double InputMax { get; set; } = double.MaxValue;
        public Func<double, double>? DragFilter { get; set; }
        public Func<double, double>? InputFilter { get; set; }
        public Action<double>? OnChanged { get; set; }
        public Action<double>? OnComplete { get; set; }
        public string Label { get; set; } = string.Empty;
        public bool ShowFill { get; set; }
    }

    /// <summary>The slider's text field, where a value can be typed.</summary>
    public sealed class O5SliderInput
    {
        internal O5SliderInput(TMP_InputField field) => InputField = field;

        public TMP_InputField InputField { get; }
    }

    /// <summary>
    /// A number with a label and a text field. A typed value is filtered, clamped to the input
    /// range, shown in the slider's format, and committed (OnChanged, then OnComplete); a cancel
    /// drops an edit in progress.
    /// </summary>
    public sealed class O5Slider : O5Object
    {
        private readonly O5SliderOptions _options;

        internal O5Slider(O5Context ctx, RectTransform rect, O5SliderOptions options) : base(rect)
        {
            _options = options;
            Label = O5Parts.Text(rect, options.Label, ctx.Theme.FontSizeBody);
            var fieldRect = O5Parts.Child(rect, "Input");
            var field = fieldRect.gameObject.AddComponent<TMP_InputField>();
            field.textComponent = O5Parts.Text(fieldRect, string.Empty, ctx.Theme.FontSizeBody);
            field.onEndEdit += OnEndEdit;
            InputCore = new O5SliderInput(field);
            Set(options.Value, false);
            rect.gameObject.AddComponent<O5EventRelay>().Cancel = () =>
            {
                if (field.isFocused) field.text = Shown(Value);
                field.DeactivateInputField(false);
            };
        }

        public TextMeshProUGUI Label { get; }
        public O5SliderInput? InputCore { get; }
        public Color AccentColor { get; set; }
        public double Value { get; private set; }

        public void Set(double value, bool notify)
        {
            Value = value;
            if (InputCore != null) InputCore.InputField.text = Shown(value);
            if (notify) _options.OnChanged?.Invoke(value);
        }

        private string Shown(double value) => value.ToString(_options.Format, CultureInfo.InvariantCulture);

        private void OnEndEdit(string text)
        {
            if (!Interactable || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                InputCore!.InputField.text = Shown(Value);
                return;
            }
            if (_options.InputFilter != null) value = _options.InputFilter(value);
            if (_options.ClampInput) value = Math.Clamp(value, _options.InputMin, _options.InputMax);
            Set(value, true);
            _options.OnComplete?.Invoke(value);
        }
    }

    public sealed class O5ButtonOptions
    {
        public string Text { get; set; } = string.Empty;
        public Action? OnClick { get; set; }
    }

    public sealed class O5Button : O5Object
    {
        internal O5Button(O5Context ctx, RectTransform rect, O5ButtonOptions options) : base(rect)
        {
            Label = O5Parts.Text(rect, options.Text, ctx.Theme.FontSizeBody);
            rect.gameObject.AddComponent<O5EventRelay>().Click = () =>
            {
                if (Interactable) options.OnClick?.Invoke();
            };
        }

        public TextMeshProUGUI Label { get; }
    }
}

namespace O5Kit.Factory
{
    public static class O5Factory
    {
        public static (ScrollRect scroll, RectTransform content) ScrollView(O5Context ctx, RectTransform parent)
        {
            var view = O5Parts.Child(parent, "ScrollView");
            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.content = O5Parts.Child(view, "Content");
            return (scroll, scroll.content);
        }

        /// <summary>A row of the theme's control height, unless a height is given.</summary>
        public static RectTransform Row(O5Context ctx, RectTransform parent, float height = 0f)
        {
            var row = O5Parts.Child(parent, "Row");
            row.sizeDelta = new Vector2(0f, height > 0f ? height : ctx.Theme.ControlHeight);
            return row;
        }

        public static RectTransform ControlBackground(O5Context ctx, RectTransform parent) => Row(ctx, parent);

        /// <summary>A text in the parent; <paramref name="wrap"/> only changes the layout.</summary>
        public static TextMeshProUGUI ControlText(O5Context ctx, RectTransform parent, float fontSize, bool wrap)
        {
            var text = O5Parts.Text(parent, string.Empty, fontSize);
            text.color = ctx.Theme.Text;
            return text;
        }

        public static O5Toggle Toggle(O5Context ctx, RectTransform parent, string id, O5ToggleOptions options) =>
            new(ctx, O5Parts.Child(parent, id), options);

        public static O5Slider Slider(O5Context ctx, RectTransform parent, string id, O5SliderOptions options) =>
            new(ctx, O5Parts.Child(parent, id), options);

        public static O5Button Button(O5Context ctx, RectTransform parent, string id, O5ButtonOptions options) =>
            new(ctx, O5Parts.Child(parent, id), options);

        public static void AddToolTip(RectTransform target, O5Context ctx, Func<string> text)
        {
            var trigger = target.gameObject.AddComponent<O5TooltipTrigger>();
            trigger.Context = ctx;
            trigger.Source = text;
        }
    }
}

namespace O5Kit.Input
{
    public readonly struct O5KeyCombo
    {
        public O5KeyCombo(KeyCode key) => Key = key;

        public KeyCode Key { get; }

        public bool WentDown() => UnityEngine.Input.GetKeyDown(Key);
    }

    /// <summary>Key shortcuts by id, polled once a frame; higher priority runs first.</summary>
    public static class O5ShortcutManager
    {
        private sealed record Shortcut(string Id, O5KeyCombo Combo, float Priority, Action<O5KeyCombo> Callback);

        private static readonly List<Shortcut> Shortcuts = new();

        /// <summary>An id can be registered once; unregister it to bind it again.</summary>
        public static void Register(string id, O5KeyCombo combo, float priority, Action<O5KeyCombo> callback)
        {
            if (Shortcuts.Any(s => s.Id == id)) throw new InvalidOperationException($"Shortcut '{id}' is already registered.");
            Shortcuts.Add(new Shortcut(id, combo, priority, callback));
        }

        public static void Unregister(string id) => Shortcuts.RemoveAll(s => s.Id == id);

        public static void HandleUpdate()
        {
            foreach (var shortcut in Shortcuts.OrderByDescending(s => s.Priority).ToList())
            {
                if (shortcut.Combo.WentDown()) shortcut.Callback(shortcut.Combo);
            }
        }
    }
}
