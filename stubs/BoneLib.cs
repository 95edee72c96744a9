/*
 * Plain stand-in for BoneLib: player access (read from the stand-in game, StandIn.World), game
 * hooks the host raises, the BoneMenu pages and buttons the host opens and presses, the menu
 * object that is active while the menu is open, and notifications printed as "[notify] text".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager => StandIn.World.Rig ? StandIn.World.Rig : null;
        public static Il2CppSLZ.VRMK.Avatar Avatar => StandIn.World.Avatar ? StandIn.World.Avatar : null;
        public static Transform Head => StandIn.World.Head ? StandIn.World.Head : null;
        public static Hand LeftHand => StandIn.World.LeftHand ? StandIn.World.LeftHand : null;
        public static Hand RightHand => StandIn.World.RightHand ? StandIn.World.RightHand : null;
        public static BaseController LeftController => StandIn.World.LeftController ? StandIn.World.LeftController : null;
        public static BaseController RightController => StandIn.World.RightController ? StandIn.World.RightController : null;
        public static PhysicsRig PhysicsRig => RigManager ? RigManager.physicsRig : null;
        public static GameObject GetObjectInHand(Hand hand) => hand && hand.AttachedObject ? hand.AttachedObject : null;
    }

    public struct LevelInfo
    {
        public string title, barcode;
    }

    /// <summary>Game events; the stand-in game raises them.</summary>
    public static class Hooking
    {
        public static Action<RigManager> OnPlayerDeath;
        public static Action<LevelInfo> OnLevelLoading, OnLevelLoaded;
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public virtual string ElementName { get; set; }
        public Color ElementColor { get; set; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        internal FunctionElement(string name, Color color, Action callback) { ElementName = name; ElementColor = color; _callback = callback; }
        public void Press() => _callback?.Invoke();
    }

    /// <summary>The entry that opens a sub page; it shows the page's current name.</summary>
    public sealed class PageLinkElement : Element
    {
        public Page Page { get; }
        internal PageLinkElement(Page page) { Page = page; }
        public override string ElementName { get => Page.Name; set => Page.Name = value; }
    }

    public sealed class Page
    {
        public static Page Root { get; private set; } = new("BoneMenu", Color.white, null);
        public string Name { get; set; }
        public Color Color { get; set; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new();
        private Page(string name, Color color, Page parent) { Name = name; Color = color; Parent = parent; }

        /// <summary>
        /// The maxElements argument is ignored in this stub, so a page keeps all of its entries on
        /// itself. BoneLib instead spreads entries past that count over extra pages.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, this);
            if (createLink) Elements.Add(new PageLinkElement(page));
            return page;
        }
        public FunctionElement CreateFunction(string name, Color color, Action callback)
        {
            var element = new FunctionElement(name, color, callback);
            Elements.Add(element);
            return element;
        }
        public void Remove(Element element) => Elements.Remove(element);
        public void RemoveAll() => Elements.Clear();

        /// <summary>A new, empty menu for a new game session.</summary>
        public static void ResetRoot() { Root = new Page("BoneMenu", Color.white, null); Menu.CurrentPage = null; Menu.OnPageOpened = null; }
    }

    public static class Menu
    {
        public static Page CurrentPage { get; internal set; }
        public static Action<Page> OnPageOpened;

        /// <summary>Shows the page; the stand-in prints it with its entries.</summary>
        public static void OpenPage(Page page)
        {
            CurrentPage = page;
            StandIn.Log.Line($"[menu] {page.Name}: " + string.Join(" | ", page.Elements.Select(e => e.ElementName)));
            OnPageOpened?.Invoke(page);
        }

        public static void DestroyPage(Page page)
        {
            page.Parent?.Elements.RemoveAll(e => e is PageLinkElement link && link.Page == page);
            page.Elements.Clear();
            if (CurrentPage == page) CurrentPage = page.Parent;
        }
    }
}

namespace BoneLib.BoneMenu.UI
{
    /// <summary>The menu panel; its object is active while the menu is open.</summary>
    public class GUIMenu : MonoBehaviour
    {
        public static GUIMenu Instance => StandIn.World.MenuPanel ? StandIn.World.MenuPanel : null;
    }
}

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public sealed class Notification
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public bool ShowTitleOnPopup { get; set; }
        public float PopupLength { get; set; } = 2f;
        public NotificationType Type { get; set; }
    }

    public static class Notifier
    {
        /// <summary>
        /// Only the message is printed here. BoneLib shows a popup, where Title, ShowTitleOnPopup,
        /// PopupLength and Type also shape what appears.
        /// </summary>
        public static void Send(Notification notification) => StandIn.Log.Line("[notify] " + notification.Message);
    }
}
