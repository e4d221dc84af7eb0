/*
 * Builds a person plug-in's panel as a two-tab bar; each tab switch clears the panel and rebuilds
 * that tab. The Heel tab holds a grid with one row per vector (heel, foot, toe) and three columns.
 * Slider moves write into the vectors, and vector changes flow back through rowSyncs once
 * BindCallbacks has hooked them. The syncing flag keeps those two directions from feeding each
 * other. The item chooser lists worn items and is refreshed whenever the current item changes, and
 * OnDestroy removes exactly the handlers BindCallbacks added.
 */
using MVR.FileManagementSecure;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fendatro
{
    /// <summary>
    /// The person plugin's UI: a "Heel" tab with the item chooser, the per-shoe slider grid and the
    /// preset button, and a "Settings" tab with the scene UI bound to this person's storables.
    /// </summary>
    public class UIHook
    {
        /// <summary>
        /// Place of the Show Colliders toggle in plugin.uiOrdered.
        /// </summary>
        public const int idxShowCollider = 9;

        readonly HeelAdjust3 plugin;
        readonly Mechanics mechanics;
        readonly JSONStorableStringChooser itemChooser;
        readonly VectorN[] rows;
        /// <summary>
        /// The delegate instances are kept so OnDestroy can remove the same ones; a fresh lambda
        /// would not match.
        /// </summary>
        readonly VectorN.SetVectorCallback[] rowSyncs;
        UISingleTabBar tabBar;
        Transform sliderPrefab;
        UIArray sliderGrid;
        bool syncing;

        public UIHook(HeelAdjust3 plugin, Mechanics mechanics)
        {
            this.plugin = plugin;
            this.mechanics = mechanics;
            itemChooser = new JSONStorableStringChooser("item", new List<string>(), "None", "Item", OnItemPicked);
            rows = mechanics.Vectors.ToArray();
            // row is a parameter of each Select call, so every callback keeps its own row.
            rowSyncs = rows.Select((v, row) => (VectorN.SetVectorCallback)(_ => SyncRow(row))).ToArray();
        }

        public void Init()
        {
            sliderPrefab = UIDynamicSliderSimple.MakePrefab(plugin);
            tabBar = UISingleTabBar.Create(plugin.uiManager, new[] { "Heel", "Settings" }, SelectTab);
            SelectTab(0);
        }

        void SelectTab(int tabId)
        {
            tabBar.ClearUI();
            if (tabId == 0)
            {
                CreateHeelTab();
            }
            else
            {
                plugin.uiOrdered = plugin.CreateSceneUI(mechanics);
                foreach (var ui in plugin.uiOrdered)
                {
                    // Each control goes to the side where CreateSceneUI placed it, judged by
                    // rightUIElements.
                    Add(ui, plugin.rightUIElements.Contains(ui.transform));
                }
            }
            AddSpacer();
        }

        void CreateHeelTab()
        {
            var chooser = plugin.CreatePopup(itemChooser);
            plugin.TrackPopup(chooser, itemChooser);
            Add(chooser, false);

            var save = plugin.CreateButton("Save Preset", true);
            save.button.onClick.AddListener(SavePreset);
            Add(save, true);
            AddSpacer();

            var prefab = plugin.uiManager.MakeUIArrayPrefab<UIDynamicSliderSimple, UIArray>(new UIArrayParams("Values", 3, rows.Length, sliderPrefab));
            sliderGrid = plugin.uiManager.CreateUIArray<UIArray>(prefab);
            // The array prefab is only a template and is destroyed once the grid exists.
            Object.Destroy(prefab);
            tabBar.AddUI(sliderGrid);

            for (int row = 0; row < rows.Length; row++)
            {
                var vec = rows[row];
                for (int col = 0; col < 3; col++)
                {
                    var cell = sliderGrid.GetComponent<UIDynamicSliderSimple>(col, row);
                    // col is one variable for the whole for loop, so each listener keeps its own
                    // copy. Capturing col directly would leave every listener at 3.
                    var index = col;
                    cell.labelText.text = $"{vec.name} {vec.value_names[col]}";
                    cell.slider.minValue = vec.min[col];
                    cell.slider.maxValue = vec.max[col];
                    cell.slider.onValueChanged.AddListener(v =>
                    {
                        // Skips the writes SyncRow makes itself, so showing a vector's values does
                        // not set them again.
                        if (!syncing)
                        {
                            vec.SetValue(index, v);
                        }
                    });
                }
                // Fills the row from the current values once its listeners are in place.
                SyncRow(row);
            }
        }

        void Add(MonoBehaviour ui, bool rightSide)
        {
            tabBar.AddUI(ui);
            plugin.uiManager.AddUIHeight(ui, rightSide);
        }

        void AddSpacer()
        {
            var spacer = plugin.uiManager.AlignHeight();
            if (spacer != null)
            {
                tabBar.AddUI(spacer);
            }
        }

        void SyncRow(int row)
        {
            // There are no sliders to update until the Heel tab has been built.
            if (sliderGrid == null)
            {
                return;
            }
            syncing = true;
            for (int col = 0; col < 3; col++)
            {
                sliderGrid.GetComponent<UIDynamicSliderSimple>(col, row).slider.value = rows[row].val[col];
            }
            syncing = false;
        }

        void SavePreset()
        {
            var item = mechanics.currentItem;
            if (item == null)
            {
                return;
            }
            // Named after the item's display name, overwriting any earlier preset of that name.
            var path = $"{Mechanics.presetDir}/{item.displayName}.json";
            FileManagerSecure.WriteAllText(path, mechanics.SaveValues().ToString());
            // Registering the path lets PresetPath find the new preset without scanning the folder
            // again.
            HeelAdjust3.existingPresets[item.displayName] = path;
            Log.u($"preset saved: {path}");
        }

        IEnumerable<DAZClothingItem> WornItems()
        {
            // Without includeInactive, only active, worn items are returned.
            return mechanics.containingAtom.GetComponentsInChildren<DAZClothingItem>();
        }

        void OnItemPicked(string name)
        {
            // With two worn items of the same display name, the first wins. "None" or a name no
            // longer worn changes nothing.
            var item = WornItems().FirstOrDefault(c => c.displayName == name);
            if (item != null)
            {
                mechanics.currentItem = item;
            }
        }

        public void BindCallbacks()
        {
            mechanics.onCurrentItemChanged += OnCurrentItemChanged;
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].OnVector3Changed += rowSyncs[i];
            }
        }

        void OnCurrentItemChanged(Mechanics m)
        {
            WarmStartItemLists();
            if (plugin.toggleItemButton != null)
            {
                plugin.UpdateToggleItemButton(m);
            }
        }

        public void WarmStartItemLists()
        {
            itemChooser.choices = WornItems().Select(c => c.displayName).ToList();
            // valNoCallback keeps the display update from running OnItemPicked.
            itemChooser.valNoCallback = mechanics.currentItem != null ? mechanics.currentItem.displayName : "None";
        }

        public void Update()
        {
            UIDynamicSliderSimple.ScrollLoop(plugin);
        }

        public void OnDestroy()
        {
            mechanics.onCurrentItemChanged -= OnCurrentItemChanged;
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].OnVector3Changed -= rowSyncs[i];
            }
            Object.Destroy(sliderPrefab.gameObject);
        }
    }
}
