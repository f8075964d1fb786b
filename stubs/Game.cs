// Stand-in for the game, which can't be had here: the inventory window's crafting panel and the item, recipe,
// station, scene, player and localization classes the plug-in reaches. The panel is a plain object tree that draws
// nothing; its Awake builds what the window's prefab holds in the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name;
            public float  m_food, m_foodStamina, m_foodEitr;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop        m_item;
    public CraftingStation m_craftingStation;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name;
}

public class CookingStation : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();

    public class ItemConversion { public ItemDrop m_from, m_to; }
}

public class Fermenter : MonoBehaviour
{
    public List<ItemConversion> m_conversion = new();

    public class ItemConversion { public ItemDrop m_from, m_to; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();

    private void Awake() => instance = this;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData   = new();
    public List<Recipe>               m_knownRecipes = new();
    public CraftingStation            m_currentStation;

    private void Awake() => m_localPlayer = this;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
}

public class Localization
{
    public static readonly Localization instance = new();

    // The names here are plain words already, with no $ tokens to translate.
    public string Localize(string text) => text;
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public Button        m_repairButton, m_tabCraft, m_tabUpgrade, m_craftButton;
    public TMP_Text      m_recipeName;
    public Scrollbar     m_recipeListScroll;
    public RectTransform m_recipeListRoot;
    public GameObject    m_recipeElementPrefab;
    public float         m_recipeListSpace = 32f;

    private readonly List<RecipeDataPair> m_availableRecipes = new();
    private bool                          m_craftTab         = true;

    private record RecipeDataPair(Recipe Recipe, GameObject InterfaceElement);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;

        m_repairButton = Add("RepairButton", transform, typeof(CanvasRenderer), typeof(Image), typeof(Button)).GetComponent<Button>();
        var repair           = (RectTransform)m_repairButton.transform;
        repair.sizeDelta     = new Vector2(60f, 60f);
        repair.localPosition = new Vector3(-300f, 160f, 0f);
        Add("Glow", repair, typeof(Image));

        m_tabCraft   = Add("TabCraft", transform, typeof(Button), typeof(ButtonSfx)).GetComponent<Button>();
        m_tabUpgrade = Add("TabUpgrade", transform, typeof(Button)).GetComponent<Button>();
        m_tabCraft.GetComponent<ButtonSfx>().m_sfxPrefab = new GameObject("sfx_gui_button");
        m_tabCraft.onClick.AddListener(() => OnTab(true));
        m_tabUpgrade.onClick.AddListener(() => OnTab(false));

        m_craftButton = Add("CraftButton", transform, typeof(Image), typeof(Button)).GetComponent<Button>();
        Add("Text", m_craftButton.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().font = new TMP_FontAsset { name = "Norse" };

        m_recipeName          = Add("RecipeName", transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        m_recipeListScroll    = Add("RecipeListScroll", transform, typeof(Scrollbar)).GetComponent<Scrollbar>();
        m_recipeListRoot      = (RectTransform)Add("RecipeList", transform).transform;
        m_recipeElementPrefab = Add("RecipeElement", null, typeof(Image));
        Add("name", m_recipeElementPrefab.transform, typeof(TextMeshProUGUI));
    }

    private static GameObject Add(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        go.transform.SetParent(parent, false);
        return go;
    }

    // Opens the window on the craft tab.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => OnTab(true);

    public bool InCraftTab() => m_craftTab;

    // The engine calls this every frame while the window is open.
    private void Update() => UpdateCraftingPanel(false);

    private void OnTab(bool craft)
    {
        m_craftTab = craft;
        UpdateCraftingPanel(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView)
    {
        // Every known recipe is listed whatever the station, where the game lists only those the
        // player can make at the current one.
        UpdateRecipeList(new List<Recipe>(Player.m_localPlayer.m_knownRecipes));

        // A freshly shown list starts at its first row, scrolled to the top.
        if (!focusView) return;
        SetRecipe(0, true);
        m_recipeListScroll.value = 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair pair in m_availableRecipes) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();

        foreach (Recipe recipe in recipes)
        {
            GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot, false);
            ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, m_availableRecipes.Count * -m_recipeListSpace);
            element.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            m_availableRecipes.Add(new RecipeDataPair(recipe, element));
        }
    }

    // The panel shows the selected recipe's name; centring the list on it is left to the engine's layout.
    private void SetRecipe(int index, bool center) =>
        m_recipeName.text = index < m_availableRecipes.Count ? m_availableRecipes[index].InterfaceElement.transform.Find("name").GetComponent<TMP_Text>().text : "";
}
