// Stand-in for Unity's Input System package (devices, controls and .inputactions action maps),
// written for this project because the engine cannot run here.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        public float ReadValue() => isPressed ? 1f : 0f;

        internal void Set(bool down)
        {
            if (down == isPressed)
                return;
            isPressed = down;
            wasPressedThisFrame |= down;
            wasReleasedThisFrame |= !down;
        }

        internal void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl { }

    public sealed class Keyboard
    {
        internal readonly Dictionary<string, KeyControl> keys = new(StringComparer.OrdinalIgnoreCase);

        Keyboard()
        {
            foreach (string key in new[] { "w", "a", "s", "d", "space", "leftShift", "leftCtrl", "g" })
                keys[key] = new KeyControl();
        }

        public static Keyboard current { get; } = new();
        public KeyControl wKey => keys["w"];
        public KeyControl aKey => keys["a"];
        public KeyControl sKey => keys["s"];
        public KeyControl dKey => keys["d"];
        public KeyControl spaceKey => keys["space"];
        public KeyControl leftShiftKey => keys["leftShift"];
        public KeyControl leftCtrlKey => keys["leftCtrl"];
        public KeyControl gKey => keys["g"];
    }

    public sealed class Mouse
    {
        Mouse() { }

        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public Vector2Control delta { get; } = new();
    }

    internal static class InputHost
    {
        internal static void EndFrame()
        {
            foreach (KeyControl key in Keyboard.current.keys.Values)
                key.EndFrame();
            Mouse.current.leftButton.EndFrame();
            Mouse.current.delta.value = Vector2.zero;
        }

        internal static void Reset()
        {
            foreach (KeyControl key in Keyboard.current.keys.Values)
                key.Set(false);
            Mouse.current.leftButton.Set(false);
            EndFrame();
        }

        internal static ButtonControl FindButton(string name) =>
            name.Equals("leftButton", StringComparison.OrdinalIgnoreCase) ? Mouse.current.leftButton
                : Keyboard.current.keys.GetValueOrDefault(name);

        // Resolves a binding path such as "<Keyboard>/w"; a control no device here has is null.
        internal static InputControl FindControl(string path)
        {
            string[] parts = path.Split('/');
            if (parts.Length != 2)
                return null;
            if (parts[0].Equals("<Keyboard>", StringComparison.OrdinalIgnoreCase))
                return Keyboard.current.keys.GetValueOrDefault(parts[1]);
            if (!parts[0].Equals("<Mouse>", StringComparison.OrdinalIgnoreCase))
                return null;
            return parts[1].Equals("delta", StringComparison.OrdinalIgnoreCase) ? Mouse.current.delta
                : parts[1].Equals("leftButton", StringComparison.OrdinalIgnoreCase) ? Mouse.current.leftButton : null;
        }
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string groups { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public static InputBinding MaskByGroup(string group) => new() { groups = group };
    }

    public class InputActionAsset : ScriptableObject
    {
        readonly List<InputActionMap> maps = new();

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            maps.Find(map => Same(map.name, nameOrId))
                ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{nameOrId}' in '{name}'.") : null);

        public static InputActionAsset FromJson(string json)
        {
            using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var asset = new InputActionAsset { name = Text(document.RootElement, "name") };
            foreach (JsonElement element in Items(document.RootElement, "maps"))
            {
                var map = new InputActionMap(Text(element, "name"));
                foreach (JsonElement action in Items(element, "actions"))
                    map.actions.Add(new InputAction(map, Text(action, "name")));
                foreach (JsonElement binding in Items(element, "bindings"))
                {
                    map.bindings.Add(new InputBinding
                    {
                        name = Text(binding, "name"), path = Text(binding, "path"), groups = Text(binding, "groups"),
                        action = Text(binding, "action"), isComposite = Flag(binding, "isComposite"),
                        isPartOfComposite = Flag(binding, "isPartOfComposite")
                    });
                }
                asset.maps.Add(map);
            }
            return asset;
        }

        internal static bool Same(string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

        static string Text(JsonElement element, string property) =>
            element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : "";

        static bool Flag(JsonElement element, string property) =>
            element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.True;

        static IEnumerable<JsonElement> Items(JsonElement element, string property) =>
            element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.Array
                ? value.EnumerateArray() : Array.Empty<JsonElement>();
    }

    public sealed class InputActionMap : IDisposable
    {
        internal readonly List<InputAction> actions = new();
        internal readonly List<InputBinding> bindings = new();

        public InputActionMap(string name = null) => this.name = name;

        public string name { get; }
        public bool enabled { get; private set; }
        public InputBinding? bindingMask { get; set; }

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            actions.Find(action => InputActionAsset.Same(action.name, actionNameOrId))
                ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'.") : null);

        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => Disable();

        public InputActionMap Clone()
        {
            var copy = new InputActionMap(name) { bindingMask = bindingMask };
            copy.bindings.AddRange(bindings);
            foreach (InputAction action in actions)
                copy.actions.Add(new InputAction(copy, action.name));
            return copy;
        }

        // Composite parts carry the groups; the composite itself stands or falls with its parts.
        internal bool Masked(InputBinding binding) =>
            bindingMask?.groups is { Length: > 0 } group && !binding.isComposite
                && Array.IndexOf((binding.groups ?? "").Split(';'), group) < 0;
    }

    public sealed class InputAction
    {
        internal InputAction(InputActionMap map, string name) => (actionMap, this.name) = (map, name);

        public string name { get; }
        public InputActionMap actionMap { get; }
        public bool enabled => actionMap.enabled;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            Vector2 value = enabled ? Evaluate(out _) : Vector2.zero;
            if (typeof(TValue) == typeof(Vector2))
                return (TValue)(object)value;
            if (typeof(TValue) == typeof(float))
                return (TValue)(object)value.x;
            throw new InvalidOperationException($"Action '{name}' cannot be read as {typeof(TValue).Name}.");
        }

        // Unity's default press point is 0.5 of full actuation.
        public bool IsPressed() => enabled && Evaluate(out _).magnitude >= 0.5f;

        public bool WasPressedThisFrame()
        {
            bool pressed = false;
            if (enabled)
                Evaluate(out pressed);
            return pressed;
        }

        // The most actuated binding wins, as Unity resolves conflicts for value actions. A button
        // reads as (value, 0), so a float action takes x.
        Vector2 Evaluate(out bool pressedThisFrame)
        {
            Vector2 best = Vector2.zero;
            pressedThisFrame = false;
            List<InputBinding> bindings = actionMap.bindings;
            for (int index = 0; index < bindings.Count; index++)
            {
                InputBinding binding = bindings[index];
                if (binding.isPartOfComposite || !InputActionAsset.Same(binding.action, name) || actionMap.Masked(binding))
                    continue;
                Vector2 value = binding.isComposite ? Composite(index, ref pressedThisFrame) : Read(binding.path, ref pressedThisFrame);
                if (value.sqrMagnitude > best.sqrMagnitude)
                    best = value;
            }
            return best;
        }

        static Vector2 Read(string path, ref bool pressedThisFrame)
        {
            InputControl control = InputHost.FindControl(path);
            if (control is Vector2Control vector)
                return vector.ReadValue();
            if (control is not ButtonControl button)
                return Vector2.zero;
            pressedThisFrame |= button.wasPressedThisFrame;
            return new Vector2(button.ReadValue(), 0f);
        }

        // A 2D vector composite from its up/down/left/right parts, normalized like Unity's default
        // mode so diagonals keep unit length.
        Vector2 Composite(int index, ref bool pressedThisFrame)
        {
            float up = 0f, down = 0f, left = 0f, right = 0f;
            List<InputBinding> bindings = actionMap.bindings;
            for (int part = index + 1; part < bindings.Count && bindings[part].isPartOfComposite; part++)
            {
                if (actionMap.Masked(bindings[part]))
                    continue;
                float amount = Read(bindings[part].path, ref pressedThisFrame).x;
                switch (bindings[part].name.ToLowerInvariant())
                {
                    case "up": up = Math.Max(up, amount); break;
                    case "down": down = Math.Max(down, amount); break;
                    case "left": left = Math.Max(left, amount); break;
                    case "right": right = Math.Max(right, amount); break;
                }
            }
            return new Vector2(right - left, up - down).normalized;
        }
    }
}

namespace UnityEngine
{
    public static partial class EngineHost
    {
        public static void SetKey(string key, bool down) =>
            (InputHost.FindButton(key) ?? throw new ArgumentException($"Unknown key '{key}'.")).Set(down);

        public static void MoveMouse(float dx, float dy) => Mouse.current.delta.value += new Vector2(dx, dy);
    }
}
