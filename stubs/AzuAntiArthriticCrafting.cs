// Stand-in for the AAA Crafting plug-in, which can't be had here: a small working replacement of its paged recipe
// list. Its UpdateRecipeList postfix runs FilterManager.Apply over the full row list, then shows only the rows of
// page CraftingWindowPage, placed from the top, and hides the rest.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AzuAntiArthriticCrafting
{
    [BepInPlugin(Guid, "AzuAntiArthriticCrafting", "1.0.0")]
    public class AzuAntiArthriticCraftingPlugin : BaseUnityPlugin
    {
        public const string Guid = "Azumatt.AzuAntiArthriticCrafting";

        private void Awake() => new Harmony(Guid).PatchAll(typeof(AzuAntiArthriticCraftingPlugin).Assembly);
    }
}

namespace AzuAntiArthriticCrafting.Patches
{
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    public static class PaginatorPatches
    {
        public const int PageSize = 5;

        // 1-based.
        public static int CraftingWindowPage = 1;

        private static void Postfix(InventoryGui __instance, IList ___m_availableRecipes)
        {
            Filtering.FilterManager.Apply(___m_availableRecipes);

            int pages          = Math.Max(1, (___m_availableRecipes.Count + PageSize - 1) / PageSize);
            CraftingWindowPage = Math.Clamp(CraftingWindowPage, 1, pages);

            for (int i = 0; i < ___m_availableRecipes.Count; i++)
            {
                int slot    = i - (CraftingWindowPage - 1) * PageSize;
                var element = Traverse.Create(___m_availableRecipes[i]).Property("InterfaceElement").GetValue<GameObject>();
                element.SetActive(slot >= 0 && slot < PageSize);
                ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, slot * -__instance.m_recipeListSpace);
            }
        }
    }
}

namespace AzuAntiArthriticCrafting.Patches.Filtering
{
    public static class FilterManager
    {
        // AAA's search and category filters would drop rows here; this stand-in has none set, so every row goes on to
        // the pages.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Apply(IList recipes) { }
    }
}
