// The stand-in for Unity's Input System package, not Unity: actions read the stand-in keyboard (UnityEngine.Input); no gamepad.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] m_Array;

        public ReadOnlyArray(TValue[] array) { m_Array = array; }

        public int Count => m_Array?.Length ?? 0;
        public TValue this[int index] => m_Array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(m_Array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Has no PassThrough, which Unity has, and the type is stored but never changes how the action
    /// reads in this stub.
    /// </summary>
    public enum InputActionType { Value, Button }

    public struct InputBinding
    {
        /// <summary>
        /// The processors and interactions arguments are dropped in this stub, unlike Unity, where
        /// the binding keeps them.
        /// </summary>
        public InputBinding(string path, string action = null, string processors = null, string interactions = null, string name = null)
        {
            this.path = path;
            this.action = action;
            this.name = name;
            overridePath = null;
            isComposite = false;
            isPartOfComposite = false;
        }

        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    /// <summary>
    /// An action bound to control paths. Keyboard paths ("&lt;Keyboard&gt;/z") read UnityEngine.Input;
    /// other devices' paths are kept but never pressed. A disabled action reads as not pressed.
    /// </summary>
    public sealed class InputAction
    {
        internal readonly List<InputBinding> m_Bindings = new List<InputBinding>();

        /// <summary>
        /// The interactions, processors and expectedControlType arguments are ignored in this stub,
        /// unlike Unity, which applies them to the action.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) m_Bindings.Add(new InputBinding(binding, name));
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_Bindings.ToArray());

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        private IEnumerable<KeyCode> Keys()
        {
            foreach (var b in m_Bindings)
                if (KeyboardPaths.TryGetKey(b.effectivePath, out var k)) yield return k;
        }

        public bool IsPressed() => enabled && Keys().Any(Input.GetKey);

        private bool WasPressedLastFrame() => Keys().Any(k => (Input.GetKey(k) && !Input.GetKeyDown(k)) || Input.GetKeyUp(k));

        public bool WasPressedThisFrame() => enabled && IsPressed() && !WasPressedLastFrame();

        public override string ToString() => name ?? "<Unnamed>";
    }

    public static class InputActionSetupExtensions
    {
        /// <summary>
        /// Returns nothing and ignores interactions and processors in this stub, unlike Unity,
        /// which keeps them on the binding and returns a BindingSyntax for further setup.
        /// </summary>
        public static void AddBinding(this InputAction action, string path, string interactions = null, string processors = null)
        {
            action.m_Bindings.Add(new InputBinding(path, action.name));
        }
    }

    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var b = action.m_Bindings[bindingIndex];
            b.overridePath = path;
            action.m_Bindings[bindingIndex] = b;
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
        {
            if (action.enabled)
                throw new InvalidOperationException($"Cannot rebind action '{action}' while it is enabled");
            return new RebindingOperation(action, bindingIndex);
        }

        /// <summary>
        /// Waits, once started, for the next keyboard key that goes down: the canceling path cancels; a key outside the
        /// required paths or inside an excluded one is ignored; otherwise it becomes the binding's override and completes.
        /// </summary>
        public sealed class RebindingOperation : IDisposable
        {
            private readonly List<string> m_Excluded = new List<string>();
            private readonly List<string> m_Included = new List<string>();
            private string m_CancelPath;
            private Action<RebindingOperation> m_OnComplete, m_OnCancel;
            private readonly int m_BindingIndex;

            internal RebindingOperation(InputAction action, int bindingIndex)
            {
                this.action = action;
                m_BindingIndex = bindingIndex;
            }

            public InputAction action { get; }
            public bool started { get; private set; }

            public RebindingOperation WithControlsExcluding(string path) { m_Excluded.Add(path); return this; }
            public RebindingOperation WithControlsHavingToMatchPath(string path) { m_Included.Add(path); return this; }
            public RebindingOperation WithCancelingThrough(string binding) { m_CancelPath = binding; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { m_OnComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { m_OnCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (started) return this;
                if (action.enabled)
                    throw new InvalidOperationException($"Cannot rebind action '{action}' while it is enabled");
                started = true;
                Engine.EarlyUpdate += OnEarlyUpdate;
                return this;
            }

            public void Cancel()
            {
                if (!started) return;
                Stop();
                m_OnCancel?.Invoke(this);
            }

            public void Dispose() => Stop();

            private void Stop()
            {
                Engine.EarlyUpdate -= OnEarlyUpdate;
                started = false;
            }

            private void OnEarlyUpdate()
            {
                if (!started) return;
                foreach (var key in Input.KeysDownThisFrame.ToArray())
                {
                    string path = KeyboardPaths.PathFor(key);
                    if (path == null) continue;
                    if (m_CancelPath != null && KeyboardPaths.Matches(m_CancelPath, path))
                    {
                        Cancel();
                        return;
                    }
                    if (m_Included.Count > 0 && !m_Included.Any(p => KeyboardPaths.Matches(p, path))) continue;
                    if (m_Excluded.Any(p => KeyboardPaths.Matches(p, path))) continue;

                    int index = m_BindingIndex >= 0 ? m_BindingIndex : 0;
                    if (index < action.m_Bindings.Count) action.ApplyBindingOverride(index, path);
                    Stop();
                    m_OnComplete?.Invoke(this);
                    return;
                }
            }
        }
    }

    public static class InputControlPath
    {
        /// <summary>
        /// Has no UseShortNames flag, which Unity's enum has.
        /// </summary>
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 1 << 1 }

        /// <summary>"&lt;Keyboard&gt;/leftShift" → "Left Shift [Keyboard]", or "Left Shift" with OmitDevice.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string device = null, controlPath = path;
            if (path.StartsWith("<"))
            {
                int close = path.IndexOf('>');
                if (close > 0)
                {
                    device = path.Substring(1, close - 1);
                    controlPath = path.Substring(close + 1).TrimStart('/');
                }
            }
            // Names here come from the control name itself, split at capitals and at digits after
            // letters, unlike Unity, which takes display names from the device layout, so some
            // strings can differ.
            string text = string.Join("/", controlPath.Split('/').Select(KeyboardPaths.DisplayName));
            if (device == null || (options & HumanReadableStringOptions.OmitDevice) != 0) return text;
            return text.Length == 0 ? device : text + " [" + device + "]";
        }
    }

    /// <summary>Keyboard control names ↔ UnityEngine.KeyCode (letters, digits, F keys, numpad digits and a small table).</summary>
    internal static class KeyboardPaths
    {
        private const string Prefix = "<Keyboard>/";

        private static readonly (string control, KeyCode key)[] Table =
        {
            ("space", KeyCode.Space), ("enter", KeyCode.Return), ("escape", KeyCode.Escape), ("tab", KeyCode.Tab),
            ("backspace", KeyCode.Backspace), ("leftShift", KeyCode.LeftShift), ("rightShift", KeyCode.RightShift),
            ("leftCtrl", KeyCode.LeftControl), ("rightCtrl", KeyCode.RightControl), ("leftAlt", KeyCode.LeftAlt),
            ("rightAlt", KeyCode.RightAlt), ("upArrow", KeyCode.UpArrow), ("downArrow", KeyCode.DownArrow),
            ("leftArrow", KeyCode.LeftArrow), ("rightArrow", KeyCode.RightArrow), ("numpadEnter", KeyCode.KeypadEnter),
            ("comma", KeyCode.Comma), ("period", KeyCode.Period), ("slash", KeyCode.Slash), ("semicolon", KeyCode.Semicolon),
            ("minus", KeyCode.Minus), ("equals", KeyCode.Equals), ("quote", KeyCode.Quote), ("backquote", KeyCode.BackQuote),
            ("leftBracket", KeyCode.LeftBracket), ("rightBracket", KeyCode.RightBracket), ("backslash", KeyCode.Backslash),
            ("delete", KeyCode.Delete), ("insert", KeyCode.Insert), ("home", KeyCode.Home), ("end", KeyCode.End),
            ("pageUp", KeyCode.PageUp), ("pageDown", KeyCode.PageDown),
        };

        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            { "leftCtrl", "Left Control" }, { "rightCtrl", "Right Control" }, { "numpadEnter", "Numpad Enter" },
        };

        public static bool TryGetKey(string path, out KeyCode key)
        {
            key = KeyCode.None;
            if (path == null || !path.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string c = path.Substring(Prefix.Length);
            if (c.Length == 0) return false;
            foreach (var (control, k) in Table)
                if (string.Equals(control, c, StringComparison.OrdinalIgnoreCase)) { key = k; return true; }
            if (c.Length == 1 && char.IsLetter(c[0])) return Enum.TryParse(c.ToUpperInvariant(), out key);
            if (c.Length == 1 && char.IsDigit(c[0])) return Enum.TryParse("Alpha" + c, out key);
            if (c.StartsWith("numpad", StringComparison.OrdinalIgnoreCase) && c.Length == 7 && char.IsDigit(c[6])) return Enum.TryParse("Keypad" + c[6], out key);
            if ((c[0] == 'f' || c[0] == 'F') && int.TryParse(c.Substring(1), out int n) && n >= 1 && n <= 12) return Enum.TryParse("F" + n, out key);
            return false;
        }

        /// <summary>"&lt;Keyboard&gt;/..." for a key that has a keyboard control, else null.</summary>
        public static string PathFor(KeyCode key)
        {
            foreach (var (control, k) in Table) if (k == key) return Prefix + control;
            if (key >= KeyCode.A && key <= KeyCode.Z) return Prefix + key.ToString().ToLowerInvariant();
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return Prefix + (key - KeyCode.Alpha0);
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9) return Prefix + "numpad" + (key - KeyCode.Keypad0);
            if (key >= KeyCode.F1 && key <= KeyCode.F12) return Prefix + "f" + (key - KeyCode.F1 + 1);
            return null;
        }

        /// <summary>"&lt;Keyboard&gt;" matches the device's controls, ".../*" any control under it, otherwise the exact path.</summary>
        public static bool Matches(string pattern, string path)
        {
            if (pattern.EndsWith("/*")) return path.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase);
            if (pattern.EndsWith(">")) return path.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase);
            return string.Equals(pattern, path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>"leftShift" → "Left Shift", "buttonSouth" → "Button South", "numpad1" → "Numpad 1", "f1" → "F1", "z" → "Z".</summary>
        public static string DisplayName(string control)
        {
            if (Names.TryGetValue(control, out var n)) return n;
            var sb = new StringBuilder();
            for (int i = 0; i < control.Length; i++)
            {
                char ch = control[i];
                bool boundary = i > 0 && (char.IsUpper(ch) || (i > 1 && char.IsDigit(ch) && char.IsLetter(control[i - 1])));
                if (boundary) sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpper(ch, CultureInfo.InvariantCulture) : ch);
            }
            return sb.ToString();
        }
    }
}
