/*
 * Stand-in for BoneLib, the game's modding library: its BoneMenu pages and elements, and its
 * notifications. Nothing is drawn: pages keep their elements in creation order for the host to
 * read and press, and dialogs and notifications are printed to the console.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string ElementName { get; set; }
        public string Tooltip { get; private set; } = "";

        // The color is not kept: nothing is drawn.
        public Element(string name, Color color)
        {
            ElementName = name;
        }

        public void SetTooltip(string text) { Tooltip = text; }
    }

    public class FunctionElement : Element
    {
        public Action Callback { get; }

        public FunctionElement(string name, Color color, Action callback) : base(name, color)
        {
            Callback = callback;
        }
    }

    public class StringElement : Element
    {
        public string Value { get; set; }
        public Action<string> Callback { get; }

        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }
    }

    public class BoolElement : Element
    {
        public bool Value { get; set; }
        public Action<bool> Callback { get; }

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            Callback = callback;
        }
    }

    // The element in a page that opens a sub page.
    public class PageLinkElement : Element
    {
        public Page Page { get; }

        public PageLinkElement(Page page) : base(page.Name, Color.white)
        {
            Page = page;
        }
    }

    public class Page
    {
        public static Page Root { get; } = new Page("BoneMenu", null);

        public string Name { get; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new List<Element>();

        private Page(string name, Page parent)
        {
            Name = name;
            Parent = parent;
        }

        public Page CreatePage(string name, Color color)
        {
            Page page = new Page(name, this);
            Elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            return Add(new FunctionElement(name, color, callback));
        }

        public StringElement CreateString(string name, Color color, string value, Action<string> callback)
        {
            return Add(new StringElement(name, color, value, callback));
        }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
        {
            return Add(new BoolElement(name, color, value, callback));
        }

        public void RemoveAll() { Elements.Clear(); }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; } = Page.Root;

        /// <summary>
        /// Only CurrentPage changes here, while BoneLib also brings the page up in the game's menu.
        /// </summary>
        public static void OpenPage(Page page) { CurrentPage = page; }

        public static void DisplayDialog(string title, string message)
        {
            Console.WriteLine("[Dialog] " + title + "\n" + message);
        }
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType
    {
        Information,
        Warning,
        Error,
        Success
    }

    public class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; }
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            // PopupLength and ShowTitleOnPopup are ignored here and the title is always printed,
            // while BoneLib's notifier uses them for how long the popup stays and whether the
            // title shows on it.
            Console.WriteLine("[" + notification.Type + "] " + notification.Title + ": " + notification.Message);
        }
    }
}
