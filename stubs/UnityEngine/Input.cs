// Stand-in for Unity's Input System package (devices, controls and .inputactions action maps),
// written for this project because the engine cannot run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Set(bool down)
        {
            wasPressedThisFrame |= down && !isPressed;
            isPressed = down;
        }

        internal override void EndFrame() => wasPressedThisFrame = false;
    }

    public class KeyControl : ButtonControl { }

    public class Vector2Control : InputControl
    {
        internal Vector2 value;

        internal override void EndFrame() => value = Vector2.zero;
    }
}

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal abstract void EndFrame();
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Never null in this stub, unlike Unity, whose Keyboard.current is null when no keyboard
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new();
        public KeyControl gKey => (KeyControl)InputHost.controls["<Keyboard>/g"];
    }

    public sealed class Mouse
    {
        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public Vector2Control delta { get; } = new();
    }

    internal static class InputHost
    {
        // Every control by its binding path, such as "<Keyboard>/w".
        internal static readonly Dictionary<string, InputControl> controls = new(StringComparer.OrdinalIgnoreCase)
        {
            ["<Mouse>/leftButton"] = Mouse.current.leftButton,
            ["<Mouse>/delta"] = Mouse.current.delta
        };

        static InputHost()
        {
            foreach (string key in new[] { "w", "a", "s", "d", "space", "leftShift", "leftCtrl", "g" })
                controls["<Keyboard>/" + key] = new KeyControl();
        }

        internal static void EndFrame()
        {
            foreach (InputControl control in controls.Values)
                control.EndFrame();
        }

        internal static void Reset()
        {
            foreach (ButtonControl button in controls.Values.OfType<ButtonControl>())
                button.Set(false);
            EndFrame();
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

        /// <summary>
        /// Matches the map by name only, while Unity also accepts the map's id.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false) =>
            maps.Find(map => Same(map.name, nameOrId))
                ?? (throwIfNotFound ? throw new ArgumentException($"No action map '{nameOrId}' in '{name}'.") : null);

        public static InputActionAsset FromJson(string json)
        {
            AssetData data = JsonSerializer.Deserialize<AssetData>(json);
            var asset = new InputActionAsset { name = data.name };
            asset.maps.AddRange(data.maps.Select(map => new InputActionMap(map.name, map.actions.Select(action => action.name), map.bindings)));
            return asset;
        }

        internal static bool Same(string first, string second) => string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

        // The layout of an .inputactions file; other properties there are ignored.
        sealed record AssetData(string name, List<MapData> maps);
        sealed record MapData(string name, List<ActionData> actions, List<InputBinding> bindings);
        sealed record ActionData(string name);
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actions = new();
        internal readonly List<InputBinding> bindings = new();

        internal InputActionMap(string name, IEnumerable<string> actionNames, IEnumerable<InputBinding> bindings)
        {
            this.name = name;
            actions.AddRange(actionNames.Select(action => new InputAction(this, action)));
            this.bindings.AddRange(bindings);
        }

        public string name { get; }
        public bool enabled { get; private set; }
        public InputBinding? bindingMask { get; set; }

        /// <summary>
        /// Matches the action by name only, while Unity also accepts the action's id.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false) =>
            actions.Find(action => InputActionAsset.Same(action.name, actionNameOrId))
                ?? (throwIfNotFound ? throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'.") : null);

        /// <summary>
        /// Only sets a flag that the read methods check, whereas Unity also enables each action in
        /// the map.
        /// </summary>
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;
        public void Dispose() => Disable();

        public InputActionMap Clone() => new(name, actions.Select(action => action.name), bindings) { bindingMask = bindingMask };

        // Composite parts carry the groups; the composite itself stands or falls with its parts.
        internal bool Masked(InputBinding binding) =>
            bindingMask?.groups is { Length: > 0 } group && !binding.isComposite
                && Array.IndexOf((binding.groups ?? "").Split(';'), group) < 0;
    }

    public sealed class InputAction
    {
        static readonly string[] Sides = { "up", "down", "left", "right" };

        internal InputAction(InputActionMap map, string name) => (actionMap, this.name) = (map, name);

        public string name { get; }
        public InputActionMap actionMap { get; }

        /// <summary>
        /// Only Vector2 works here, because any other TValue fails the unboxing cast with
        /// InvalidCastException. Unity instead returns the value in the requested type, for example
        /// a float through ReadValue&lt;float&gt; on a button action.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => (TValue)(object)(actionMap.enabled ? Evaluate().value : Vector2.zero);

        // Unity's default press point is 0.5 of full actuation.
        public bool IsPressed() => actionMap.enabled && Evaluate().value.magnitude >= 0.5f;
        public bool WasPressedThisFrame() => actionMap.enabled && Evaluate().pressedThisFrame;

        // The most actuated binding wins, as Unity resolves conflicts for value actions. A button
        // reads as (value, 0).
        (Vector2 value, bool pressedThisFrame) Evaluate()
        {
            Vector2 best = Vector2.zero;
            bool pressed = false;
            List<InputBinding> bindings = actionMap.bindings;
            for (int index = 0; index < bindings.Count; index++)
            {
                InputBinding binding = bindings[index];
                if (binding.isPartOfComposite || !InputActionAsset.Same(binding.action, name) || actionMap.Masked(binding))
                    continue;
                Vector2 value = binding.isComposite ? Composite(index, ref pressed) : Read(binding.path, ref pressed);
                if (value.sqrMagnitude > best.sqrMagnitude)
                    best = value;
            }
            return (best, pressed);
        }

        static Vector2 Read(string path, ref bool pressedThisFrame)
        {
            InputControl control = InputHost.controls.GetValueOrDefault(path);
            if (control is Vector2Control vector)
                return vector.value;
            if (control is not ButtonControl button)
                return Vector2.zero;
            pressedThisFrame |= button.wasPressedThisFrame;
            return new Vector2(button.isPressed ? 1f : 0f, 0f);
        }

        // A 2D vector composite from its up/down/left/right parts, normalized like Unity's default
        // mode so diagonals keep unit length.
        Vector2 Composite(int index, ref bool pressedThisFrame)
        {
            float[] amounts = new float[Sides.Length];
            foreach (InputBinding part in actionMap.bindings.Skip(index + 1).TakeWhile(binding => binding.isPartOfComposite))
            {
                if (actionMap.Masked(part))
                    continue;
                float amount = Read(part.path, ref pressedThisFrame).x;
                int side = Array.IndexOf(Sides, part.name.ToLowerInvariant());
                if (side >= 0)
                    amounts[side] = Math.Max(amounts[side], amount);
            }
            return new Vector2(amounts[3] - amounts[2], amounts[0] - amounts[1]).normalized;
        }
    }
}

namespace UnityEngine
{
    public static partial class EngineHost
    {
        public static void SetKey(string key, bool down) =>
            ((InputHost.controls.GetValueOrDefault("<Keyboard>/" + key) ?? InputHost.controls.GetValueOrDefault("<Mouse>/" + key))
                as ButtonControl ?? throw new ArgumentException($"Unknown key '{key}'.")).Set(down);

        public static void MoveMouse(float dx, float dy) => Mouse.current.delta.value += new Vector2(dx, dy);
    }
}
