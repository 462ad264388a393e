using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace VelriRen.Layout
{
/// <summary>
/// What the Move panel offers to move: one element, found by
/// <see cref="LayoutDiscovery"/>.
/// </summary>
internal sealed class LayoutTarget
{
    /// <summary>
    /// Example: child "healthpanel" under root "hudroot" gets "hudroot/healthpanel". The first
    /// segment is the root object's name, not the category.
    /// </summary>
    public string Id;                    // category/path, unique even when a name repeats
    public string Leaf;                  // the element's own name
    public string Label;                 // the name the panel shows
    public string Category;              // "HUD", "Messages", "Menus" - the panel's section
    public int Depth;                    // nesting level, for the indented list view
    /// <summary>
    /// Looks up the element again from its root on each call, instead of holding a transform the
    /// game may destroy.
    /// </summary>
    public System.Func<RectTransform> Resolve;   // re-resolved every pass - the panel's windows destroy and rebuild
    public bool IsGroup;                 // has a layout component or two or more children
    public bool CanScale = true;
}

/// <summary>
/// Finds the elements under the game's own UI roots that the Move panel offers
/// to move.
/// </summary>
/// <remarks>
/// What is not found: anything whose name starts with <see cref="ObjectPrefix"/>
/// - the mod's own elements - and the full-screen overlays listed in
/// <c>Excluded</c>.
/// </remarks>
internal static class LayoutDiscovery
{
    /// <summary>
    /// Any child whose name starts with this is skipped during the walk, along with everything
    /// beneath it.
    /// </summary>
    public const string ObjectPrefix = "VikingOS";

    // The game's own roots. A resolver rather than a reference, because the HUD
    // destroys and rebuilds its children.
    private static Transform IngameGui()
    {
        if (Hud.instance != null && Hud.instance.transform.parent != null)
            return Hud.instance.transform.parent;
        return null;
    }

    private static Transform InGui(string child)
    {
        Transform gui = IngameGui();
        return gui != null ? gui.Find(child) : null;
    }

    /// <summary>
    /// Resolvers, not transforms, so a rebuilt window is found again. Several roots can share one
    /// category.
    /// </summary>
    private static readonly (string, Func<Transform>)[] Roots =
    {
        ("HUD", () => Hud.instance != null ? Hud.instance.transform.Find("hudroot") : null),
        ("Inventory", () => InventoryGui.instance != null ? InventoryGui.instance.transform.Find("root") : null),
        ("Chat", () => Chat.instance != null && Chat.instance.m_chatWindow != null ? Chat.instance.m_chatWindow : null),
        ("Dialogue", () => Chat.instance != null ? Chat.instance.transform : null),
        ("Messages", () => InGui("TopLeftMessage")),
        ("Messages", () => InGui("ClosedCaptions")),
        ("Messages", () => InGui("Tutorial")),
        ("Messages", () => InGui("JoinCodeOverlay")),
        ("Trader", () => StoreGui.instance != null ? StoreGui.instance.transform : null),
        ("Texts", () => InGui("TextViewer")),
        ("Barber", () => InGui("BarberGui")),
        ("Menus", () => InGui("Menu")),
        ("Menus", () => InGui("UnifiedPopup")),
        ("Menus", () => InGui("ConnectionPanel")),
    };

    // Never offered: the whole-tree root, the full-screen overlays and the
    // mod's own root.
    private static readonly HashSet<string> Excluded = new()
    {
        "hudroot",
        "Damaged", "LavaWarning", "LoadingBlack", "Loading", "Sleeping", "Teleporting", // the full-screen overlays
        ObjectPrefix,
    };

    // Plain labels for the game's own part names. A name missing from here is
    // shown as itself.
    private static readonly Dictionary<string, string> FriendlyNames = new()
    {
        { "healthpanel", "Health panel" },
        { "staminapanel", "Stamina bar" }, { "eitrpanel", "Eitr bar" }, { "adrenalinepanel", "Adrenaline bar" },
        { "StatusEffects", "Status effects" },
        { "HotKeyBar", "Hotbar" },
        { "MiniMap", "Minimap (both)" }, { "small", "Minimap (small)" }, { "large", "Minimap (large)" },
        { "crosshair", "Crosshair group" },
        { "GuardianPower", "Guardian power" }, { "EventBar", "Event bar" },
        { "action_progress", "Action progress bar" },
        { "BuildHud", "Build menu" }, { "ShipHud", "Ship HUD" }, { "MountHud", "Mount panel" },
        { "Player", "Inventory panel" }, { "Crafting", "Crafting panel" },
        { "Info", "Item info panel" }, { "Container", "Container panel" },
        { "root", "Chat box" },
    };

    public static IReadOnlyList<LayoutTarget> All => _found;
    public static bool HasRun => _discovered;

    private static readonly List<LayoutTarget> _found = new();
    private static bool _discovered = false;

    public static void Discover()
    {
        // Each run starts from an empty list, so calling it again does not add duplicates.
        _found.Clear();
        foreach (var (category, resolve) in Roots)
        {
            Transform root;
            // A resolver that throws, for example while the game is tearing down, skips only that
            // root.
            try { root = resolve(); }
            catch { continue; }
            if (root == null) continue;
            // The root itself is never listed, only its descendants, starting at depth 0.
            Walk(root, resolve, category, root.name, depth: 0);
        }

        _discovered = true;
        Diagnostics.Trace(() => $"layout: discovered {_found.Count} adjustable elements");
    }

    private static void Walk(Transform parent, Func<Transform> rootResolver, string category, string pathSoFar, int depth)
    {
        // Three levels by default: a panel, its rows, and a row's contents.
        // Beyond that the list stops being a choice and becomes decoration the
        // player has to scroll past.
        if (depth > MaxDepth) return;

        for (int i = 0; i < parent.childCount; i++)
        {
            var child = parent.GetChild(i);
            // Only RectTransforms can be moved, and a plain Transform's subtree is not walked
            // either.
            if (!(child is RectTransform)) continue;
            if (Excluded.Contains(child.name)) continue;
            // Ordinal comparison, so culture settings cannot change which names match.
            if (child.name.StartsWith(ObjectPrefix, StringComparison.Ordinal)) continue; // our own elements

            // Example: pathSoFar "hudroot/healthpanel", child "bar" gives id
            // "hudroot/healthpanel/bar" and localPath "healthpanel/bar", a path relative to the
            // root for Transform.Find.
            string id = pathSoFar + "/" + child.name;
            string localPath = id.Substring(id.IndexOf('/') + 1);
            _found.Add(new LayoutTarget
            {
                Id = id,
                Leaf = child.name,
                Label = FriendlyNames.TryGetValue(child.name, out var friendly) ? friendly : child.name,
                Category = category,
                Depth = depth,
                IsGroup = IsGroup(child, depth),
                Resolve = () =>
                {
                    Transform root = rootResolver();
                    return root != null ? root.Find(localPath) as RectTransform : null;
                },
            });

            // Recursion stops through the depth check at the top of Walk. With MaxDepth 2, depths
            // 0, 1 and 2 are listed.
            Walk(child, rootResolver, category, id, depth + 1);
        }
    }

    // A group is something with children to move as a whole - a layout
    // component or two or more children.
    private static bool IsGroup(Transform t, int depth)
    {
        // At the last listed depth the children are never registered, so the element is not
        // treated as a group.
        if (depth >= MaxDepth) return false; // nothing registers below the cap anyway
        if (t.GetComponent<LayoutGroup>() != null) return true;
        int children = 0;
        for (int i = 0; i < t.childCount; i++)
            if (t.GetChild(i) is RectTransform && ++children >= 2) return true;
        return false;
    }

    // How deep the Move panel's list goes - two by default, or the config
    // setting when there is one.
    private static int MaxDepth => Configuration.ConfigManager.layoutDepth == null
        ? 2 : Configuration.ConfigManager.layoutDepth.Value;
}
}
