// Stand-in for BoneLib (the game's modding library), not the real library: BoneMenu pages.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    /// <summary>A menu page: a list of elements, some of which link to sub-pages.</summary>
    public class Page
    {
        public static Page Root { get; } = new Page("BoneMenu", new Color(1f, 1f, 1f));

        private readonly List<Element> _elements = new List<Element>();

        public Page(string name, Color color)
        {
            Name = name;
        }

        public string Name { get; }
        public IReadOnlyList<Element> Elements => _elements;

        /// <summary>Makes a sub-page; with createLink, a link to it is added here.</summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color);
            if (createLink) _elements.Add(new PageLinkElement(name, color, page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
            => Add(new FunctionElement(name, color, callback));

        public IntElement CreateInt(string name, Color color, int startingValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new IntElement(name, color, startingValue, increment, minValue, maxValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback)
            => Add(new BoolElement(name, color, startingValue, callback));

        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback)
            => Add(new EnumElement(name, color, startingValue, callback));

        public void RemoveAll() => _elements.Clear();

        /// <summary>Removes the link to the given sub-page.</summary>
        public void RemovePage(Page page) => _elements.RemoveAll(e => e is PageLinkElement link && link.LinkedPage == page);

        private T Add<T>(T element) where T : Element
        {
            _elements.Add(element);
            return element;
        }
    }
}
