// Stand-in for BoneLib (the game's modding library), not the real library: BoneMenu elements.
using System;
using System.Globalization;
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

    public class IntElement : Element
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            Callback = callback;
        }

        public int Value { get; private set; }
        public int Increment { get; }
        public int MinValue { get; }
        public int MaxValue { get; }
        public Action<int> Callback { get; }

        public override string ValueText => Value.ToString(CultureInfo.InvariantCulture);

        /// <summary>Clamps to the range, keeps it and hands it to the callback.</summary>
        public void SetValue(int value)
        {
            Value = Math.Clamp(value, MinValue, MaxValue);
            Callback?.Invoke(Value);
        }

        public override void Press() => SetValue(Value + Increment);

        public override bool TrySetValue(string text)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)) return false;
            SetValue(value);
            return true;
        }
    }

    public class FloatElement : Element
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            Callback = callback;
        }

        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public Action<float> Callback { get; }

        public override string ValueText => Value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>Clamps to the range, keeps it and hands it to the callback.</summary>
        public void SetValue(float value)
        {
            Value = Math.Clamp(value, MinValue, MaxValue);
            Callback?.Invoke(Value);
        }

        public override void Press() => SetValue(Value + Increment);

        public override bool TrySetValue(string text)
        {
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) return false;
            SetValue(value);
            return true;
        }
    }

    public class BoolElement : Element
    {
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }

        public bool Value { get; private set; }
        public Action<bool> Callback { get; }

        public override string ValueText => Value ? "On" : "Off";

        public void SetValue(bool value)
        {
            Value = value;
            Callback?.Invoke(Value);
        }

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

    public class EnumElement : Element
    {
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }

        public Enum Value { get; private set; }
        public Action<Enum> Callback { get; }

        public override string ValueText => Value.ToString();

        public void SetValue(Enum value)
        {
            Value = value;
            Callback?.Invoke(Value);
        }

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

    public class StringElement : Element
    {
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }

        public string Value { get; private set; }
        public Action<string> Callback { get; }

        public override string ValueText => Value;

        public override bool TrySetValue(string text)
        {
            Value = text;
            Callback?.Invoke(Value);
            return true;
        }
    }
}
