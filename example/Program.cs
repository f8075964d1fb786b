// The host's part, done as the loader, the engine and a player would: loads the plug-ins, builds a small world, opens
// the inventory, runs each action as a click or a move and prints what the crafting panel shows after it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using AzuAntiArthriticCrafting;
using AzuAntiArthriticCrafting.Patches;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleFoodSorting.Example;

/// <summary>
/// Each Host loads the plug-ins into fresh statics, builds a world from a text file, and leaves the
/// window open on the craft tab. Act drives the window like a player would, and Panel reads it back
/// as text, so Main and the tests see the same output.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// One recipe row as read back. Y is its anchoredPosition.y: 0 for the top slot, then one
    /// negative step per row. Bar holds the widths of the stat bar's segments, or null when the row
    /// has no active bar child.
    /// </summary>
    public record Row(string Name, float Y, bool Shown, float[] Bar);

    public readonly InventoryGui Gui;

    /// <summary>
    /// Recipe, cook and ferment lines look items up here with the indexer. Their item lines must
    /// therefore come earlier in the file, or the lookup throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, ItemDrop>        items     = new();
    /// <summary>
    /// Filled on first mention by Station, so a recipe line and an "at" line that name the same
    /// station share one CraftingStation.
    /// </summary>
    private readonly Dictionary<string, CraftingStation> stations  = new();
    /// <summary>
    /// Maps an item to what it cooks or ferments into, for Panel's "-&gt;" text. TryAdd keeps the
    /// first conversion listed for an item, and later ones reach only the station lists.
    /// </summary>
    private readonly Dictionary<string, string>          cooksInto = new();

    public Host(string worldPath, bool aaa)
    {
        // Patches and the plug-ins' statics outlive a load, so each load starts from none.
        new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
        new Harmony(AzuAntiArthriticCraftingPlugin.Guid).UnpatchAll(AzuAntiArthriticCraftingPlugin.Guid);
        // The stub's plug-in table is static. Without clearing it, an AAA entry left by an earlier
        // Host would still turn on "page" and the AAA part of Panel.
        Chainloader.PluginInfos.Clear();
        // The page number is a static in the paginator. It is clamped only on the next list
        // update, so a Host that paged to 2 would otherwise pass page 2 on to the next one.
        PaginatorPatches.CraftingWindowPage = 1;

        // The loader adds AAA first, since the plug-in soft-depends on it.
        var loader = new GameObject("BepInEx_Manager");
        if (aaa) Load(loader, typeof(AzuAntiArthriticCraftingPlugin));
        Load(loader, typeof(Plugin));

        // Adding a component runs its Awake at once, which sets ZNetScene.instance and
        // Player.m_localPlayer before any world line needs them.
        var scene     = new GameObject("_NetScene").AddComponent<ZNetScene>();
        var player    = new GameObject("Player").AddComponent<Player>();
        var cooking   = new GameObject("piece_cookingstation").AddComponent<CookingStation>();
        var fermenter = new GameObject("fermenter").AddComponent<Fermenter>();
        scene.m_prefabs.AddRange(new[] { cooking.gameObject, fermenter.gameObject });

        // Words are split on spaces, with empty ones dropped. A blank line gives null from
        // FirstOrDefault, and an unknown first word matches no case, so both are skipped. For
        // example, "item Jam 14 40 0" sets food 14, stamina 40 and eitr 0.
        foreach (string[] w in File.ReadLines(worldPath).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
        {
            switch (w.FirstOrDefault())
            {
                case "item":
                    var item = items[w[1]] = new GameObject(w[1]).AddComponent<ItemDrop>();
                    var s    = item.m_itemData.m_shared;
                    (s.m_name, s.m_food, s.m_foodStamina, s.m_foodEitr) = (w[1], float.Parse(w[2]), float.Parse(w[3]), float.Parse(w[4]));
                    scene.m_prefabs.Add(item.gameObject);
                    break;
                case "recipe":
                    // The recipe's station comes from Station, which creates it on first mention.
                    player.m_knownRecipes.Add(new Recipe { m_item = items[w[1]], m_craftingStation = Station(w[2]) });
                    break;
                case "cook":
                    cooking.m_conversion.Add(new CookingStation.ItemConversion { m_from = items[w[1]], m_to = items[w[2]] });
                    cooksInto.TryAdd(w[1], w[2]);
                    break;
                case "ferment":
                    fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = items[w[1]], m_to = items[w[2]] });
                    cooksInto.TryAdd(w[1], w[2]);
                    break;
                case "at":
                    // When several "at" lines appear, the last one decides where the player
                    // stands.
                    player.m_currentStation = Station(w[1]);
                    break;
            }
        }

        // The window's root needs a RectTransform, because Awake parents its buttons and lists
        // under it. Show rebuilds the list from m_knownRecipes, so the world must be loaded before
        // this runs.
        Gui = new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        Gui.Show();
    }

    /// <summary>
    /// The table entry goes in before AddComponent, because AddComponent runs the plug-in's Awake.
    /// That way Awake already sees this plug-in and any loaded earlier. A type without BepInPlugin
    /// gives a null metadata and throws here.
    /// </summary>
    private static void Load(GameObject loader, Type plugin)
    {
        var metadata = plugin.GetCustomAttribute<BepInPlugin>();
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
        loader.AddComponent(plugin);
    }

    private CraftingStation Station(string name)
    {
        if (!stations.TryGetValue(name, out var station))
            (stations[name] = station = new GameObject(name).AddComponent<CraftingStation>()).m_name = name;
        return station;
    }

    /// <summary>
    /// The plug-in's column is looked up by name among the repair button's siblings. It is null
    /// when no such child exists, and callers allow for that with ?. or the implicit bool.
    /// </summary>
    public Transform Column => Gui.m_repairButton.transform.parent.Find("SimpleFoodSorting");

    // Runs one action as a player's click or move, and says why when it is refused.
    public string Act(string action, string arg = null)
    {
        // H, S and E become the child names SortH, SortS and SortE. Clicks return straight away,
        // so any refresh must come from the button's own listener. The tab buttons, for instance,
        // rebuild the panel through OnTab.
        switch (action)
        {
            case "H" or "S" or "E": return Click(Column?.Find("Sort" + action));
            case "bars":            return Click(Column?.Find("StatBars"));
            case "upgrade":         return Click(Gui.m_tabUpgrade.transform);
            case "craft":           return Click(Gui.m_tabCraft.transform);
            case "open":            Gui.Show(); return null;
            // The `?? ""` keeps ContainsKey from throwing on a null argument. An unknown or
            // missing station falls through to the default refusal.
            case "at" when stations.ContainsKey(arg ?? ""):
                Player.m_localPlayer.m_currentStation = stations[arg];
                break;
            // AAA's next-page button.
            case "page" when Chainloader.PluginInfos.ContainsKey(AzuAntiArthriticCraftingPlugin.Guid):
                PaginatorPatches.CraftingWindowPage++;
                break;
            default: return $"refused: no {action} {arg} here";
        }
        // The engine's next frame updates the open window.
        Traverse.Create(Gui).Method("Update").GetValue();
        return null;
    }

    /// <summary>
    /// `!button` uses the stub's implicit bool, which is false for null or destroyed objects.
    /// activeInHierarchy also counts a button as hidden when its column is hidden. The button must
    /// have a Button component, or Invoke throws.
    /// </summary>
    private static string Click(Transform button)
    {
        if (!button || !button.gameObject.activeInHierarchy) return "refused: that button is hidden";
        button.GetComponent<Button>().onClick.Invoke();
        return null;
    }

    /// <summary>
    /// Reads the window's private list by reflection, in the order it holds after any patch has
    /// reordered it. Rows hidden by a page or filter are included, with Shown false.
    /// </summary>
    public List<Row> Rows() =>
        Traverse.Create(Gui).Field("m_availableRecipes").GetValue<IList>().Cast<object>()
            .Select(pair => Traverse.Create(pair).Property("InterfaceElement").GetValue<GameObject>().transform)
            .Select(e => new Row(e.Find("name").GetComponent<TMP_Text>().text, ((RectTransform)e).anchoredPosition.y, e.gameObject.activeSelf,
                                 e.Find("SimpleFoodSorting_StatBar") is { } bar && bar.gameObject.activeSelf
                                     ? bar.Cast<RectTransform>().Select(b => b.sizeDelta.x).ToArray() : null))
            .ToList();

    public string Panel()
    {
        // Needs a current station: a world with no "at" line throws NullReferenceException here.
        var o = new StringBuilder($"at {Player.m_localPlayer.m_currentStation.m_name}, {(Gui.InCraftTab() ? "craft" : "upgrade")} tab");
        if (Chainloader.PluginInfos.ContainsKey(AzuAntiArthriticCraftingPlugin.Guid)) o.Append($", AAA page {PaginatorPatches.CraftingWindowPage}");

        var column = (RectTransform)Column;
        if (column.gameObject.activeInHierarchy)
            o.Append($"\nsort column at ({column.localPosition.x}, {column.localPosition.y}), {column.sizeDelta.x}x{column.sizeDelta.y}: ")
             .AppendJoin(" ", column.Cast<Transform>().Where(b => b.gameObject.activeSelf).Select(Label));
        else o.Append("\nsort column hidden");

        foreach (Row row in Rows().Where(r => r.Shown))
        {
            // Adding 0 prints the first row's y of -0 as 0.
            o.Append($"\n  {row.Y + 0f,5}  {row.Name,-14} {Stats(row.Name)}");
            if (cooksInto.TryGetValue(row.Name, out string into)) o.Append($" -> {into} {Stats(into)}");
            // Widths are printed with "0.#", so a bar of 9.34 and 28.42 reads "bar 9.3 + 28.4".
            if (row.Bar != null) o.Append("  bar " + string.Join(" + ", row.Bar.Select(w => w.ToString("0.#"))));
        }
        return o.Append($"\nselected {Gui.m_recipeName.text}, scroll {Gui.m_recipeListScroll.value}\n").ToString();
    }

    // A lit button shows its glow, written here as brackets.
    private static string Label(Transform button)
    {
        // The first text in the children is used, inactive ones included. A button with no text is
        // labelled "chart". Every active child of the column needs a Glow child, or Find returns
        // null and this throws.
        string label = button.GetComponentInChildren<TMP_Text>(true)?.text ?? "chart";
        return button.Find("Glow").gameObject.activeSelf ? $"[{label}]" : label;
    }

    private string Stats(string item)
    {
        var s = items[item].m_itemData.m_shared;
        // Prints food/stamina/eitr. For example, Jam from "item Jam 14 40 0" prints 14/40/0.
        return $"{s.m_food}/{s.m_foodStamina}/{s.m_foodEitr}";
    }

    // dotnet run --project example -- WORLD [--aaa] [H|S|E|bars|open|upgrade|craft|at STATION|page ...]
    public static void Main(string[] args)
    {
        // "--aaa" may appear anywhere, and after it is removed the first remaining argument is the
        // world file.
        List<string> rest = args.Where(a => a != "--aaa").ToList();
        var host = new Host(rest[0], args.Contains("--aaa"));
        Console.Write("> open\n" + host.Panel());

        for (int i = 1; i < rest.Count; i++)
        {
            // Only "at" consumes the next argument. An "at" given last gets a null argument and is
            // refused.
            string action = rest[i], arg = action == "at" && i + 1 < rest.Count ? rest[++i] : null;
            Console.WriteLine($"> {action} {arg}".TrimEnd());
            // A refused action is printed, and the panel is still printed after it.
            if (host.Act(action, arg) is { } refused) Console.WriteLine(refused);
            Console.Write(host.Panel());
        }
    }
}
