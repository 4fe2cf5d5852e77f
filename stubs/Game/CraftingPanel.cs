// Stand-in for the game's InventoryGui: the crafting panel's recipe view, its craft timer and the
// refining at an upgrader station (what the parts call).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The list cursor of the crafting panel: a recipe and, for an upgrade, the item it upgrades.
public partial struct RecipeDataPair
{
    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }

    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData)
    {
        Recipe = recipe;
        ItemData = itemData;
    }
}

public partial class InventoryGui : MonoBehaviour
{
    private const string BreakWarning = "Maximum safe quality. Refinement may break your item.";

    private RecipeDataPair m_selectedRecipe;
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
    private float m_craftTimer = -1f;
    private float m_craftDuration = 2f;
    private float m_upgraderDuration = 3f;
    private float m_upgraderDurationPerLevel = 0.5f;
    private TMP_Text m_itemCraftType;
    public Button m_craftButton;
    public TMP_Text m_recipeDecription;

    // Selects a recipe in the list (the item is set for an upgrade).
    public void SetRecipe(Recipe recipe, ItemDrop.ItemData upgradeItem)
    {
        m_selectedRecipe = new RecipeDataPair(recipe, upgradeItem);
    }

    // The craft button: remembers what is crafted and starts the craft timer.
    public void OnCraftPressed()
    {
        if (m_selectedRecipe.Recipe == null) return;
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    // Shows the selected recipe and runs the craft timer; DoCrafting when it runs out.
    public void UpdateRecipe(Player player, float dt)
    {
        CreateRecipePanel();
        CraftingStation station = player.GetCurrentCraftingStation();
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        if (recipe == null || recipe.m_item == null)
        {
            m_recipeDecription.text = "";
            m_itemCraftType.text = "";
            m_craftButton.interactable = false;
        }
        else
        {
            int quality = item != null ? item.m_quality + 1 : 1;
            m_recipeDecription.text = recipe.m_item.m_itemData.m_shared.m_description ?? "";
            bool upgrader = station != null && station.m_upgrader;
            m_itemCraftType.text = item == null ? "Craft"
                : (upgrader && item.m_quality >= item.m_shared.m_maxQuality ? BreakWarning : "Upgrade");
            m_craftButton.interactable = HaveResources(player, recipe, quality);
        }

        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            float duration = m_craftDuration;
            if (station != null && station.m_upgrader && m_craftUpgradeItem != null)
                duration = m_upgraderDuration + m_upgraderDurationPerLevel * m_craftUpgradeItem.m_quality;
            if (m_craftTimer >= duration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
            }
        }
    }

    // The panel's labels and button, made under the panel the first time it shows a recipe.
    private void CreateRecipePanel()
    {
        // This stub creates the label and button objects at runtime as new children of the panel,
        // on first use. In the game, these are fields set on the InventoryGui prefab and are not
        // created in code.
        if (m_itemCraftType == null) m_itemCraftType = Part<TextMeshProUGUI>("ItemCraftType");
        if (m_recipeDecription == null) m_recipeDecription = Part<TextMeshProUGUI>("RecipeDescription");
        if (m_craftButton == null) m_craftButton = Part<Button>("CraftButton");
    }

    private T Part<T>(string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<T>();
    }

    private static bool HaveResources(Player player, Recipe recipe, int quality)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (req == null || req.m_resItem == null) continue;
            if (player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(quality)) return false;
        }
        return true;
    }

    // Crafts or upgrades m_craftRecipe. At an upgrader station the refine rolls against the idol's
    // chance: success adds the item one level up, a failure may break it (returning part of the
    // materials) or else gives it back one level lower.
    public void DoCrafting(Player player)
    {
        int num = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        if (m_craftRecipe == null || m_craftRecipe.m_item == null) return;
        Inventory inventory = player.GetInventory();
        CraftingStation station = player.GetCurrentCraftingStation();
        ItemDrop.ItemData.SharedData idol = null;
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            if (req != null && req.m_upgraderResource && req.m_resItem != null) idol = req.m_resItem.m_itemData.m_shared;
        if (m_craftUpgradeItem != null && (station == null || !station.m_upgrader || idol == null)
            && num > m_craftUpgradeItem.m_shared.m_maxQuality) return;
        if (!HaveResources(player, m_craftRecipe, num)) return;
        foreach (Piece.Requirement req in m_craftRecipe.m_resources)
            if (req != null && req.m_resItem != null) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(num));

        string name = m_craftRecipe.m_item.gameObject.name;
        ItemDrop.ItemData old = m_craftUpgradeItem;
        int variant = old != null ? old.m_variant : 0;
        long crafterID = old != null ? old.m_crafterID : player.GetPlayerID();
        string crafterName = old != null ? old.m_crafterName : player.GetPlayerName();
        Vector2i pos = old != null ? old.m_gridPos : new Vector2i(-1, -1);
        if (old != null) inventory.RemoveItem(old);
        if (old != null && station != null && station.m_upgrader && idol != null)
        {
            float roll = player.GetItemUpgradeChance(old.m_shared.m_name.GetStableHashCode() + num);
            if (roll < idol.m_upgradeChance)
            {
                inventory.AddItem(name, 1, num, variant, crafterID, crafterName, pos, false, false, false);
                player.Message(MessageHud.MessageType.Center, "$msg_upgrader_success");
            }
            else if (UnityEngine.Random.value < idol.m_breakChance)
            {
                if (idol.m_breakReturnIngreientsAmount > 0f)
                {
                    foreach (Piece.Requirement req in m_craftRecipe.m_resources)
                    {
                        if (req == null || req.m_resItem == null || req.m_upgraderResource) continue;
                        int back = (int)(req.GetAmount(1) * idol.m_breakReturnIngreientsAmount);
                        if (back > 0) inventory.AddItem(req.m_resItem.gameObject.name, back, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
                    }
                }
                player.Message(MessageHud.MessageType.Center, "$msg_upgrader_broken");
            }
            else
            {
                inventory.AddItem(name, 1, num - 2, variant, crafterID, crafterName, pos, false, false, false);
                string key = "$msg_upgrader_failed";
                player.Message(MessageHud.MessageType.Center,
                    Localization.instance != null ? Localization.instance.Localize(key, old.m_shared.m_name, (num - 2).ToString()) : key);
            }
            return;
        }
        inventory.AddItem(name, old != null ? 1 : m_craftRecipe.m_amount, num, variant, crafterID, crafterName, pos, false, false, false);
    }
}
