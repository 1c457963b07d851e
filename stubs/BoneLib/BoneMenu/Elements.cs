// Stand-in for BoneLib (the game's modding library), not the real library: BoneMenu elements.
using System;
using System.Globalization;
using System.Numerics;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    /// <summary>
    /// A menu row. Host hooks: <see cref="Press"/> (what a click does), <see cref="TrySetValue"/>
    /// (set from text, as the player would by stepping) and <see cref="ValueText"/> (for listing).
    /// </summary>
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; set; }
        public Color ElementColor { get; set; }

        public virtual string ValueText => "";
        public virtual void Press() { }
        public virtual bool TrySetValue(string text) => false;
    }

    public class FunctionElement : Element
    {
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => Callback = callback;

        public Action Callback { get; }

        public override void Press() => Callback?.Invoke();
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(string name, Color color, Page page) : base(name, color) => LinkedPage = page;

        public Page LinkedPage { get; }

        public override string ValueText => ">";
    }

    /// <summary>A row that holds a value and hands every new one to its callback.</summary>
    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;

        protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public T Value { get; private set; }

        public virtual void SetValue(T value)
        {
            Value = value;
            _callback?.Invoke(Value);
        }
    }

    /// <summary>A number that a press steps by its increment, kept within its range (IntElement, FloatElement).</summary>
    public abstract class NumberElement<T> : ValueElement<T> where T : struct, INumber<T>
    {
        private readonly T _increment, _min, _max;
        private readonly NumberStyles _styles;

        protected NumberElement(string name, Color color, T value, T increment, T min, T max, Action<T> callback, NumberStyles styles)
            : base(name, color, value, callback)
        {
            _increment = increment;
            _min = min;
            _max = max;
            _styles = styles;
        }

        /// <summary>Clamps to the range, keeps it and hands it to the callback.</summary>
        public override void SetValue(T value) => base.SetValue(T.Clamp(value, _min, _max));

        public override void Press() => SetValue(Value + _increment);

        public override bool TrySetValue(string text)
        {
            if (!T.TryParse(text, _styles, CultureInfo.InvariantCulture, out T value)) return false;
            SetValue(value);
            return true;
        }
    }

    public class IntElement : NumberElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            : base(name, color, value, increment, min, max, callback, NumberStyles.Integer) { }

        public override string ValueText => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class FloatElement : NumberElement<float>
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color, value, increment, min, max, callback, NumberStyles.Float) { }

        public override string ValueText => Value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public class BoolElement : ValueElement<bool>
    {
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }

        public override string ValueText => Value ? "On" : "Off";

        public override void Press() => SetValue(!Value);

        public override bool TrySetValue(string text)
        {
            if (string.Equals(text, "on", StringComparison.OrdinalIgnoreCase)) text = "true";
            if (string.Equals(text, "off", StringComparison.OrdinalIgnoreCase)) text = "false";
            if (!bool.TryParse(text, out bool value)) return false;
            SetValue(value);
            return true;
        }
    }

    public class EnumElement : ValueElement<Enum>
    {
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color, value, callback) { }

        public override string ValueText => Value.ToString();

        /// <summary>Steps to the enum's next value, wrapping to the first.</summary>
        public override void Press()
        {
            var values = Enum.GetValues(Value.GetType());
            int index = Array.IndexOf(values, Value);
            SetValue((Enum)values.GetValue((index + 1) % values.Length));
        }

        /// <summary>Takes a value name (any case) of the element's enum.</summary>
        public override bool TrySetValue(string text)
        {
            if (!Enum.TryParse(Value.GetType(), text, true, out object value) || !Enum.IsDefined(Value.GetType(), value)) return false;
            SetValue((Enum)value);
            return true;
        }
    }

    // Only named by a type check: no page makes one.
    public class StringElement : Element
    {
        private StringElement() : base("", default) { }
    }
}
