/*
 * Reorders the crafting tab's recipe list by food stats and adds toggle buttons for the sort,
 * using Harmony patches on InventoryGui. The UpdateRecipeList prefix calls FoodSort.Scan to record
 * whether the current station offers food. The sort then happens in one of two places: the postfix
 * sorts InventoryGui's own list and moves the rows, or, when AAA Crafting is loaded, a prefix on
 * its FilterManager.Apply sorts the full list before paging. FoodSort.Active is the shared state:
 * SortButtons.Toggle flips its entries, Show clears them, and Sort reads them to build keys. The
 * UpdateCraftingPanel postfix calls SortButtons.Refresh, which shows or hides the button column
 * and the optional per-row stat bars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;
using Object = UnityEngine.Object;

namespace SimpleFoodSorting;

internal static class FoodSort
{
    /// <summary>
    /// Indexes into Active, Value and every per-stat array in SortButtons, so the order health,
    /// stamina, eitr must match Letters, LetterColors and BarColors.
    /// </summary>
    internal const int Health = 0, Stamina = 1, Eitr = 2;

    /// <summary>
    /// Stats whose flag is set are added together into the primary sort key, so more than one can
    /// be on at once.
    /// </summary>
    internal static readonly bool[] Active = new bool[3];
    internal static bool AnyActive => Active[Health] || Active[Stamina] || Active[Eitr];

    /// <summary>
    /// Set by Scan: true when at least one food recipe belongs to the current station.
    /// </summary>
    internal static bool HasFood        { get; private set; }
    /// <summary>
    /// True when one of the current station's food recipes has eitr above zero.
    /// </summary>
    internal static bool HasEitr        { get; private set; }
    /// <summary>
    /// Largest health+stamina+eitr total over every food recipe in the scanned list, whatever its
    /// station; it scales the stat bars so the largest total fills BarWidth.
    /// </summary>
    internal static float MaxSum        { get; private set; }

    // A recipe counts as food if its own item has stats, or if cooking or fermenting turns it into something that does.
    private static Dictionary<string, ItemData.SharedData> cookedInto;
    /// <summary>
    /// Scene the map was built from; when ZNetScene.instance differs, the map is rebuilt.
    /// </summary>
    private static ZNetScene                                cookedIntoScene;

    /// <summary>
    /// Resets all three results on every call, so a null list or a missing station leaves HasFood
    /// false and hides the buttons.
    /// </summary>
    internal static void Scan(List<Recipe> recipes, CraftingStation station)
    {
        HasEitr = HasFood = false;
        MaxSum  = 0f;

        if (recipes == null || !station) return;

        foreach (Recipe recipe in recipes)
        {
            ItemData.SharedData food = FoodOf(recipe);
            if (food == null) continue;

            MaxSum = Mathf.Max(MaxSum, Sum(food));

            // Stations are matched by m_name rather than by reference, so any station object with
            // the same name counts.
            if (!recipe.m_craftingStation || recipe.m_craftingStation.m_name != station.m_name) continue;

            HasFood = true;
            HasEitr |= food.m_foodEitr > 0f;
        }

        // Leaving a tab that had Eitr food makes its button disappear, so turn its key off rather than leaving orange foods pinned to the top nobody can see.
        if (!HasEitr) Active[Eitr] = false;
    }

    internal static void Clear()
    {
        Active[Health] = Active[Stamina] = Active[Eitr] = false;
    }

    /// <summary>
    /// Prefers the cooked or fermented result when that result has stats, then falls back to the
    /// item itself; a raw item with no stats that cooks into one with health returns the cooked
    /// data. Returns null for a missing recipe, a missing item or a non-food.
    /// </summary>
    internal static ItemData.SharedData FoodOf(Recipe recipe)
    {
        ItemData.SharedData data = recipe && recipe.m_item ? recipe.m_item.m_itemData?.m_shared : null;
        if (data == null) return null;

        // Builds the map on first use; later calls return at once while the scene is unchanged.
        BuildCookedInto();

        if (cookedInto.TryGetValue(data.m_name, out ItemData.SharedData cooked) && IsFood(cooked)) return cooked;

        return IsFood(data) ? data : null;
    }

    private static bool IsFood(ItemData.SharedData s) => s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f;

    /// <summary>
    /// Any stat other than Stamina or Health reads eitr.
    /// </summary>
    internal static float Value(ItemData.SharedData s, int stat) =>
        stat == Stamina ? s.m_foodStamina :
        stat == Health  ? s.m_food :
                          s.m_foodEitr;

    internal static float Sum(ItemData.SharedData s) => s.m_food + s.m_foodStamina + s.m_foodEitr;

    /// <summary>
    /// Keys the map by the source item's m_name. A null scene caches an empty map against null, so
    /// the next call with a live scene rebuilds it.
    /// </summary>
    private static void BuildCookedInto()
    {
        ZNetScene scene = ZNetScene.instance;
        if (cookedInto != null && cookedIntoScene == scene) return;

        cookedInto      = new Dictionary<string, ItemData.SharedData>();
        cookedIntoScene = scene;
        if (scene == null) return;

        // Within one prefab, cooking conversions are read before fermenter conversions, so the
        // cooking result wins if both list the same item.
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (!prefab) continue;

            if (prefab.TryGetComponent(out CookingStation cooking))
                foreach (CookingStation.ItemConversion c in cooking.m_conversion)
                    Add(c.m_from, c.m_to);

            if (prefab.TryGetComponent(out Fermenter fermenter))
                foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                    Add(c.m_from, c.m_to);
        }

        // The first conversion found for an item is the one that counts.
        void Add(ItemDrop from, ItemDrop to)
        {
            // Skips conversions with a missing end.
            if (from && to && !cookedInto.ContainsKey(from.m_itemData.m_shared.m_name))
                cookedInto[from.m_itemData.m_shared.m_name] = to.m_itemData.m_shared;
        }
    }

    /// <summary>
    /// Sorts a copy of the rows, then writes the items back by index, so the caller's list object
    /// itself ends up reordered. Returns without changes when no stat is active or there are fewer
    /// than two rows.
    /// </summary>
    internal static void Sort(IList list, Func<object, Recipe> recipeOf)
    {
        if (!AnyActive || list == null || list.Count < 2) return;

        var rows = new List<Entry>(list.Count);
        for (int i = 0; i < list.Count; i++)
        {
            var row = new Entry { Item = list[i], Index = i };
            Recipe recipe = recipeOf(row.Item);
            row.Food      = FoodOf(recipe);
            if (row.Food != null)
            {
                // Splits the three stats into the key and the remainder; with Health and Stamina
                // active, a food of 30/20/10 gets Key 50 and Rest 10.
                for (int s = 0; s < 3; s++)
                    if (Active[s]) row.Key  += Value(row.Food, s);
                    else           row.Rest += Value(row.Food, s);
                // The tie-break name is the recipe item's localized name, even when the stats came
                // from its cooked form.
                row.Name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            }
            rows.Add(row);
        }

        // List.Sort is not stable, which is why Compare falls back to the original Index.
        rows.Sort(Compare);
        for (int i = 0; i < rows.Count; i++) list[i] = rows[i].Item;
    }

    private class Entry
    {
        public object             Item;
        public int                Index;
        public ItemData.SharedData Food;
        public float              Key;
        public float              Rest;
        public string             Name;
    }

    /// <summary>
    /// Food rows go before non-food rows, sorted by Key from high to low, then by Rest from high to
    /// low, then by name A to Z ignoring case. Remaining ties and all non-food rows keep their
    /// original order. With Key 50 for a and 40 for b, 40.CompareTo(50) gives -1, so a comes first.
    /// </summary>
    private static int Compare(Entry a, Entry b)
    {
        if ((a.Food != null) != (b.Food != null)) return a.Food != null ? -1 : 1;
        if (a.Food != null)
        {
            int n = b.Key.CompareTo(a.Key);
            if (n == 0) n = b.Rest.CompareTo(a.Rest);
            if (n == 0) n = StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name);
            if (n != 0) return n;
        }
        return a.Index.CompareTo(b.Index);
    }
}

/// <summary>
/// The soft dependency lets BepInEx load AAA Crafting first when it is installed, without requiring
/// it.
/// </summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency(AaaGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid    = "Zenverel.SimpleFoodSorting";
    public const string PluginName    = "SimpleFoodSorting";
    public const string PluginVersion = "1.0.0";

    internal const string AaaGuid = "Azumatt.AzuAntiArthriticCrafting";

    private const string StatBarsKey = "Zenverel.SimpleFoodSorting.ShowStatBars";
    /// <summary>
    /// On when the key is present in the local player's custom data. With no local player it reads
    /// false and writes are ignored.
    /// </summary>
    internal static bool ShowStatBars
    {
        get => Player.m_localPlayer && Player.m_localPlayer.m_customData.ContainsKey(StatBarsKey);
        set
        {
            if (!Player.m_localPlayer) return;
            if (value) Player.m_localPlayer.m_customData[StatBarsKey] = "1";
            else       Player.m_localPlayer.m_customData.Remove(StatBarsKey);
        }
    }

    internal static ManualLogSource Log;
    /// <summary>
    /// Set when AAA's GUID is among the loaded plugins.
    /// </summary>
    internal static bool            AaaPresent;
    /// <summary>
    /// Set only once the Apply prefix is installed; Refresh hides the buttons when AAA is present
    /// but this is false.
    /// </summary>
    internal static bool            AaaHooked;

    /// <summary>
    /// AAA's static page field; it stays null if the type or field isn't found, and ResetAaaPage
    /// then does nothing.
    /// </summary>
    private static FieldInfo aaaPage;

    // RecipeDataPair is private to InventoryGui, so the list and its properties are reached by reflection.
    internal static readonly FieldInfo AvailableRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");

    private static readonly PropertyInfo PairRecipe  = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "Recipe");
    private static readonly PropertyInfo PairElement = AccessTools.Property(AccessTools.Inner(typeof(InventoryGui), "RecipeDataPair"), "InterfaceElement");

    /// <summary>
    /// Passed to FoodSort.Sort as the way to get each row's recipe.
    /// </summary>
    internal static readonly Func<object, Recipe> RecipeOf = pair => (Recipe)PairRecipe.GetValue(pair, null);

    internal static GameObject ElementOf(object pair) => (GameObject)PairElement.GetValue(pair, null);

    /// <summary>
    /// PatchAll applies the attribute patches below; the AAA patch is added by hand because its
    /// target is only found at runtime.
    /// </summary>
    private void Awake()
    {
        Log = Logger;

        var harmony = new Harmony(PluginGuid);
        harmony.PatchAll();

        AaaPresent = Chainloader.PluginInfos.ContainsKey(AaaGuid);
        if (AaaPresent) HookAaa(harmony);
    }

    // AAA builds its recipe list in FilterManager.Apply before it splits it into pages, and UpdateRecipeList only ever sees the one page, so that's the only point where a sort can reach the other pages too.
    //
    // Resolved by name rather than with a reference, so this plugin loads without AAA installed.
    private static void HookAaa(Harmony harmony)
    {
        Type patches    = AccessTools.TypeByName("AzuAntiArthriticCrafting.Patches.PaginatorPatches");
        // Resolved from a "Type:Method" string; null when absent.
        MethodInfo apply = AccessTools.Method("AzuAntiArthriticCrafting.Patches.Filtering.FilterManager:Apply");

        aaaPage = AccessTools.Field(patches, "CraftingWindowPage");

        if (apply == null)
        {
            Log.LogError("This AAA Crafting version has no FilterManager.Apply to hook, so the food sort buttons are disabled.");
            return;
        }

        harmony.Patch(apply, prefix: new HarmonyMethod(typeof(Plugin), nameof(AaaApplyPrefix)));
        AaaHooked = true;
        Log.LogInfo("AAA Crafting found: sorting its full recipe list before it splits it into pages.");
    }

    /// <summary>
    /// Treats Apply's first argument as the list; if it isn't an IList, the as-cast gives null and
    /// Sort returns without changes. Sort itself checks whether any stat is active.
    /// </summary>
    private static void AaaApplyPrefix(object[] __args)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui && gui.InCraftTab() && FoodSort.HasFood) FoodSort.Sort(__args[0] as IList, RecipeOf);
    }

    internal static void ResetAaaPage() => aaaPage?.SetValue(null, 1);
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class UpdateRecipeListPatch
{
    /// <summary>
    /// High priority plus HarmonyBefore make Scan run before AAA's patches on this method, so
    /// HasFood and HasEitr are current when they run.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    [HarmonyBefore(Plugin.AaaGuid)]
    private static void Prefix(InventoryGui __instance, List<Recipe> recipes)
    {
        // Outside the craft tab a null list is passed, which makes Scan clear its flags.
        FoodSort.Scan(__instance.InCraftTab() ? recipes : null,
                      Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null);
    }

    /// <summary>
    /// Sorting the list does not move the row objects, so each row's element is placed at its new
    /// index; index 3 with a spacing of 30 goes to y -90.
    /// </summary>
    private static void Postfix(InventoryGui __instance)
    {
        // With AAA the full list has already been sorted in its FilterManager.Apply.
        if (Plugin.AaaPresent || !FoodSort.AnyActive || !FoodSort.HasFood || !__instance.InCraftTab()) return;

        IList list = (IList)Plugin.AvailableRecipes.GetValue(__instance);
        FoodSort.Sort(list, Plugin.RecipeOf);

        for (int i = 0; i < list.Count; i++)
            ((RectTransform)Plugin.ElementOf(list[i]).transform).anchoredPosition = new Vector2(0f, i * -__instance.m_recipeListSpace);
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
internal static class UpdateCraftingPanelPatch
{
    /// <summary>
    /// Rebuilds the button state after every crafting panel update.
    /// </summary>
    private static void Postfix(InventoryGui __instance) => SortButtons.Refresh(__instance);
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
internal static class ShowPatch
{
    /// <summary>
    /// Each time the inventory opens it starts unsorted.
    /// </summary>
    private static void Prefix() => FoodSort.Clear();
}

[HarmonyPatch(typeof(InventoryGui), "Awake")]
internal static class AwakePatch
{
    /// <summary>
    /// Last priority and HarmonyAfter run this after AAA's Awake postfix.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter(Plugin.AaaGuid)]
    private static void Postfix(InventoryGui __instance) => SortButtons.Create(__instance);
}

internal static class SortButtons
{
    /// <summary>
    /// Also used as the child names of each bar's segments.
    /// </summary>
    private static readonly string[]  Letters      = { "H", "S", "E" };
    private static readonly Color[]   LetterColors = { Hex("ff0000"), Hex("ffff00"), Hex("00ffff") };

    // The bar drawn under each food when the stat bar view is on.
    private static readonly Color[]   BarColors    = { Hex("e03a32", 0.75f), Hex("e8d23c", 0.75f), Hex("2fd2dc", 0.75f) };
    private static readonly Color     BarTrack     = new Color(0f, 0f, 0f, 0.35f);
    /// <summary>
    /// Length of a bar for a food whose stat total equals MaxSum.
    /// </summary>
    private const  float              BarWidth     = 54f;
    private const  float              BarHeight    = 5f;
    private const  string             BarName      = "SimpleFoodSorting_StatBar";

    /// <summary>
    /// Distance from the repair button's bottom edge to the top of the column.
    /// </summary>
    private const float GapBelowRepair = 16f;
    /// <summary>
    /// Vertical space between letter buttons.
    /// </summary>
    private const float Gap            = 6f;
    /// <summary>
    /// Size of the bar toggle relative to a letter button.
    /// </summary>
    private const float ToggleScale    = 0.6f;

    private static RectTransform                        column;
    private static readonly Button[]                    Buttons = new Button[3];
    private static readonly GameObject[]                Glows   = new GameObject[3];
    private static          Button                      barToggle;
    private static          GameObject                  barToggleGlow;

    /// <summary>
    /// Delegates to private InventoryGui methods, resolved once and kept across later Create calls
    /// by ??=.
    /// </summary>
    private static Action<InventoryGui, bool>    updateCraftingPanel;
    private static Action<InventoryGui, int, bool> setRecipe;

    /// <summary>
    /// Builds the column, three letter buttons and the bar toggle, and leaves the column hidden
    /// until Refresh. Without a repair button the column stays null and Refresh returns early.
    /// </summary>
    internal static void Create(InventoryGui gui)
    {
        updateCraftingPanel ??= AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"), null, true);
        setRecipe           ??= AccessTools.MethodDelegate<Action<InventoryGui, int, bool>>(AccessTools.Method(typeof(InventoryGui), "SetRecipe", new[] { typeof(int), typeof(bool) }), null, true);

        if (!gui.m_repairButton)
        {
            Plugin.Log.LogError("No repair button to build the food sort buttons from; they're disabled.");
            return;
        }

        column = new GameObject("SimpleFoodSorting", typeof(RectTransform)).GetComponent<RectTransform>();
        column.SetParent(gui.m_repairButton.transform.parent, false);

        // Borrows the craft tab's click sound; when it is null, no ButtonSfx is added.
        GameObject     clickSfx = gui.m_tabCraft ? gui.m_tabCraft.GetComponent<ButtonSfx>()?.m_sfxPrefab : null;
        TMP_Text       font     = gui.m_craftButton ? gui.m_craftButton.GetComponentInChildren<TMP_Text>(true) : null;

        for (int i = 0; i < 3; i++)
        {
            // Copied per iteration because the loop variable is shared, and a lambda capturing i
            // would see 3.
            int stat = i;

            Buttons[i] = MakeButton(gui, "Sort" + Letters[i], clickSfx, () => Toggle(gui, stat), out Glows[i], out TMP_Text text);

            text.gameObject.SetActive(true);
            if (font) { text.font = font.font; text.fontSharedMaterial = font.fontSharedMaterial; }
            text.text               = Letters[i];
            text.color              = LetterColors[i];
            text.enableAutoSizing   = false;
            text.fontStyle          = FontStyles.Bold;
            text.alignment          = TextAlignmentOptions.Center;
            text.overflowMode       = TextOverflowModes.Overflow;
            text.raycastTarget      = false;
            Stretch((RectTransform)text.transform, 0f);
        }

        // The stat bar view gets its own button, drawn as a small three-colour chart instead of a letter.
        barToggle = MakeButton(gui, "StatBars", clickSfx, () => ToggleBars(gui), out barToggleGlow, out TMP_Text barLabel);
        // The chart glyphs replace the letter, so the label is removed.
        Object.Destroy(barLabel.gameObject);

        for (int i = 0; i < 3; i++)
        {
            RectTransform glyph   = new GameObject("Glyph" + Letters[i], typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            glyph.SetParent(barToggle.transform, false);

            // Three bars that shrink downward: x spans 0.24–0.76, 0.24–0.62 and 0.24–0.48, and y
            // spans 0.62–0.72, 0.44–0.54 and 0.26–0.36.
            glyph.anchorMin = new Vector2(0.24f, 0.62f - i * 0.18f);
            glyph.anchorMax = new Vector2(0.76f - i * 0.14f, 0.72f - i * 0.18f);
            glyph.offsetMin = glyph.offsetMax = Vector2.zero;
            Image image = glyph.GetComponent<Image>();
            // Full alpha here, although BarColors use 0.75.
            image.color          = Opaque(BarColors[i]);
            image.raycastTarget  = false;
        }

        column.gameObject.SetActive(false);
    }

    // Copied from the repair button so it picks up the look of the rest of the window's buttons.
    private static Button MakeButton(InventoryGui gui, string name, GameObject clickSfx, UnityAction onClick, out GameObject glow, out TMP_Text text)
    {
        GameObject go       = Object.Instantiate(gui.m_repairButton.gameObject, column, false);
        go.name             = name;
        text                = Strip(go, out glow);

        // Anchoring every corner to the top makes this column's own position the only thing deciding where a button sits, instead of a fixed corner of the window.
        RectTransform rt    = (RectTransform)go.transform;
        rt.pivot            = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);

        Button button           = go.GetComponent<Button>();
        // A new event drops the click listeners copied from the repair button, so clicking doesn't
        // also repair.
        button.onClick          = new Button.ButtonClickedEvent();
        button.onClick.AddListener(onClick);

        // Navigation off, so gamepad or keyboard focus never moves onto these buttons.
        button.navigation       = new Navigation { mode = Navigation.Mode.None };
        button.interactable     = true;

        if (clickSfx) go.AddComponent<ButtonSfx>().m_sfxPrefab = clickSfx;

        if (glow)
        {
            // Adds 0.25 to each axis of the glow's scale (1 becomes 1.25) and stops it catching
            // clicks; Refresh shows it only while its option is on.
            glow.transform.localScale += new Vector3(0.25f, 0.25f, 0.25f);
            foreach (Graphic g in glow.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            glow.SetActive(false);
        }

        return button;
    }

    // Keeps only the label and glow of a copied button and the components a plain button needs; a label is created if there is none.
    private static TMP_Text Strip(GameObject go, out GameObject glow)
    {
        Transform label = go.transform.Find("Text");
        Transform g     = go.transform.Find("Glow");
        glow            = g ? g.gameObject : null;

        // A snapshot with ToList is taken first, because DestroyImmediate changes the child
        // collection while it is enumerated.
        foreach (Transform child in go.transform.Cast<Transform>().ToList())
            if (child != label && child != g) Object.DestroyImmediate(child.gameObject);

        // Every other component on the copy is destroyed at once.
        foreach (Component c in go.GetComponents<Component>())
            if (c is not (Transform or CanvasRenderer or Image or Button or ButtonSfx)) Object.DestroyImmediate(c);

        if (label && label.TryGetComponent(out TMP_Text text)) return text;

        GameObject fallback = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        fallback.transform.SetParent(go.transform, false);
        TextMeshProUGUI created             = fallback.GetComponent<TextMeshProUGUI>();
        // A created label takes the recipe name's font.
        created.font                        = InventoryGui.instance.m_recipeName.font;
        return created;
    }

    /// <summary>
    /// Shows the column only in the craft tab when the station has food and, if AAA is loaded, only
    /// when its hook succeeded. Shows the eitr button only when HasEitr is set, and mirrors Active
    /// and ShowStatBars in the glows. UpdateBars runs even when the column is hidden, so existing
    /// bars get hidden too.
    /// </summary>
    internal static void Refresh(InventoryGui gui)
    {
        if (!column) return;

        bool show = gui.InCraftTab() && FoodSort.HasFood && (!Plugin.AaaPresent || Plugin.AaaHooked);
        column.gameObject.SetActive(show);
        if (show)
        {
            Buttons[FoodSort.Eitr].gameObject.SetActive(FoodSort.HasEitr);
            Place(gui);
            for (int i = 0; i < 3; i++) if (Glows[i]) Glows[i].SetActive(FoodSort.Active[i]);
            if (barToggleGlow) barToggleGlow.SetActive(Plugin.ShowStatBars);
        }
        UpdateBars(gui, show && Plugin.ShowStatBars);
    }

    // Sized and placed from the repair button's own rect, in a column below it.
    private static void Place(InventoryGui gui)
    {
        RectTransform repair = (RectTransform)gui.m_repairButton.transform;

        float size = Mathf.Round(repair.rect.width * 0.8f);

        column.anchorMin = column.anchorMax = repair.anchorMin;
        column.pivot = new Vector2(0.5f, 1f);
        // Adding the rect's center x and yMin to the repair button's position puts the column's
        // top centre GapBelowRepair under the button's bottom edge.
        column.localPosition = repair.localPosition + new Vector3(repair.rect.center.x, repair.rect.yMin - GapBelowRepair, 0f);

        float y = 0f;
        for (int i = 0; i < 3; i++)
        {
            if (!Buttons[i].gameObject.activeSelf) continue;

            RectTransform rt            = (RectTransform)Buttons[i].transform;
            rt.sizeDelta                = new Vector2(size, size);
            rt.anchoredPosition         = new Vector2(0f, -y);
            Buttons[i].GetComponentInChildren<TMP_Text>(true).fontSize = Mathf.Round(size * 0.55f);

            y += size + Gap;
        }

        float toggleSize                = Mathf.Round(size * ToggleScale);
        RectTransform toggle            = (RectTransform)barToggle.transform;
        toggle.sizeDelta                = new Vector2(toggleSize, toggleSize);
        toggle.anchoredPosition         = new Vector2(0f, -y);

        column.sizeDelta = new Vector2(size, y + toggleSize);
    }

    /// <summary>
    /// Creates bars the first time and later finds them by BarName to reuse. A bar is hidden when
    /// the view is off, when the row has no food, or when MaxSum is zero, which also keeps the
    /// width division from dividing by zero.
    /// </summary>
    private static void UpdateBars(InventoryGui gui, bool on)
    {
        var list = (IList)Plugin.AvailableRecipes.GetValue(gui);
        if (list == null) return;

        foreach (object row in list)
        {
            GameObject element      = Plugin.ElementOf(row);
            if (!element) continue;

            Transform bar = element.transform.Find(BarName);

            ItemData.SharedData food = on && FoodSort.MaxSum > 0f ? FoodSort.FoodOf(Plugin.RecipeOf(row)) : null;
            if (food == null)
            {
                if (bar) bar.gameObject.SetActive(false);
                continue;
            }

            if (!bar) bar = CreateBar(element.transform);
            bar.gameObject.SetActive(true);

            LayoutBar((RectTransform)element.transform, (RectTransform)bar);

            float x = 0f;
            for (int s = 0; s < 3; s++)
            {
                var segment                 = (RectTransform)bar.GetChild(s);
                // With MaxSum 100 and a food of 50/30/20, the segments are 27, 16.2 and 10.8 wide,
                // laid end to end.
                float width                 = BarWidth * FoodSort.Value(food, s) / FoodSort.MaxSum;
                segment.anchoredPosition    = new Vector2(x, 0f);
                segment.sizeDelta           = new Vector2(width, 0f);
                x += width;
            }
        }
    }

    private static Transform CreateBar(Transform element)
    {
        RectTransform bar = new GameObject(BarName, typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
        bar.SetParent(element, false);
        Image background            = bar.GetComponent<Image>();
        background.color            = BarTrack;
        background.raycastTarget    = false;

        for (int s = 0; s < 3; s++)
        {
            RectTransform segment       = new GameObject(Letters[s], typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            segment.SetParent(bar, false);

            // Anchored to the bar's left edge across its full height, so a sizeDelta height of 0
            // fills it and only the width varies.
            segment.anchorMin = Vector2.zero;
            segment.anchorMax = new Vector2(0f, 1f);
            segment.pivot     = new Vector2(0f, 0.5f);

            Image image                 = segment.GetComponent<Image>();
            image.color                 = BarColors[s];
            image.raycastTarget         = false;
        }

        return bar;
    }

    /// <summary>
    /// Places the bar at the bottom left, lined up with the name's x and 3 up, when the row shows a
    /// "name" child; otherwise it is centred at the bottom, 6 up.
    /// </summary>
    private static void LayoutBar(RectTransform element, RectTransform bar)
    {
        Transform name = element.Find("name");
        bar.sizeDelta = new Vector2(BarWidth, BarHeight);

        if (name && name.gameObject.activeSelf)
        {
            var t                   = (RectTransform)name;
            bar.anchorMin           = bar.anchorMax = bar.pivot = Vector2.zero;
            bar.anchoredPosition    = new Vector2(t.anchoredPosition.x, 3f);
        }
        else
        {
            bar.anchorMin           = bar.anchorMax = bar.pivot = new Vector2(0.5f, 0f);
            bar.anchoredPosition    = new Vector2(0f, 6f);
        }

        // Drawn last so it sits over the row's other elements.
        bar.SetAsLastSibling();
    }

    // AAA serves its filtered list in pages, so go back to the first page whenever the sort changes.
    private static void Toggle(InventoryGui gui, int stat)
    {
        // Flips the stat, resets AAA's page, calls UpdateCraftingPanel with false, then calls
        // SetRecipe with index 0.
        FoodSort.Active[stat] = !FoodSort.Active[stat];
        Plugin.ResetAaaPage();

        updateCraftingPanel(gui, false);
        setRecipe(gui, 0, true);

        // Without AAA the list scrolls back to the top.
        if (!Plugin.AaaPresent && gui.m_recipeListScroll) gui.m_recipeListScroll.value = 1f;
    }

    /// <summary>
    /// Only the stored flag changes, so a Refresh redraws the glow and the bars without re-sorting.
    /// </summary>
    private static void ToggleBars(InventoryGui gui)
    {
        Plugin.ShowStatBars = !Plugin.ShowStatBars;
        Refresh(gui);
    }

    private static void Stretch(RectTransform rt, float inset)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(inset, inset);
        rt.offsetMax = new Vector2(-inset, -inset);
    }

    /// <summary>
    /// Unparsable text gives white; the alpha is always replaced by the argument.
    /// </summary>
    private static Color Hex(string rgb, float alpha = 1f)
    {
        Color color = ColorUtility.TryParseHtmlString("#" + rgb, out Color c) ? c : Color.white;
        color.a = alpha;
        return color;
    }

    private static Color Opaque(Color c)
    {
        c.a = 1f;
        return c;
    }
}
