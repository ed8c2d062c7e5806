// Stands in for BoneLib's BoneMenu, the game's in-game mod menu: pages of named elements kept with their callbacks, which a host can list and press.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    /// <summary>A menu page: its elements in the order made; a sub-page made with a link shows up here as a <see cref="PageLinkElement"/>.</summary>
    public class Page
    {
        private readonly List<Element> elements = new List<Element>();

        /// <summary>The menu's top page.</summary>
        public static Page Root { get; } = new Page("Root", Color.white);

        private Page(string name, Color color) { Name = name; Color = color; }

        public string Name { get; }
        public Color Color { get; }
        public IReadOnlyList<Element> Elements => elements;

        /// <summary>The first element on this page with this name, or null.</summary>
        public Element Find(string name)
        {
            foreach (Element element in elements) if (element.Name == name) return element;
            return null;
        }

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            if (createLink) elements.Add(new PageLinkElement(name, color, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
            => Add(new BoolElement(name, color, startingValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));

        public void RemoveAll() => elements.Clear();

        private T Add<T>(T element) where T : Element
        {
            elements.Add(element);
            return element;
        }
    }

    /// <summary>One line of a page. <see cref="Press"/> is what a player's click on it does.</summary>
    public abstract class Element
    {
        private protected Element(string name, Color color) { Name = name; Color = color; }

        public string Name { get; }
        public Color Color { get; }

        public abstract void Press();
    }

    /// <summary>Opens a sub-page; pressing it does nothing else.</summary>
    public sealed class PageLinkElement : Element
    {
        internal PageLinkElement(string name, Color color, Page page) : base(name, color) { Page = page; }

        public Page Page { get; }

        public override void Press() { }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action callback;

        internal FunctionElement(string name, Color color, Action callback) : base(name, color) { this.callback = callback; }

        public override void Press() => callback?.Invoke();
    }

    /// <summary>A switch. Setting <see cref="Value"/> only changes what it shows; a press or <see cref="Set"/> calls back.</summary>
    public sealed class BoolElement : Element
    {
        private readonly Action<bool> callback;

        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; this.callback = callback; }

        public bool Value { get; set; }

        public override void Press() => Set(!Value);

        public void Set(bool value)
        {
            Value = value;
            callback?.Invoke(value);
        }
    }

    /// <summary>A choice among an enum's values; a press steps to the next one (wrapping round) and calls back.</summary>
    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> callback;

        internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; this.callback = callback; }

        public Enum Value { get; private set; }

        public override void Press()
        {
            Array values = Enum.GetValues(Value.GetType());
            Set((Enum)values.GetValue((Array.IndexOf(values, Value) + 1) % values.Length));
        }

        public void Set(Enum value)
        {
            Value = value;
            callback?.Invoke(value);
        }
    }

    /// <summary>A number stepped by its increment within its bounds; a press steps it up, and past the top it comes round to the bottom.</summary>
    public sealed class FloatElement : Element
    {
        private readonly Action<float> callback;

        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value; Increment = increment; MinValue = min; MaxValue = max; this.callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }

        public override void Press() => Set(Value + Increment > MaxValue + Increment * 0.001f ? MinValue : Value + Increment);

        public void Set(float value)
        {
            Value = Mathf.Clamp(value, MinValue, MaxValue);
            callback?.Invoke(Value);
        }
    }
}
