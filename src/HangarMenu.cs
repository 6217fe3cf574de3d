/*
 * Dialog for a Hangar's vehicle slots. ShowDialog binds a hangar and rebuilds the slot rows. A
 * filled slot's button sells the vehicle for a refund, and an empty slot's button opens a submenu
 * of vehicles to buy. The slot picked in UI_BtnAdd is carried in currentSlot until
 * UI_BtnSelectVehicle uses it. Prices come from prefabs loaded through Resources and cached by
 * path. The dialog and the submenu take UI focus when shown and release it when closed or
 * disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using System.Collections.Generic;
using Agent;

public class HangarMenu : MonoBehaviour
{
    public Text title;

    public Text submenuTitle;
    public GameObject submenu;
    public GameObject submenuButtons;
    public GameObject slots;
    public GameObject prefabButton;

    private Hangar m_hangar;
    private int currentSlot;
    /// <summary>
    /// Cache keyed by resource path and shared by cost and refund, so each prefab is loaded through
    /// Resources at most once.
    /// </summary>
    private Dictionary<string, BaseAgent> prefabs = new Dictionary<string, BaseAgent>();

    // Initialization
    void Awake()
    {
        // The vehicle buttons are built once, at Awake, and not on each ShowDialog.
        Init_PopulateSubmenu();
    }

    public void ShowDialog(Hangar hangar)
    {
        // The hangar has to be set before UpdateSlotsTable runs, because that method returns early
        // while it is null.
        m_hangar = hangar;
        UpdateSlotsTable();
        CloseSubmenu();

        Game.current.ui.SetFocus(GetComponent<Canvas>());
        gameObject.SetActive(true);
    }

    public void CloseDialog()
    {
        gameObject.SetActive(false);
    }

    public void ShowSubmenu()
    {
        submenu.SetActive(true);
        // Slots are shown 1-based, so currentSlot 0 is displayed as "Slot 1".
        submenuTitle.text = "Slot " + (currentSlot + 1) + "- 购买载具";
        Game.current.ui.SetFocus(submenu.GetComponent<Canvas>());
    }

    public void CloseSubmenu()
    {
        submenu.SetActive(false);
        Game.current.ui.LoseFocus(submenu.GetComponent<Canvas>());
    }

    private void UpdateSlotsTable()
    {
        if (m_hangar == null)
            return;

        title.text = m_hangar.gameObject.name;
        // Expects at least five child rows under slots. Rows at or past m_hangar.slots stay
        // hidden, and slots past the fifth are not shown.
        for (int i = 0; i < 5; i++)
        {
            GameObject row = slots.transform.GetChild(i).gameObject;
            row.SetActive(false);

            // Copied to a local so each lambda captures its own slot number, since capturing i
            // would share the loop variable.
            int slot = i;
            Button btn = row.GetComponentInChildren<Button>(true);
            // The second and third Text components in child order are the slot name and the action
            // label.
            var slotNameText = row.GetComponentsInChildren<Text>(true)[1];
            var slotActionText = row.GetComponentsInChildren<Text>(true)[2];
            // Listeners are cleared before the hidden-row continue, so rows reused from a previous
            // hangar keep no stale handlers.
            btn.onClick.RemoveAllListeners();

            if (i >= m_hangar.slots)
                continue;

            row.SetActive(true);
            slotNameText.text = string.Empty;
            slotNameText.fontStyle = FontStyle.Normal;
            slotActionText.text = "Add";
            slotActionText.color = Color.white;
            btn.interactable = true;

            if (m_hangar.IsSlotFilled(i))
            {
                slotNameText.text = m_hangar.GetName(i);
                slotNameText.fontStyle = FontStyle.Bold;
                // Sell price comes from the prefab's FirePrice, formatted "C0" as currency with no
                // decimals.
                slotActionText.text = "Sell (" + refund(m_hangar.GetPrefab(i)).ToString("C0") + ")";
                btn.onClick.AddListener(() => UI_BtnRemove(slot));

                // An unremovable slot keeps its sell listener, but its button is made
                // non-interactable and greyed out.
                if (!m_hangar.CanRemoveSlot(i))
                {
                    slotNameText.text = "(deleted)";
                    btn.interactable = false;
                    slotActionText.color = new Color(0.5f, 0.5f, 0.5f);
                }
            }
            else {
                row.GetComponentInChildren<Button>(true).onClick.AddListener(() => UI_BtnAdd(slot));
            }
        }
    }

    /// <summary>
    /// Disabling the dialog by any route closes the submenu and releases the dialog's focus.
    /// </summary>
    private void OnDisable()
    {
        CloseSubmenu();
        Game.current.ui.LoseFocus(GetComponent<Canvas>());
    }

    /// <summary>
    /// Purchase price is the prefab's CreatePrice, while refund reads FirePrice from the same
    /// cached component.
    /// </summary>
    private double cost(string prefab)
    {
        if (!prefabs.ContainsKey(prefab))
            prefabs[prefab] = ((GameObject)Resources.Load(prefab)).GetComponent<BaseAgent>();
        return prefabs[prefab].CreatePrice;
    }

    private double refund(string prefab)
    {
        if (!prefabs.ContainsKey(prefab))
            prefabs[prefab] = ((GameObject) Resources.Load(prefab)).GetComponent<BaseAgent>();

        return prefabs[prefab].FirePrice;
    }

    private void UI_BtnRemove(int slot)
    {
        // The refund and name are read before RemoveSlot, while the slot still holds them.
        Game.current._money.ChangeBalance(refund(m_hangar.GetPrefab(slot)), "Sell " + m_hangar.GetName(slot));
        currentSlot = slot;
        m_hangar.RemoveSlot(slot);
        UpdateSlotsTable();
    }

    private void UI_BtnAdd(int slot)
    {
        currentSlot = slot;
        ShowSubmenu();
    }

    private void UI_BtnSelectVehicle(string name, string prefab, System.Type type)
    {
        // The slot is added and the table refreshed before the balance changes by the prefab's
        // cost.
        m_hangar.AddSlot(currentSlot, name, prefab, type);
        UpdateSlotsTable();
        CloseSubmenu();
        Game.current._money.ChangeBalance(cost(prefab), "Buy " + name);
    }

    // Menu Buttons
    void Init_PopulateSubmenu()
    {
        // Clear existing
        foreach (Transform t in submenuButtons.transform)
            Destroy(t.gameObject);

        // Build
        BuildButton("行李运送车", "Vehicles/Baggage Car", typeof(LuggageCar), SpriteManager.Get("LuggageCar"));
        BuildButton("油车", "载具/油车", typeof(FuelTruck), SpriteManager.Get("FuelTruck"));
    }

    /// <summary>
    /// Each button's click passes its own name, prefab path and type. The added UIModalButton gets
    /// the path so hovering can load the agent's details, and the hover box is not forced to a
    /// fixed position.
    /// </summary>
    void BuildButton(string name, string prefab, System.Type type, Sprite sprite)
    {
        GameObject b = Instantiate(prefabButton).gameObject;
        Button btn = b.GetComponent<Button>();
        btn.transform.SetParent(submenuButtons.transform, false);
        btn.GetComponentInChildren<Text>(true).text = name;
        btn.GetComponentInChildren<Text>(true).fontSize = 16;
        btn.GetComponent<Image>().sprite = sprite;
        btn.onClick.AddListener(() => UI_BtnSelectVehicle(name, prefab, type));
        var handler = btn.gameObject.AddComponent<UIModalButton>();
        handler.UseForcedHoverPosition = false;
        handler.prefab_path = prefab;
    }

}
