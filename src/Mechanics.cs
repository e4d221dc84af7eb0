/*
 * Drives a Person's heel adjustment as a component shared by every plug-in that acquires it.
 * Acquire creates it on first use and counts users, and Release undoes everything once the count
 * reaches zero. Setup finds the hip, feet and toes, records their rest angles, builds and
 * registers the saved parameters and the heel, foot and toe vectors, and hangs one heel object
 * under each foot. Values are kept per clothing item by item uid, written into the scene JSON
 * under items, and reloaded whenever the current item changes. Bones and height change only inside
 * Apply, either directly or through Reapply.
 */
using MVR.FileManagementSecure;
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fendatro
{
    /// <summary>
    /// One per Person atom, shared by every plugin instance that manages that person: the heel
    /// adjustment with its saved settings, the per-shoe values, the heel colliders and footsteps.
    /// </summary>
    public class Mechanics : JSONStorable
    {
        /// <summary>
        /// Relative to the host's current folder. GetScenePackagePresets prefixes the same path
        /// with a package name to look inside a package.
        /// </summary>
        public const string presetDir = "Saves/PluginData/Fendatro/HeelAdjust3";
        const string logTag = "[HAM]";

        public UIHook ui;
        public AudioManager audio;
        public JSONStorableBool enabledParam;
        public JSONStorableFloat lFootSlopeDelta, rFootSlopeDelta, footSlopeMax, spatialBlend;
        public JSONStorableBool autoCalculateDeltas, collisionEnabled, clothCollisionEnabled, showColliders, footStepsEnabled;
        public JSONStorableStringChooser heightAdjustMode;
        /// <summary>
        /// Lines up index by index with what HeelAdjust3.CreateSceneUI returns; null where the
        /// control has no storable.
        /// </summary>
        public List<JSONStorableParam> storablesOrdered;
        /// <summary>
        /// Index 1 of heel is its height, which drives the hip or atom raise, the heel object's
        /// offset and the slope deltas.
        /// </summary>
        public VectorN heel, foot, toe;
        /// <summary>
        /// Invoked only after the new item's values are loaded and applied, so listeners already
        /// see them.
        /// </summary>
        public Action<Mechanics> onCurrentItemChanged;

        /// <summary>
        /// Number of Acquire calls not yet matched by Release.
        /// </summary>
        int users;
        bool active;
        /// <summary>
        /// While set, OnValuesChanged returns at once. Any change callbacks fired while vectors
        /// load are therefore ignored, so a preset or the defaults are not recorded in itemValues
        /// as the item's own values.
        /// </summary>
        bool loadingValues;
        /// <summary>
        /// The state last passed to the heels' handlers. SetFootStepsEnabled only calls SetEnable
        /// when this changes.
        /// </summary>
        bool footStepsOn;
        DAZClothingItem item;
        /// <summary>
        /// Holds entries only for items that were edited or restored from a scene. Items without an
        /// entry fall back to a preset or the defaults.
        /// </summary>
        readonly Dictionary<string, JSONClass> itemValues = new Dictionary<string, JSONClass>();
        DAZCharacterSelector selector;
        Transform hip, lFoot, rFoot, lToe, rToe;
        /// <summary>
        /// Captured once in Setup. Pose always adds offsets to these, so repeated Apply calls do
        /// not accumulate.
        /// </summary>
        Vector3 lFootRest, rFootRest, lToeRest, rToeRest;
        /// <summary>
        /// The height offsets currently added to the hip and to the atom, so Raise can move by the
        /// difference.
        /// </summary>
        float hipRaise, atomRaise;
        readonly List<GameObject> heels = new List<GameObject>();

        /// <summary>
        /// The first caller creates and sets up the component. Every call counts a user and must be
        /// paired with one Release.
        /// </summary>
        public static Mechanics Acquire(Atom atom)
        {
            var mech = atom.GetComponent<Mechanics>();
            if (mech == null)
            {
                mech = atom.gameObject.AddComponent<Mechanics>();
                mech.Setup(atom);
            }
            mech.users++;
            return mech;
        }

        void Setup(Atom atom)
        {
            // A fixed id, so a saved scene's entry for this component is found again on load.
            storeId = "HeelAdjust3Mechanics";
            atom.RegisterAdditionalStorable(this);
            selector = atom.GetComponentInChildren<DAZCharacterSelector>();
            var bones = atom.GetComponentsInChildren<Transform>(true);
            // First throws when a bone name is missing from the atom's hierarchy.
            Func<string, Transform> bone = n => bones.First(t => t.name == n);
            hip = bone("hipControl");
            lFoot = bone("lFoot");
            rFoot = bone("rFoot");
            lToe = bone("lToe");
            rToe = bone("rToe");
            lFootRest = lFoot.localEulerAngles;
            rFootRest = rFoot.localEulerAngles;
            lToeRest = lToe.localEulerAngles;
            rToeRest = rToe.localEulerAngles;

            enabledParam = new JSONStorableBool("enabled", true);
            lFootSlopeDelta = new JSONStorableFloat("lFootSlopeDelta", 0, v => Apply(), 0, 90);
            rFootSlopeDelta = new JSONStorableFloat("rFootSlopeDelta", 0, v => Apply(), 0, 90);
            footSlopeMax = new JSONStorableFloat("footSlopeMax", 60, v => Apply(), 0, 90);
            // Turning auto-calculation on recalculates the deltas, while turning it off only
            // reapplies the current ones.
            autoCalculateDeltas = new JSONStorableBool("autoCalculateDeltas", true, v => Reapply(v));
            heightAdjustMode = new JSONStorableStringChooser("heightAdjustMode", new List<string> { "Off", "Hip", "Atom" }, "Hip", "Height Adjust", v => Apply());
            collisionEnabled = new JSONStorableBool("collisionEnabled", true, v => Apply());
            clothCollisionEnabled = new JSONStorableBool("clothCollisionEnabled", true, v => Apply());
            showColliders = new JSONStorableBool("showColliders", false, v => Apply());
            footStepsEnabled = new JSONStorableBool("footStepsEnabled", true, SetFootStepsEnabled);
            // Pushed to every heel's AudioSource; new heels copy it in MakeHeel.
            spatialBlend = new JSONStorableFloat("spatialBlend", 1, v => heels.ForEach(h => h.GetComponent<AudioSource>().spatialBlend = v), 0, 1);
            audio = new AudioManager();
            audio.ApplyProducers(audio.jsSoundProducers.val);

            storablesOrdered = new List<JSONStorableParam>
            {
                lFootSlopeDelta, rFootSlopeDelta, footSlopeMax, null, autoCalculateDeltas, heightAdjustMode, null,
                collisionEnabled, clothCollisionEnabled, showColliders, null, null, null,
                footStepsEnabled, audio.soundLibrary, audio.jsBaseVolume, audio.jsBasePitch, spatialBlend,
                audio.jsSoundProducers, audio.jsOnlyFromThis
            };
            // enabledParam is registered too, although it has no place in the ordered list. Any
            // entry that is neither float nor bool is cast to a string chooser, so another
            // storable type here would throw.
            foreach (var param in storablesOrdered.Where(p => p != null).Append(enabledParam))
            {
                if (param is JSONStorableFloat jsf)
                {
                    RegisterFloat(jsf);
                }
                else if (param is JSONStorableBool jsb)
                {
                    RegisterBool(jsb);
                }
                else
                {
                    RegisterStringChooser((JSONStorableStringChooser)param);
                }
            }

            // Defaults are 1 cm wide, 8 cm high and 1 cm deep. A heel change passes true, so the
            // slope deltas can be recalculated.
            heel = new VectorN("heel", new[] { 0.01f, 0.08f, 0.01f }, new[] { 0.002f, 0f, 0.002f }, new[] { 0.05f, 0.2f, 0.05f }, v => OnValuesChanged(true));
            heel.value_names = new[] { "Width", "Height", "Depth" };
            // Foot and toe start at zero, and their changes only reapply without recalculating
            // deltas.
            foot = new VectorN("foot", new float[3], new[] { -20f, -30f, -30f }, new[] { 60f, 30f, 30f }, v => OnValuesChanged(false));
            foot.value_names = new[] { "Slope", "Turn", "Tilt" };
            toe = new VectorN("toe", new float[3], new[] { -60f, -30f, -30f }, new[] { 60f, 30f, 30f }, v => OnValuesChanged(false));
            toe.value_names = new[] { "Bend", "Turn", "Tilt" };

            MakeHeel(lFoot);
            MakeHeel(rFoot);
            AudioManager.LoadBundle(this);
        }

        /// <summary>
        /// A heel under the foot, scaled by the heel values: physics collider, cloth collider,
        /// visible marker, and the footstep source with its collision handler.
        /// </summary>
        void MakeHeel(Transform parent)
        {
            var go = new GameObject("HeelAdjust3Heel");
            go.transform.SetParent(parent);
            go.AddComponent<BoxCollider>();
            go.AddComponent<SphereCollider>();
            go.AddComponent<MeshRenderer>();
            var handler = go.AddComponent<CollisionHandler>();
            // Stays off until SetFootStepsEnabled finds footsteps wanted, the adjustment applying
            // and clips loaded.
            handler.enabled = false;
            handler.audio = audio;
            handler.audioSource = go.AddComponent<AudioSource>();
            handler.audioSource.spatialBlend = spatialBlend.val;
            heels.Add(go);
        }

        /// <summary>
        /// One user less; the last one removes everything this attached.
        /// </summary>
        public void Release()
        {
            if (--users > 0)
            {
                return;
            }

            // Deactivating first makes Apply put bones back at rest and take the hip and atom
            // offsets back to zero before anything is removed.
            Deactivate();
            foreach (var handler in selector.GetComponentsInChildren<ClothingEquippedEventHandler>(true))
            {
                // Unity destroys components later in the frame, so the link is cleared first.
                handler.mechanics = null;
                Destroy(handler);
            }
            Destroy(selector.GetComponent<ChildrenChangedEventHandler>());
            heels.ForEach(Destroy);
            heels.Clear();
            AudioManager.ReleaseBundle(this);
            containingAtom.UnregisterAdditionalStorable(this);
            Destroy(this);
        }

        public void Activate()
        {
            if (active)
            {
                return;
            }
            active = true;
            Apply();
        }

        public void Deactivate()
        {
            if (!active)
            {
                return;
            }
            active = false;
            Apply();
        }

        /// <summary>
        /// True only while active, with a current item whose object is switched on (worn).
        /// </summary>
        bool Applies => active && item != null && item.gameObject.activeSelf;

        /// <summary>
        /// Puts the feet, toes, height and heels where the inputs say, on top of the rest pose; the
        /// rest pose alone while inactive or while the current item is off.
        /// </summary>
        void Apply()
        {
            bool on = Applies;
            Pose(lFoot, lFootRest, lToe, lToeRest, lFootSlopeDelta.val, 1, on);
            Pose(rFoot, rFootRest, rToe, rToeRest, rFootSlopeDelta.val, -1, on);

            // Example: with a heel height of 0.1 in Hip mode, the hip rises 0.1. Switching to Atom
            // lowers the hip by 0.1 and raises the atom by 0.1.
            float raise = on ? heel.val[1] : 0;
            Raise(hip, ref hipRaise, heightAdjustMode.val == "Hip" ? raise : 0);
            Raise(containingAtom.transform, ref atomRaise, heightAdjustMode.val == "Atom" ? raise : 0);

            foreach (var h in heels)
            {
                h.transform.localScale = heel.GetV3();
                // With the scale set to width, height and depth, centring the heel half its height
                // below the foot puts its bottom one heel height below the foot bone.
                h.transform.localPosition = new Vector3(0, -heel.val[1] / 2, 0);
                h.GetComponent<BoxCollider>().enabled = on && collisionEnabled.val;
                h.GetComponent<SphereCollider>().enabled = on && clothCollisionEnabled.val;
                h.GetComponent<MeshRenderer>().enabled = on && showColliders.val;
            }
            // Applies may have changed, so footsteps are re-evaluated.
            SetFootStepsEnabled(footStepsEnabled.val);
        }

        void Pose(Transform footBone, Vector3 footRest, Transform toeBone, Vector3 toeRest, float delta, float mirror, bool on)
        {
            // The slope is capped by footSlopeMax: a slope of 5 with a delta of 30 gives 35, and
            // with a delta of 60 it gives 60 under the default cap. Turn and tilt flip sign on the
            // right side.
            footBone.localEulerAngles = footRest + (on ? new Vector3(Mathf.Min(foot.val[0] + delta, footSlopeMax.val), foot.val[1] * mirror, foot.val[2] * mirror) : Vector3.zero);
            toeBone.localEulerAngles = toeRest + (on ? new Vector3(toe.val[0], toe.val[1] * mirror, toe.val[2] * mirror) : Vector3.zero);
        }

        static void Raise(Transform target, ref float applied, float raise)
        {
            // Moves by the difference from what was last added: with 0.08 applied and 0.1 wanted,
            // the target goes up 0.02.
            target.localPosition += Vector3.up * (raise - applied);
            applied = raise;
        }

        public void SetFootStepsEnabled(bool val)
        {
            bool on = val && Applies && audio.HasClips;
            if (on == footStepsOn)
            {
                return;
            }
            footStepsOn = on;
            heels.ForEach(h => h.GetComponent<CollisionHandler>().SetEnable(on));
        }

        /// <summary>
        /// Slope delta per side from the heel height and that foot's length (foot to toe).
        /// </summary>
        public void CalculateDeltasEx()
        {
            if (item == null)
            {
                return;
            }
            // valNoCallback keeps each delta from calling Apply on its own, so one Apply runs at
            // the end.
            lFootSlopeDelta.valNoCallback = SlopeDelta(lToe);
            rFootSlopeDelta.valNoCallback = SlopeDelta(rToe);
            Apply();
        }

        float SlopeDelta(Transform toeBone)
        {
            // The angle whose sine is heel height over the toe's distance from the foot. With a
            // toe offset of (0, -0.04, 0.14), about 0.146 long, a height of 0.1 gives about 43.4
            // degrees. The ratio is capped at 1, so a heel of 0.2 gives 90 rather than NaN.
            return Mathf.Asin(Mathf.Min(1, heel.val[1] / toeBone.localPosition.magnitude)) * Mathf.Rad2Deg;
        }

        void Reapply(bool recalculate)
        {
            // Recalculates only when asked, with an item present and auto-calculation on.
            // Otherwise the existing deltas are applied as they are.
            if (recalculate && item != null && autoCalculateDeltas.val)
            {
                CalculateDeltasEx();
            }
            else
            {
                Apply();
            }
        }

        /// <summary>
        /// The item whose values are shown and applied; it stays current when taken off.
        /// </summary>
        public DAZClothingItem currentItem
        {
            get { return item; }
            set
            {
                // Picking the same item again neither reloads its values nor recalculates.
                if (value == item)
                {
                    return;
                }
                item = value;
                LoadItemValues();
                Reapply(true);
                onCurrentItemChanged?.Invoke(this);
            }
        }

        internal IEnumerable<VectorN> Vectors => new[] { heel, foot, toe };

        /// <summary>
        /// The current item's stored values, else its preset, else the defaults.
        /// </summary>
        void LoadItemValues()
        {
            JSONClass jc = null;
            // Stored values win. The preset is read only when none are stored, and a null item or
            // a missing or unreadable preset loads from an empty object.
            if (item != null && !itemValues.TryGetValue(item.uid, out jc))
            {
                jc = LoadPreset(item.displayName);
            }

            loadingValues = true;
            foreach (var v in Vectors)
            {
                v.LoadJSON(jc ?? new JSONClass());
            }
            loadingValues = false;
        }

        void OnValuesChanged(bool heelChanged)
        {
            if (loadingValues)
            {
                return;
            }
            if (item != null)
            {
                // Each edit replaces the item's entry with a full snapshot of all three vectors.
                itemValues[item.uid] = SaveValues();
            }
            Reapply(heelChanged);
        }

        internal JSONClass SaveValues()
        {
            var jc = new JSONClass();
            foreach (var v in Vectors)
            {
                v.SaveJSON(jc, true);
            }
            return jc;
        }

        public void AttachClothingHandlers()
        {
            // Only one children-changed handler is added per selector, however many plug-ins call
            // this.
            if (selector.GetComponent<ChildrenChangedEventHandler>() == null)
            {
                selector.gameObject.AddComponent<ChildrenChangedEventHandler>().mechanics = this;
            }

            foreach (var clothing in selector.GetComponentsInChildren<DAZClothingItem>(true))
            {
                // Items that already have a handler are skipped, so calling again only covers
                // items added since.
                if (clothing.GetComponent<ClothingEquippedEventHandler>() != null)
                {
                    continue;
                }
                var handler = clothing.gameObject.AddComponent<ClothingEquippedEventHandler>();
                handler.mechanics = this;
                handler.initialized = true;
                // Each worn item with values or a preset replaces the previous one, so the last
                // such item in the hierarchy ends up current.
                if (clothing.gameObject.activeSelf)
                {
                    OnClothingItemAdd(clothing);
                }
            }
        }

        /// <summary>
        /// A worn item becomes current when it has values or a preset.
        /// </summary>
        public void OnClothingItemAdd(DAZClothingItem clothing)
        {
            if (clothing == null)
            {
                return;
            }
            // Putting the current item back on only reapplies. Another item becomes current only
            // if it has stored values or a preset, so plain items leave the current one in place.
            if (clothing == item)
            {
                Apply();
            }
            else if (itemValues.ContainsKey(clothing.uid) || PresetPath(clothing.displayName) != null)
            {
                currentItem = clothing;
            }
        }

        public void OnClothingItemRemove(DAZClothingItem clothing)
        {
            if (clothing != null && clothing == item)
            {
                Apply();
            }
        }

        public void ToggleClothingItem(DAZClothingItem clothing)
        {
            if (clothing == null)
            {
                return;
            }
            selector.SetActiveClothingItem(clothing, !clothing.gameObject.activeSelf);
        }

        public void HandShakeWithFlexIt()
        {
            // Takes the first storable whose id ends with FlexIt, such as plugin#0_FlexIt. Without
            // one, nothing is called or logged.
            var id = containingAtom.GetStorableIDs().FirstOrDefault(s => s.EndsWith("FlexIt"));
            if (id == null)
            {
                return;
            }
            containingAtom.GetStorableByID(id).CallAction("HandShake");
            Log.m(logTag, $"{containingAtom.name}: handshake with {id}");
        }

        public override JSONClass GetJSON(bool includePhysical = true, bool includeAppearance = true, bool forceStore = false)
        {
            var jc = base.GetJSON(includePhysical, includeAppearance, forceStore);
            var items = new JSONClass();
            foreach (var kvp in itemValues)
            {
                items[kvp.Key] = kvp.Value;
            }
            // Per-item values go next to the registered parameters, keyed by item uid.
            jc["items"] = items;
            return jc;
        }

        public override void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
        {
            base.RestoreFromJSON(jc, restorePhysical, restoreAppearance, presetAtoms, setMissingToDefault);

            var items = jc["items"] as JSONClass;
            // Entries are replaced when the JSON has items. When it has none, they are cleared
            // only if setMissingToDefault is set, and otherwise the current entries stay.
            if (items != null || setMissingToDefault)
            {
                itemValues.Clear();
            }
            foreach (var uid in items?.Keys ?? Enumerable.Empty<string>())
            {
                itemValues[uid] = (JSONClass)items[uid];
            }

            LoadItemValues();
            Reapply(true);
            if (item == null)
            {
                // Without its includeInactive argument, GetComponentsInChildren finds only active
                // objects, so only worn items are offered. The last one with values or a preset
                // stays current.
                foreach (var clothing in selector.GetComponentsInChildren<DAZClothingItem>())
                {
                    OnClothingItemAdd(clothing);
                }
            }
        }

        // presets

        public static string GetBundlePath(MVRScript script)
        {
            var path = script.manager.GetPluginPath(script);
            // Example: ".../src/HeelAdjust3.cslist" gives ".../src/footsteps.assetbundle". A path
            // without '/' gives just the file name.
            return path.Substring(0, path.LastIndexOf('/') + 1) + "footsteps.assetbundle";
        }

        /// <summary>
        /// Preset name to path: the scene package's presets and the user's own, the user's winning.
        /// </summary>
        public static Dictionary<string, string> GetExistingPresets(MVRScript script, out bool hasScenePackagePresets)
        {
            var presets = new Dictionary<string, string>();
            GetScenePackagePresets(presets);
            // Set before the user's presets are added, so it reflects only the package's own.
            hasScenePackagePresets = presets.Count > 0;
            AddPresets(presetDir, presets);
            return presets;
        }

        /// <summary>
        /// Adds the presets in the package the current scene was loaded from, if it was.
        /// </summary>
        public static void GetScenePackagePresets(Dictionary<string, string> presets)
        {
            var dir = SuperController.singleton.currentLoadDir;
            // For a load folder like "Pack.1:/Saves/scene", the prefix kept is "Pack.1:/". A
            // folder without ":/" adds nothing.
            int i = dir.IndexOf(":/", StringComparison.Ordinal);
            if (i >= 0)
            {
                AddPresets(dir.Substring(0, i + 2) + presetDir, presets);
            }
        }

        static void AddPresets(string dir, Dictionary<string, string> presets)
        {
            foreach (var path in FileManagerSecure.GetFiles(dir, "*.json"))
            {
                // The key is the file name without its folder and ".json". For example,
                // ".../HeelAdjust3/Stiletto.json" gives "Stiletto". A later folder overwrites the
                // same name, which is why user presets win.
                presets[path.Substring(dir.Length + 1, path.Length - dir.Length - ".json".Length - 1)] = path;
            }
        }

        static string PresetPath(string name)
        {
            string path;
            // existingPresets is checked first. Package presets are read from disk again only when
            // the flag says the scene's package had any.
            if (HeelAdjust3.existingPresets.TryGetValue(name, out path))
            {
                return path;
            }
            var package = new Dictionary<string, string>();
            if (HeelAdjust3.hasScenePackagePresets)
            {
                GetScenePackagePresets(package);
            }
            return package.TryGetValue(name, out path) ? path : null;
        }

        static JSONClass LoadPreset(string name)
        {
            var path = PresetPath(name);
            if (path == null)
            {
                return null;
            }
            // A preset that cannot be read or parsed is logged and treated as missing. JSON that
            // is not an object also gives null.
            try
            {
                return JSON.Parse(FileManagerSecure.ReadAllText(path)) as JSONClass;
            }
            catch (Exception e)
            {
                Log.e(logTag, $"preset {path} not read: {e.Message}");
                return null;
            }
        }
    }
}
