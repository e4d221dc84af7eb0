/*
 * A VaM plugin that runs in one of two modes, chosen by the atom it sits on. On a Person atom it
 * drives that atom's single Mechanics through its own UIHook. On any other atom it tracks every
 * Person in the scene, keeping one Mechanics per atom and one shared panel whose controls are
 * rebound to whichever person the chooser selects. Init acquires state and sets refuse on failure,
 * Start builds the UI, OnEnable/OnDisable activate and deactivate the tracked mechanics, and
 * OnDestroy releases them. The small components at the end forward clothing child changes and
 * equip/unequip events to a Mechanics.
 */
using MVR.FileManagementSecure;
using SimpleJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Fendatro
{
    public class HeelAdjust3 : MVRScript
    {
        /// <summary>
        /// Replaced in Init by "[HAS]" or "[HAP]" depending on the mode, so this value only shows
        /// in log lines written before that.
        /// </summary>
        internal string logTag = "[HA?]";
        /// <summary>
        /// Set at the end of Start; OnEnable, OnDisable and Update return early until then, because
        /// Unity calls OnEnable before Start, when the UI and mechanics don't exist yet.
        /// </summary>
        private bool initialized;

        // scene-agno
        bool sceneMode;
        internal UIManager uiManager;

        /// <summary>
        /// Filled only in scene mode; an entry is removed when its atom is removed or its setup
        /// throws.
        /// </summary>
        readonly Dictionary<Atom, Mechanics> personMechanics = new Dictionary<Atom, Mechanics>();  // scene-only
        /// <summary>
        /// In person mode this is the atom's own Mechanics; in scene mode it is the person selected
        /// in the chooser, or null while "None" is selected.
        /// </summary>
        internal Mechanics mechanics;  // person-only, scene-shared
        /// <summary>
        /// Once true, StartPerson restores saved state right away through RestoreFromLast.
        /// </summary>
        bool sceneLoaded;

        // scene-wide
        public static Dictionary<string, string> existingPresets;

        /// <summary>
        /// Panel controls built by CreateSceneUI; RehangSceneUI pairs each entry with the
        /// storablesOrdered entry at the same index, so both lists must keep the same order.
        /// </summary>
        public List<MonoBehaviour> uiOrdered;  // person-only, scene-shared
        public UIDynamicButton toggleItemButton;
        /// <summary>
        /// Set when Init fails; Start and OnEnable then switch the plugin off, and Update does
        /// nothing.
        /// </summary>
        bool refuse;
        internal UIHook ui;

        // scene
        JSONStorableStringChooser personChooser;  // to pick active per-person settings in the scene mode UI
        UIDynamicToggle personEnabledToggle;
        /// <summary>
        /// Set in Init from GetExistingPresets and recomputed by OnSceneLoadedStatic after each
        /// scene load.
        /// </summary>
        internal static bool hasScenePackagePresets;


        public override void Init()
        {
            // Example: a plugin on a non-Person atom, or with no containing atom, runs in scene
            // mode.
            sceneMode = containingAtom == null || containingAtom.type != "Person";
            logTag = sceneMode ? "[HAS]" : "[HAP]";

            try
            {
                // The bundle path is held on the AudioManager type, so the first instance to reach
                // this resolves it and later ones reuse it.
                if (AudioManager.resolvedBundlePath == null)
                {
                    AudioManager.resolvedBundlePath = Mechanics.GetBundlePath(this);
                }

                // ensure existence
                FileManagerSecure.CreateDirectory("Saves/PluginData/Fendatro/HeelAdjust3");
                uiManager = new UIManager(this, CreateUIElement, leftUIElements, rightUIElements);
                existingPresets = Mechanics.GetExistingPresets(this, out hasScenePackagePresets);  // scene-wide

                if (sceneMode)
                {
                    SuperController.singleton.onAtomRemovedHandlers += OnAtomRemoved;
                    SuperController.singleton.onAtomUIDRenameHandlers += OnAtomUIDRename;
                    // Counts live scene-mode instances, so the static scene-loaded handler is
                    // added only by the first one (count 0 to 1) and removed only by the last one
                    // in OnDestroy.
                    if (sceneInstanceCount++ == 0)
                    {
                        SuperController.singleton.onSceneLoadedHandlers += OnSceneLoadedStatic;
                    }
                }
                else
                {
                    mechanics = Mechanics.Acquire(containingAtom);
                    // A non-null ui means a person plugin already owns this atom's Mechanics;
                    // throwing sends control to the catch below, which refuses this instance.
                    if (mechanics.ui != null)
                    {
                        throw new Exception("another person plugin installed already");
                    }
                }
            }
            catch (Exception e)
            {
                // Makes Start, OnEnable and Update bail out, and Start switches the plugin off.
                refuse = true;
                Log.e(logTag, $"{containingAtom?.name} init error: {e.Message}; disabling person plugin instance.");
            }
        }

        /// <summary>
        /// person-only
        /// </summary>
        void StartPerson(Mechanics mech)
        {
            // Runs for both modes; in person mode sceneLoaded is set by RestoreFromJSON, and in
            // scene mode by the end of the first real OnEnable.
            mech.HandShakeWithFlexIt();
            mech.AttachClothingHandlers();

            if (sceneLoaded)
            {
                mech.containingAtom.RestoreFromLast(mech);  // needed for mid-initialization plugin install
            }
        }

        void Start()
        {
            if (refuse)
            {
                enabledJSON.val = false;  // to disable the 'plugin ui panel dump'
                return;
            }

            // The hook fires whenever the plugin's UI transform is enabled, so the panel controls
            // are rebound to the current mechanics each time it is shown, but only once uiOrdered
            // exists.
            UITransform.gameObject.AddComponent<UITransformOpenHook>().onOpen = () =>
            {
                if (mechanics != null && uiOrdered != null)
                {
                    RehangSceneUI(mechanics);
                }
            };

            if (sceneMode)
            {
                CreatePersonChooserUI();
            }
            else
            {
                // Storing the hook on mechanics.ui is what Init checks to reject a second person
                // plugin on the same atom.
                ui = mechanics.ui = new UIHook(this, mechanics);
                ui.Init();
                ui.BindCallbacks();
                ui.WarmStartItemLists();

                StartPerson(mechanics);
            }

            // Start calls OnEnable itself because Unity's earlier OnEnable call returned before
            // initialization.
            initialized = true;

            // pass along dep init state, e.g. plugin dep init has changed compared to OnEnable runtimeness
            OnEnable();
        }

        void OnEnable()
        {
            if (refuse)
            {
                enabledJSON.val = false;
                return;
            }

            if (!initialized)
            {
                return;
            }

            if (sceneMode)
            {
                // Reactivates only persons whose enabledParam is on; persons switched off stay
                // idle.
                foreach (var kvp in personMechanics)
                {
                    if (kvp.Value.enabledParam.val)
                    {
                        kvp.Value.Activate();
                    }
                }
                // Picks up Person atoms that are not yet tracked: all of them on the first call,
                // and on later enables those added while disabled or whose setup failed earlier.
                foreach (var atom in SuperController.singleton.GetAtoms())
                {
                    if (atom.type == "Person" && !personMechanics.ContainsKey(atom))
                    {
                        SetupPersonMechanics(atom);
                    }
                }

                sceneLoaded = true;
                // Subscribed only while enabled and removed in OnDisable; the scan above covers
                // atoms added in between.
                SuperController.singleton.onAtomAddedHandlers += OnAtomAdded;
            }
            else
            {
                mechanics.Activate();
            }
        }

        void OnDisable()
        {
            if (!initialized)
            {
                return;
            }

            if (sceneMode)
            {
                SuperController.singleton.onAtomAddedHandlers -= OnAtomAdded;

                foreach (var kvp in personMechanics)
                {
                    // Mirrors OnEnable: only persons with enabledParam on were activated, so only
                    // they are deactivated.
                    if (kvp.Value.enabledParam.val)
                    {
                        kvp.Value.Deactivate();
                    }
                }
            }
            else
            {
                mechanics.Deactivate();
            }
        }

        void Update()
        {
            if (refuse || !initialized)
            {
                return;
            }

            if (!sceneMode && ui != null)
            {
                ui.Update();
            }
        }

        void OnDestroy()
        {
            if (sceneMode)
            {
                SuperController.singleton.onAtomRemovedHandlers -= OnAtomRemoved;
                SuperController.singleton.onAtomUIDRenameHandlers -= OnAtomUIDRename;
                // The last scene-mode instance removes the shared static handler.
                if (--sceneInstanceCount == 0)
                {
                    SuperController.singleton.onSceneLoadedHandlers -= OnSceneLoadedStatic;
                }

                foreach (var kvp in personMechanics)  // release all
                {
                    // Unhooks the item-button callback before release, so a released Mechanics no
                    // longer updates this panel.
                    kvp.Value.onCurrentItemChanged -= UpdateToggleItemButton;
                    kvp.Value.Release();
                }
                personMechanics.Clear();
            }
            else
            {
                if (mechanics == null)
                {
                    return;
                }

                mechanics.Release();
                // Clears mechanics.ui only when it is this instance's hook, so a refused second
                // plugin, whose ui is null, leaves the first plugin's hook in place.
                if (mechanics.ui == ui)
                {
                    mechanics.ui = null;
                }
                ui?.OnDestroy();
            }
        }

        public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
        {
            base.RestoreFromJSON(jc, restorePhysical, restoreAppearance, presetAtoms, setMissingToDefault);

            if (!sceneMode)
            {
                // means the scene is loaded, it's basically a "loadDoneFlag", MVR side
                sceneLoaded = true;
            }
        }

        // scene-only

        void SetupPersonMechanics(Atom atom)
        {
            try
            {
                // On any exception a partly registered Mechanics is removed and released, so the
                // atom stays untracked until the next OnEnable scan retries it.
                Mechanics mech = Mechanics.Acquire(atom);
                personMechanics[atom] = mech;

                StartPerson(mech);
                if (mech.enabledParam.val)
                {
                    mech.Activate();
                }

                // Chooser entries are atom names; OnAtomUIDRename and OnAtomRemoved keep them in
                // step with personMechanics.
                personChooser.choices.Add(atom.name);
                UpdateChooser(personChooser);
            }
            catch (Exception e)
            {
                if (personMechanics.TryGetValue(atom, out Mechanics mech))
                {
                    personMechanics.Remove(atom);
                    mech.Release();
                }
                Log.e(logTag, $"{atom.name} init error: {e.Message}; person skipped till re-enable.");
            }
        }

        void OnAtomAdded(Atom atom)
        {
            if (atom.type == "Person" && personMechanics.ContainsKey(atom) == false)
            {
                // Setup is deferred to a coroutine that waits until the new atom is ready.
                StartCoroutine(SetupPerson(atom));
            }
        }

        void OnAtomRemoved(Atom atom)
        {
            if (personMechanics.TryGetValue(atom, out Mechanics mechanics))
            {
                // If the removed person is the one on the panel, the controls are unbound first
                // and the chooser is reset to "None" without calling OnPersonSelected.
                if (this.mechanics == mechanics)
                {
                    ClearParamBindings(mechanics);
                    this.mechanics = null;
                    personChooser.valNoCallback = "None";
                }

                mechanics.Release();
                personMechanics.Remove(atom);

                personChooser.choices.Remove(atom.name);
                UpdateChooser(personChooser);
            }
        }

        void OnAtomUIDRename(string oldName, string newName)
        {
            // Only names present in the chooser matter; renames of other atoms are ignored.
            int oldIndex = personChooser.choices.IndexOf(oldName);
            if (oldIndex == -1)
            {
                return;
            }

            personChooser.choices[oldIndex] = newName;
            UpdateChooser(personChooser);
            if (personChooser.val == oldName)
            {
                personChooser.valNoCallback = newName;  // by this time the atom is already renamed
            }
        }

        static int sceneInstanceCount;
        static void OnSceneLoadedStatic()  // onSceneLoadedHandlers
        {
            // Rebuilds the flag by collecting scene package presets into a throwaway dictionary
            // and checking whether any were found.
            var presets = new Dictionary<string, string>();
            Mechanics.GetScenePackagePresets(presets);
            hasScenePackagePresets = presets.Count > 0;
        }

        IEnumerator SetupPerson(Atom atom)
        {
            // Waits until the atom reports a containingAtom and has a DAZCharacterSelector in its
            // children, then pauses briefly before setup.
            yield return new WaitUntil(() => atom.containingAtom != null && atom.GetComponentInChildren<DAZCharacterSelector>() != null);
            // give the scene some breathing space
            yield return new WaitForSeconds(0.1f);

            SetupPersonMechanics(atom);
        }

        void CreatePersonChooserUI()
        {
            // "None" is both the first choice and the default, meaning no person is bound to the
            // panel.
            var values = new List<string>() { "None" };
            personChooser = new JSONStorableStringChooser("Person", values, values[0], "Person");

            personChooser.setCallbackFunction += OnPersonSelected;

            var ui = CreatePopup(personChooser);
            var ele = ui.GetComponent<LayoutElement>();
            ele.minHeight = 50f;
            ele.preferredHeight = 50f;

            var enabledToggle = CreateToggle("Enabled", true);
            enabledToggle.toggle.isOn = true;
            enabledToggle.toggle.onValueChanged.AddListener(v =>
            {
                // OnPersonSelected raises this flag while it syncs isOn to the selected person, so
                // that sync isn't written back to enabledParam.
                if (UIManager.not_user_initiated_value_set_mode || mechanics == null)
                {
                    return;
                }

                mechanics.enabledParam.val = v;

                // While the plugin is disabled only the stored flag changes; the next OnEnable
                // activates the person if the flag is on.
                if (this.enabled == false)
                {
                    return;
                }

                if (v)
                {
                    mechanics.Activate();
                }
                else
                {
                    mechanics.Deactivate();
                }
            });
            personEnabledToggle = enabledToggle;
        }

        void OnPersonSelected(string val)
        {
            // "None" unbinds the current person's controls and unsubscribes its item callback
            // before clearing the field.
            if (val == "None")
            {
                if (mechanics != null)
                {
                    ClearParamBindings(mechanics);
                    mechanics.onCurrentItemChanged -= UpdateToggleItemButton;
                }
                mechanics = null;
                return;
            }

            // If no tracked atom has this name, the current binding is kept unchanged.
            var atom = personMechanics.Keys.FirstOrDefault(a => a.name == val);
            if (atom == null)  // unchanged for all intents and purposes
            {
                return;
            }

            if (mechanics != null)
            {
                // disconnect UI of currently displayed per-person settings
                ClearParamBindings(mechanics);
                mechanics.onCurrentItemChanged -= UpdateToggleItemButton;
            }

            if (personMechanics.TryGetValue(atom, out mechanics) == false)
            {
                return;
            }

            // Removing before adding keeps exactly one subscription, even if this person was
            // already subscribed.
            mechanics.onCurrentItemChanged -= UpdateToggleItemButton;
            mechanics.onCurrentItemChanged += UpdateToggleItemButton;

            UIManager.not_user_initiated_value_set_mode = true;
            personEnabledToggle.toggle.isOn = mechanics.enabledParam.val;
            UIManager.not_user_initiated_value_set_mode = false;

            // The first selection builds the panel for this person; later selections reuse those
            // controls and only rebind them.
            if (this.uiOrdered == null)
            {
                uiOrdered = CreateSceneUI(mechanics);
            }
            else
            {
                RehangSceneUI(mechanics);
            }
        }

        UIDynamicToggle CreateToggle(string name, bool rightSide = false)
        {
            var prefab = manager.configurableTogglePrefab;
            var gameObject = CreateUIElement(prefab.transform, rightSide);
            var toggle = gameObject.GetComponent<UIDynamicToggle>();
            toggle.label = name;
            return toggle;
        }

        /// <summary>
        /// Rewrites every popup entry from chooser.choices; for example, choices ["None","A","B"]
        /// give three entries in that order. It does nothing while no popup exists.
        /// </summary>
        public static void UpdateChooser(JSONStorableStringChooser chooser)
        {
            var popup = chooser.popup;
            if (popup == null)
            {
                return;
            }

            var choices = chooser.choices;
            popup.numPopupValues = choices.Count;

            for (int i = 0; i < choices.Count; i++)
            {
                popup.setPopupValue(i, choices[i]);
                popup.setDisplayPopupValue(i, choices[i]);
            }
        }

        /// <summary>
        /// for plugin UI teardown
        /// </summary>
        internal void TrackPopup(UIDynamicPopup popup, JSONStorableStringChooser jsc)
        {
            popupToJSONStorableStringChooser.Add(popup, jsc);
        }

        public List<MonoBehaviour> CreateSceneUI(Mechanics m)
        {
            // Unbinds first so the Create* calls below attach m's storables to the new controls.
            ClearParamBindings(m);
            // The order of res must match m.storablesOrdered index for index, because
            // RehangSceneUI pairs them by position.
            var res = new List<MonoBehaviour>()
            {
                CreateSlider(m.lFootSlopeDelta),
                CreateSlider(m.rFootSlopeDelta, true),
                CreateSlider(m.footSlopeMax)
            };

            var but = CreateButton("Recalculate Deltas");
            but.button.onClick.AddListener(() =>
            {
                // Uses the field mechanics at click time, not m, so the button acts on whichever
                // person is selected later.
                mechanics?.CalculateDeltasEx();
            });
            res.Add(but);

            res.Add(CreateToggle(m.autoCalculateDeltas));
            var pu = CreatePopup(m.heightAdjustMode, true);
            var ele = pu.GetComponent<LayoutElement>();
            ele.minHeight = 55f;
            ele.preferredHeight = 55f;
            pu.popupPanelHeight = 270f;
            pu.labelWidth = 200f;
            res.Add(pu);

            this.toggleItemButton = CreateButton(string.Empty, true);
            toggleItemButton.GetComponentInChildren<Text>().fontSize = 24;
            toggleItemButton.button.onClick.AddListener(() =>
            {
                mechanics?.ToggleClothingItem(mechanics.currentItem);
            });
            UpdateToggleItemButton(m);
            res.Add(toggleItemButton);

            res.Add(CreateToggle(m.collisionEnabled, true));
            res.Add(CreateToggle(m.clothCollisionEnabled, true));
            res.Add(CreateToggle(m.showColliders, true));

            // The ten entries so far are three sliders, the button, a toggle, the popup, the item
            // button and three toggles; UIHook.idxShowCollider relies on these positions.
            if (res.Count != 10)
            {
                Log.e(logTag, "check UIHook.idxShowCollider");
            }

            var sp = CreateSpacer();
            sp.height = 40f;
            res.Add(sp);

            var header = uiManager.CreateSimpleTextField("Foot Steps", false, 40f);
            header.UItext.alignment = TextAnchor.MiddleCenter;
            var le = header.GetComponent<LayoutElement>();
            // maxWidth (1064) lets the header span both columns of the panel.
            le.minWidth = le.preferredWidth = UIManager.maxWidth;
            res.Add(header);

            sp = CreateSpacer(true);
            sp.height = 30f;

            res.Add(sp);
            res.Add(CreateToggle(m.footStepsEnabled));
            res.Add(CreateFilterablePopup(m.audio.soundLibrary));
            res.Add(CreateSlider(m.audio.jsBaseVolume));
            res.Add(CreateSlider(m.audio.jsBasePitch));
            res.Add(CreateSlider(m.spatialBlend));
            res.Add(CreateFilterablePopup(m.audio.jsSoundProducers, true));

            // Gets a taller popup panel than the others.
            var onlyFromThis = CreateFilterablePopup(m.audio.jsOnlyFromThis, true);
            res.Add(onlyFromThis);
            onlyFromThis.popupPanelHeight = 400f;
            // Refreshed after the popup is created so its entries reflect m.
            m.audio.RefreshOnlyThis();

            return res;
        }

        public void UpdateToggleItemButton(Mechanics m)
        {
            // Example: with no current item the label reads "<b>Toggle</b> None".
            toggleItemButton.label = $"<b>Toggle</b> {(m.currentItem != null ? m.currentItem.displayName : "None")}";
        }

        void RehangSceneUI(Mechanics m)
        {
            // Null controls and null storables are skipped; the storable's type decides which
            // control type the entry is cast to.
            for (int i = 0; i < uiOrdered.Count; i++)
            {
                MonoBehaviour c = uiOrdered[i];
                if (c == null)
                {
                    continue;
                }

                var param = m.storablesOrdered[i];
                if (param == null)
                {
                    continue;
                }

                if (param is JSONStorableFloat jsf)
                {
                    // Assigning the slider binds the shared control to this person's storable;
                    // ClearParamBindings undoes this.
                    jsf.slider = (c as UIDynamicSlider).slider;
                }
                else if (param is JSONStorableBool jsb)
                {
                    jsb.toggle = (c as UIDynamicToggle).toggle;
                }
                else if (param is JSONStorableStringChooser jssc)
                {
                    jssc.popup = (c as UIDynamicPopup).popup;
                }
            }

            // The item button and the only-from-this popup aren't bound to storables, so they are
            // refreshed by hand.
            UpdateToggleItemButton(m);
            m.audio.RefreshOnlyThis();
        }

        /// <summary>
        /// Detaches every float, bool and chooser storable from its control, so the shared controls
        /// stop driving this person before another is bound.
        /// </summary>
        public void ClearParamBindings(Mechanics m)
        {
            foreach (var param in m.storablesOrdered)
            {
                if (param is JSONStorableFloat jsf)
                {
                    jsf.slider = null;
                }
                else if (param is JSONStorableBool jsb)
                {
                    jsb.toggle = null;
                }
                else if (param is JSONStorableStringChooser jssc)
                {
                    jssc.popup = null;
                }
            }
        }
    }

    /// <summary>
    /// until i know how to hook into UI visibility
    /// </summary>
    public class UITransformOpenHook : MonoBehaviour
    {
        /// <summary>
        /// Unity calls OnEnable and OnDisable on this component when its GameObject is shown or
        /// hidden, which is how it signals panel opening and closing.
        /// </summary>
        public Action onOpen;
        public Action onClose;

        void OnEnable()
        {
            onOpen?.Invoke();
        }

        void OnDisable()
        {
            onClose?.Invoke();
        }
    }

    /// <summary>
    /// handling the "person is naked" special case
    /// </summary>
    public class ChildrenChangedEventHandler : MonoBehaviour
    {
        public Mechanics mechanics;

        /// <summary>
        /// Unity calls this when the transform's direct children change; clothing handlers are then
        /// reattached.
        /// </summary>
        private void OnTransformChildrenChanged()
        {
            if (mechanics == null)
            {
                return;
            }

            mechanics.AttachClothingHandlers();  // Note: 'destroy' is not dispatched for the whole subtree
        }
    }

    public class ClothingEquippedEventHandler : MonoBehaviour
    {
        public Mechanics mechanics;
        public bool initialized;

        /// <summary>
        /// Until initialized is set by whoever adds this component, enable events are ignored.
        /// </summary>
        public void OnEnable()
        {
            if (!initialized)
            {
                return;
            }

            var clothing = gameObject.GetComponent<DAZClothingItem>();
            if (clothing == null)
            {
                return;  // can happen after uninstall
            }

            // Reports the item as added each time its GameObject is enabled.
            mechanics.OnClothingItemAdd(clothing);
        }

        void OnDisable()
        {
            if (!initialized || mechanics == null)
            {
                return;
            }

            var clothing = gameObject.GetComponent<DAZClothingItem>();
            // Reports the item as removed whenever its GameObject is disabled.
            mechanics.OnClothingItemRemove(clothing);
        }
    }
}
