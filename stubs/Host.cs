// Stand-in for the host program's plug-in API: the scene (SuperController, Atom), storables and their
// params, MVRScript with its plug-in manager and UI prefabs, the UIDynamic controls, the person's
// character selector and clothing. It lets the plug-in's code run; it is not the host program.
// Members marked "stand-in only" are the host's part that the example and the tests play.
using System;
using System.Collections.Generic;
using System.Linq;
using MVR.FileManagementSecure;
using SimpleJSON;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class SuperController
{
    public static readonly SuperController singleton = new SuperController();

    public delegate void OnAtomAdded(Atom atom);
    public delegate void OnAtomRemoved(Atom atom);
    public delegate void OnAtomUIDRename(string oldName, string newName);
    public delegate void OnSceneLoaded();
    public OnAtomAdded onAtomAddedHandlers;
    public OnAtomRemoved onAtomRemovedHandlers;
    public OnAtomUIDRename onAtomUIDRenameHandlers;
    public OnSceneLoaded onSceneLoadedHandlers;

    readonly List<Atom> atoms = new List<Atom>();
    /// <summary>The folder the current scene was loaded from ("" when none).</summary>
    public string currentLoadDir = "";

    /// <summary>
    /// Prints to the console in this stub, unlike the host, which shows the message in its own
    /// message log.
    /// </summary>
    public static void LogMessage(string message) => Console.WriteLine(message);
    public static void LogError(string error) => Console.WriteLine("ERROR: " + error);

    public List<Atom> GetAtoms() => atoms.ToList();
    public List<string> GetAtomUIDs() => atoms.Select(a => a.uid).ToList();
    public Atom GetAtomByUid(string uid) => atoms.FirstOrDefault(a => a.uid == uid);

    /// <summary>Stand-in only. A Person gets hip, feet, toes and a character selector; other atoms a collider.</summary>
    public Atom AddAtom(string type, string uid)
    {
        var go = new GameObject(uid);
        var atom = go.AddComponent<Atom>();
        atom.type = type;
        if (type == "Person")
        {
            MVRPluginManager.Node("hipControl", go.transform).transform.localPosition = new Vector3(0, 1, 0);
            foreach (var side in new[] { "l", "r" })
            {
                var foot = MVRPluginManager.Node(side + "Foot", go.transform).transform;
                foot.localPosition = new Vector3(side == "l" ? -0.1f : 0.1f, 0.08f, 0);
                MVRPluginManager.Node(side + "Toe", foot).transform.localPosition = new Vector3(0, -0.04f, 0.14f);
            }
            MVRPluginManager.Node("geometry", go.transform).AddComponent<DAZCharacterSelector>();
        }
        else
        {
            MVRPluginManager.Node("object", go.transform).AddComponent<BoxCollider>();
        }
        go.AddComponent<MVRPluginManager>();
        atom.containingAtom = atom;
        atoms.Add(atom);
        onAtomAddedHandlers?.Invoke(atom);
        return atom;
    }

    /// <summary>Stand-in only.</summary>
    public void RemoveAtom(Atom atom)
    {
        atoms.Remove(atom);
        onAtomRemovedHandlers?.Invoke(atom);
        Object.Destroy(atom.gameObject);
    }

    /// <summary>Stand-in only.</summary>
    public void RenameAtom(Atom atom, string newUid)
    {
        var old = atom.name;
        atom.name = newUid;
        onAtomUIDRenameHandlers?.Invoke(old, newUid);
    }

    /// <summary>Stand-in only: removes every atom.</summary>
    public void ClearScene()
    {
        foreach (var atom in atoms.ToList()) RemoveAtom(atom);
        currentLoadDir = "";
    }

    /// <summary>Stand-in only: every atom with its storables' JSON.</summary>
    public void SaveScene(string path)
    {
        var list = new JSONArray();
        foreach (var atom in atoms)
        {
            var aj = new JSONClass();
            aj["id"] = atom.uid;
            aj["type"] = atom.type;
            var storables = new JSONArray();
            foreach (var s in atom.storables) storables.Add(s.GetJSON());
            aj["storables"] = storables;
            list.Add(aj);
        }
        var scene = new JSONClass();
        scene["atoms"] = list;
        FileManagerSecure.WriteAllText(path, scene.ToString());
    }

    /// <summary>Stand-in only: restores the atoms' storables (adding missing atoms), then calls the scene-loaded handlers.</summary>
    public void LoadScene(string path)
    {
        var scene = JSON.Parse(FileManagerSecure.ReadAllText(path));
        currentLoadDir = path.Substring(0, Math.Max(0, path.LastIndexOf('/')));
        foreach (var aj in scene["atoms"].AsArray.Childs)
        {
            var atom = GetAtomByUid(aj["id"]) ?? AddAtom(aj["type"], aj["id"]);
            atom.last = aj["storables"].AsArray.Childs.ToDictionary(s => (string)s["id"], s => s.AsObject);
            foreach (var s in atom.storables.ToList()) atom.RestoreFromLast(s);
        }
        onSceneLoadedHandlers?.Invoke();
    }
}

public class Atom : MonoBehaviour
{
    public string type;
    public string uid => name;
    public Atom containingAtom;
    public Transform reParentObject;
    internal readonly List<JSONStorable> storables = new List<JSONStorable>();
    internal Dictionary<string, JSONClass> last = new Dictionary<string, JSONClass>();

    public void RegisterAdditionalStorable(JSONStorable storable)
    {
        storable.containingAtom = this;
        storables.Add(storable);
    }

    public void UnregisterAdditionalStorable(JSONStorable storable) => storables.Remove(storable);
    public List<string> GetStorableIDs() => storables.Select(s => s.storeId).ToList();
    public JSONStorable GetStorableByID(string storeId) => storables.FirstOrDefault(s => s.storeId == storeId);

    /// <summary>Restores the storable from this atom's last loaded scene JSON (nothing loaded: defaults).</summary>
    public void RestoreFromLast(JSONStorable storable) =>
        storable.RestoreFromJSON(last.TryGetValue(storable.storeId, out var jc) ? jc : new JSONClass());
}

public class DAZClothingItem : MonoBehaviour
{
    public string uid;
    public string displayName;
}

/// <summary>Clothing items are child objects, inactive until worn.</summary>
public class DAZCharacterSelector : MonoBehaviour
{
    public void SetActiveClothingItem(DAZClothingItem item, bool active) => item.gameObject.SetActive(active);

    /// <summary>Stand-in only: adds a clothing item, not worn.</summary>
    public DAZClothingItem AddClothingItem(string uid, string displayName)
    {
        var go = new GameObject(uid);
        go.SetActive(false);
        var item = go.AddComponent<DAZClothingItem>();
        item.uid = uid;
        item.displayName = displayName;
        go.transform.SetParent(transform);
        return item;
    }
}

public class JSONStorableAction
{
    public delegate void ActionCallback();
    public string name;
    public ActionCallback actionCallback;
    public JSONStorableAction(string name, ActionCallback callback) { this.name = name; actionCallback = callback; }
}

public class JSONStorable : MonoBehaviour
{
    public string storeId;
    public Atom containingAtom;
    readonly List<JSONStorableParam> registered = new List<JSONStorableParam>();
    readonly List<JSONStorableAction> actions = new List<JSONStorableAction>();

    public void RegisterFloat(JSONStorableFloat param) => registered.Add(param);
    public void RegisterBool(JSONStorableBool param) => registered.Add(param);
    public void RegisterStringChooser(JSONStorableStringChooser param) => registered.Add(param);
    public void RegisterAction(JSONStorableAction action) => actions.Add(action);
    public void CallAction(string actionName) => actions.FirstOrDefault(a => a.name == actionName)?.actionCallback();

    public virtual JSONClass GetJSON(bool includePhysical = true, bool includeAppearance = true, bool forceStore = false)
    {
        var jc = new JSONClass();
        jc["id"] = storeId;
        foreach (var p in registered) p.Store(jc, forceStore);
        return jc;
    }

    public virtual void RestoreFromJSON(JSONClass jc, bool restorePhysical = true, bool restoreAppearance = true, JSONArray presetAtoms = null, bool setMissingToDefault = true)
    {
        foreach (var p in registered) p.Restore(jc, setMissingToDefault);
    }
}

public abstract class JSONStorableParam
{
    public string name;
    internal abstract void Store(JSONClass jc, bool forceStore);
    internal abstract void Restore(JSONClass jc, bool setMissingToDefault);
}

public class JSONStorableFloat : JSONStorableParam
{
    public delegate void SetFloatCallback(float val);
    public SetFloatCallback setCallbackFunction;
    public float defaultVal, min, max;
    public bool constrain;
    float current;
    Slider bound;

    public JSONStorableFloat(string paramName, float startingValue, float minValue, float maxValue, bool constrain = true, bool interactable = true)
        : this(paramName, startingValue, null, minValue, maxValue, constrain) { }

    public JSONStorableFloat(string paramName, float startingValue, SetFloatCallback callback, float minValue, float maxValue, bool constrain = true, bool interactable = true)
    {
        name = paramName;
        defaultVal = current = startingValue;
        min = minValue;
        max = maxValue;
        this.constrain = constrain;
        setCallbackFunction = callback;
    }

    public float val { get => current; set => Set(value, true); }
    public float valNoCallback { get => current; set => Set(value, false); }

    void Set(float v, bool callback)
    {
        if (constrain) v = Math.Clamp(v, min, max);
        if (v == current) return;
        current = v;
        if (bound != null) bound.SetValueWithoutNotify(v);
        if (callback) setCallbackFunction?.Invoke(v);
    }

    public Slider slider
    {
        get => bound;
        set
        {
            if (bound is not null) bound.onValueChanged.RemoveListener(OnSlider);
            bound = value;
            if (value == null) return;
            value.minValue = min;
            value.maxValue = max;
            value.SetValueWithoutNotify(current);
            value.onValueChanged.AddListener(OnSlider);
        }
    }

    void OnSlider(float v) => val = v;
    internal override void Store(JSONClass jc, bool forceStore) { if (forceStore || current != defaultVal) jc[name] = new JSONData(current); }
    internal override void Restore(JSONClass jc, bool setMissingToDefault) { if (jc.HasKey(name)) val = jc[name].AsFloat; else if (setMissingToDefault) val = defaultVal; }
}

public class JSONStorableBool : JSONStorableParam
{
    public delegate void SetBoolCallback(bool val);
    public SetBoolCallback setCallbackFunction;
    public bool defaultVal;
    bool current;
    Toggle bound;

    public JSONStorableBool(string paramName, bool startingValue, SetBoolCallback callback = null)
    {
        name = paramName;
        defaultVal = current = startingValue;
        setCallbackFunction = callback;
    }

    public bool val { get => current; set => Set(value, true); }
    public bool valNoCallback { get => current; set => Set(value, false); }

    void Set(bool v, bool callback)
    {
        if (v == current) return;
        current = v;
        if (bound != null) bound.SetIsOnWithoutNotify(v);
        if (callback) setCallbackFunction?.Invoke(v);
    }

    public Toggle toggle
    {
        get => bound;
        set
        {
            if (bound is not null) bound.onValueChanged.RemoveListener(OnToggle);
            bound = value;
            if (value == null) return;
            value.SetIsOnWithoutNotify(current);
            value.onValueChanged.AddListener(OnToggle);
        }
    }

    void OnToggle(bool v) => val = v;
    internal override void Store(JSONClass jc, bool forceStore) { if (forceStore || current != defaultVal) jc[name] = new JSONData(current); }
    internal override void Restore(JSONClass jc, bool setMissingToDefault) { if (jc.HasKey(name)) val = jc[name].AsBool; else if (setMissingToDefault) val = defaultVal; }
}

public class JSONStorableStringChooser : JSONStorableParam
{
    public delegate void SetStringCallback(string val);
    public SetStringCallback setCallbackFunction;
    public string defaultVal, label;
    List<string> list;
    string current;
    UIPopup bound;

    public JSONStorableStringChooser(string paramName, List<string> choicesList, string startingValue, string displayName, SetStringCallback callback = null)
    {
        name = paramName;
        list = choicesList;
        defaultVal = current = startingValue;
        label = displayName;
        setCallbackFunction = callback;
    }

    public List<string> choices
    {
        get => list;
        set
        {
            list = value;
            if (bound != null) ShowChoices();
        }
    }

    public string val { get => current; set => Set(value, true); }
    public string valNoCallback { get => current; set => Set(value, false); }

    void Set(string v, bool callback)
    {
        if (v == current) return;
        current = v;
        if (bound != null) bound.currentValueNoCallback = v;
        if (callback) setCallbackFunction?.Invoke(v);
    }

    public UIPopup popup
    {
        get => bound;
        set
        {
            if (bound is not null) bound.onValueChangeHandlers -= OnPopup;
            bound = value;
            if (value == null) return;
            ShowChoices();
            value.currentValueNoCallback = current;
            value.onValueChangeHandlers += OnPopup;
        }
    }

    void ShowChoices()
    {
        var c = list ?? new List<string>();
        bound.numPopupValues = c.Count;
        for (int i = 0; i < c.Count; i++)
        {
            bound.setPopupValue(i, c[i]);
            bound.setDisplayPopupValue(i, c[i]);
        }
    }

    void OnPopup(string v) => val = v;
    internal override void Store(JSONClass jc, bool forceStore) { if (forceStore || current != defaultVal) jc[name] = current; }
    internal override void Restore(JSONClass jc, bool setMissingToDefault) { if (jc.HasKey(name)) val = jc[name]; else if (setMissingToDefault) val = defaultVal; }
}

public class JSONStorableString : JSONStorableParam
{
    public InputField inputField;
    /// <summary>
    /// Nothing is stored or restored in this stub, unlike the host's JSONStorableString, which
    /// saves and restores its text under its name.
    /// </summary>
    internal override void Store(JSONClass jc, bool forceStore) { }
    internal override void Restore(JSONClass jc, bool setMissingToDefault) { }
}

public class UIPopup : MonoBehaviour
{
    public delegate void OnValueChange(string val);
    public OnValueChange onValueChangeHandlers;
    public RectTransform popupPanel;
    public string[] popupValues = new string[0], displayPopupValues = new string[0];
    string current;

    public int numPopupValues
    {
        get => popupValues.Length;
        set
        {
            Array.Resize(ref popupValues, value);
            Array.Resize(ref displayPopupValues, value);
        }
    }

    public void setPopupValue(int index, string value) => popupValues[index] = value;
    public void setDisplayPopupValue(int index, string value) => displayPopupValues[index] = value;

    /// <summary>Setting it is what a user's pick does.</summary>
    public string currentValue
    {
        get => current;
        set
        {
            if (value == current) return;
            current = value;
            onValueChangeHandlers?.Invoke(value);
        }
    }

    public string currentValueNoCallback { get => current; set => current = value; }
}

public class SetTextFromFloat : MonoBehaviour
{
    public float floatVal;
    public string floatFormat = "F2";
    public void SyncText() => GetComponent<Text>().text = floatVal.ToString(floatFormat);
}

public class UIDynamic : MonoBehaviour
{
    public float height
    {
        get => GetComponent<LayoutElement>().preferredHeight;
        set
        {
            var l = GetComponent<LayoutElement>();
            l.minHeight = l.preferredHeight = value;
        }
    }
}

public class UIDynamicSlider : UIDynamic
{
    public Text labelText;
    public Slider slider;
    public RectTransform quickButtonsGroup, rangeAdjustGroup;
    public Button defaultButton;
    public string label { get => labelText.text; set => labelText.text = value; }
}

public class UIDynamicToggle : UIDynamic
{
    public Toggle toggle;
    public Text labelText;
    public string label { get => labelText.text; set => labelText.text = value; }
}

public class UIDynamicButton : UIDynamic
{
    public Button button;
    public Text buttonText;
    public string label { get => buttonText.text; set => buttonText.text = value; }
}

public class UIDynamicPopup : UIDynamic
{
    public UIPopup popup;
    public Text labelText;
    public float popupPanelHeight, labelWidth;
    public string label { get => labelText.text; set => labelText.text = value; }
}

public class UIDynamicTextField : UIDynamic
{
    public Text UItext;
    public string text { get => UItext.text; set => UItext.text = value; }
}

public class UIDynamicColorPicker : UIDynamic { }

public class MVRScript : JSONStorable
{
    public MVRPluginManager manager;
    /// <summary>The plug-in's panel: inactive until opened, with a ScrollRect inside.</summary>
    public Transform UITransform;
    public JSONStorableBool enabledJSON;
    public List<Transform> leftUIElements = new List<Transform>(), rightUIElements = new List<Transform>();
    protected Dictionary<UIDynamicPopup, JSONStorableStringChooser> popupToJSONStorableStringChooser = new Dictionary<UIDynamicPopup, JSONStorableStringChooser>();
    internal Transform leftContent, rightContent;

    public MVRScript()
    {
        enabledJSON = new JSONStorableBool("enabled", true, v => enabled = v);
        RegisterBool(enabledJSON);
    }

    public virtual void Init() { }

    public Transform CreateUIElement(Transform prefab, bool rightSide)
    {
        var t = Object.Instantiate(prefab, rightSide ? rightContent : leftContent);
        (rightSide ? rightUIElements : leftUIElements).Add(t);
        return t;
    }

    T Create<T>(Transform prefab, bool rightSide) where T : UIDynamic => CreateUIElement(prefab, rightSide).GetComponent<T>();

    public UIDynamicSlider CreateSlider(JSONStorableFloat jsf, bool rightSide = false)
    {
        var ui = Create<UIDynamicSlider>(manager.configurableSliderPrefab, rightSide);
        ui.label = jsf.name;
        jsf.slider = ui.slider;
        return ui;
    }

    public UIDynamicToggle CreateToggle(JSONStorableBool jsb, bool rightSide = false)
    {
        var ui = Create<UIDynamicToggle>(manager.configurableTogglePrefab, rightSide);
        ui.label = jsb.name;
        jsb.toggle = ui.toggle;
        return ui;
    }

    public UIDynamicButton CreateButton(string label, bool rightSide = false)
    {
        var ui = Create<UIDynamicButton>(manager.configurableButtonPrefab, rightSide);
        ui.label = label;
        return ui;
    }

    public UIDynamicPopup CreatePopup(JSONStorableStringChooser jsc, bool rightSide = false)
    {
        var ui = Create<UIDynamicPopup>(manager.configurableScrollablePopupPrefab, rightSide);
        ui.label = jsc.label ?? jsc.name;
        jsc.popup = ui.popup;
        return ui;
    }

    /// <summary>
    /// Gives the same plain popup as CreatePopup in this stub, unlike the host, which builds a
    /// popup with a filter field.
    /// </summary>
    public UIDynamicPopup CreateFilterablePopup(JSONStorableStringChooser jsc, bool rightSide = false) => CreatePopup(jsc, rightSide);
    public UIDynamic CreateSpacer(bool rightSide = false) => Create<UIDynamic>(manager.configurableSpacerPrefab, rightSide);

    public void RemoveSlider(UIDynamicSlider ui) => RemoveElement(ui);
    public void RemoveToggle(UIDynamicToggle ui) => RemoveElement(ui);
    public void RemoveColorPicker(UIDynamicColorPicker ui) => RemoveElement(ui);
    public void RemoveTextField(UIDynamicTextField ui) => RemoveElement(ui);

    /// <summary>A popup tracked in popupToJSONStorableStringChooser is unbound from its storable.</summary>
    public void RemovePopup(UIDynamicPopup ui)
    {
        if (popupToJSONStorableStringChooser.TryGetValue(ui, out var jsc))
        {
            jsc.popup = null;
            popupToJSONStorableStringChooser.Remove(ui);
        }
        RemoveElement(ui);
    }

    void RemoveElement(UIDynamic ui)
    {
        leftUIElements.Remove(ui.transform);
        rightUIElements.Remove(ui.transform);
        Object.Destroy(ui.gameObject);
    }
}

/// <summary>Loads plug-ins onto its atom, records the file each was loaded from, holds the UI prefabs.</summary>
public class MVRPluginManager : MonoBehaviour
{
    static Transform[] prefabs;
    public Transform configurableSliderPrefab => Prefabs[0];
    public Transform configurableTogglePrefab => Prefabs[1];
    public Transform configurableButtonPrefab => Prefabs[2];
    public Transform configurableScrollablePopupPrefab => Prefabs[3];
    public Transform configurableTextFieldPrefab => Prefabs[4];
    public Transform configurableSpacerPrefab => Prefabs[5];
    readonly Dictionary<MVRScript, string> files = new Dictionary<MVRScript, string>();
    int count;

    public string GetPluginPath(MVRScript script) => files[script];

    /// <summary>Stand-in only: what the host does to load a plug-in: component, storable, Init, then its stored state.</summary>
    public T LoadPlugin<T>(string path) where T : MVRScript, new()
    {
        var script = gameObject.AddComponent<T>();
        script.storeId = $"plugin#{count++}_{typeof(T).Name}";
        script.manager = this;
        files[script] = path;
        var panel = Node(script.storeId + " UI", null);
        panel.SetActive(false);
        var content = Node("Content", Node("Viewport", Node("Scroll View", panel.transform).AddComponent<ScrollRect>().transform).transform).transform;
        script.UITransform = panel.transform;
        script.leftContent = Node("Left", content).transform;
        script.rightContent = Node("Right", content).transform;
        var atom = GetComponent<Atom>();
        atom.RegisterAdditionalStorable(script);
        script.Init();
        atom.RestoreFromLast(script);
        return script;
    }

    /// <summary>Stand-in only.</summary>
    public void RemovePlugin(MVRScript script)
    {
        GetComponent<Atom>().UnregisterAdditionalStorable(script);
        files.Remove(script);
        Object.Destroy(script.UITransform.gameObject);
        Object.Destroy(script);
    }

    internal static GameObject Node(string name, Transform parent)
    {
        var go = new GameObject(name, true);
        go.transform.SetParent(parent);
        return go;
    }

    static void Layout(GameObject go, float height)
    {
        var l = go.AddComponent<LayoutElement>();
        l.minHeight = l.preferredHeight = height;
    }

    static Transform[] Prefabs => prefabs ??= new[] { Slider(), Toggle(), Button(), Popup(), TextField(), Spacer() };

    // Component order matters: UIDynamicSliderSimple.MakePrefab removes components by index.
    static Transform Slider()
    {
        var root = Node("Slider", null);
        root.AddComponent<Image>();
        var ui = root.AddComponent<UIDynamicSlider>();
        Layout(root, 120);
        var label = Node("Label", root.transform);
        label.AddComponent<Image>();
        ui.labelText = label.AddComponent<Text>();
        label.AddComponent<LayoutElement>();
        Node("Value", root.transform).AddComponent<InputField>();
        var slider = Node("Slider", root.transform);
        slider.AddComponent<Image>();
        ui.slider = slider.AddComponent<Slider>();
        slider.AddComponent<LayoutElement>();
        ui.quickButtonsGroup = (RectTransform)Node("QuickButtons", root.transform).transform;
        ui.rangeAdjustGroup = (RectTransform)Node("RangeAdjust", root.transform).transform;
        ui.defaultButton = Node("DefaultButton", root.transform).AddComponent<Button>();
        return root.transform;
    }

    static Transform Toggle()
    {
        var root = Node("Toggle", null);
        var ui = root.AddComponent<UIDynamicToggle>();
        Layout(root, 50);
        ui.toggle = Node("Toggle", root.transform).AddComponent<Toggle>();
        ui.labelText = Node("Label", root.transform).AddComponent<Text>();
        return root.transform;
    }

    static Transform Button()
    {
        var root = Node("Button", null);
        root.AddComponent<Image>();
        var button = root.AddComponent<Button>();
        var ui = root.AddComponent<UIDynamicButton>();
        Layout(root, 50);
        ui.button = button;
        ui.buttonText = Node("Text", root.transform).AddComponent<Text>();
        return root.transform;
    }

    static Transform Popup()
    {
        var root = Node("Popup", null);
        var ui = root.AddComponent<UIDynamicPopup>();
        ui.popup = root.AddComponent<UIPopup>();
        Layout(root, 120);
        Node("Background", root.transform).AddComponent<Image>();
        ui.popup.popupPanel = (RectTransform)Node("PopupPanel", root.transform).transform;
        ui.labelText = Node("Label", root.transform).AddComponent<Text>();
        return root.transform;
    }

    // The text sits three levels below the field's ScrollRect.
    static Transform TextField()
    {
        var root = Node("TextField", null);
        root.AddComponent<ScrollRect>();
        var ui = root.AddComponent<UIDynamicTextField>();
        Layout(root, 200);
        ui.UItext = Node("Text", Node("Content", Node("Viewport", root.transform).transform).transform).AddComponent<Text>();
        return root.transform;
    }

    static Transform Spacer()
    {
        var root = Node("Spacer", null);
        root.AddComponent<UIDynamic>();
        Layout(root, 20);
        return root.transform;
    }
}

/// <summary>Stand-in for the FlexIt plug-in, which can sit on the same person: only its HandShake action.</summary>
public class FlexIt : MVRScript
{
    public override void Init() =>
        RegisterAction(new JSONStorableAction("HandShake", () => SuperController.LogMessage($"FlexIt: HandShake called on {containingAtom.name}")));
}

namespace MVR.FileManagementSecure
{
    /// <summary>Files under the current folder; "Package:/x" is the file x inside AddonPackages/Package.</summary>
    public static class FileManagerSecure
    {
        internal static string Resolve(string path)
        {
            int i = path.IndexOf(":/", StringComparison.Ordinal);
            return i < 0 ? path : System.IO.Path.Combine("AddonPackages", path.Substring(0, i), path.Substring(i + 2));
        }

        public static void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(Resolve(path));
        public static bool FileExists(string path) => System.IO.File.Exists(Resolve(path));
        public static string ReadAllText(string path) => System.IO.File.ReadAllText(Resolve(path));
        /// <summary>
        /// Paths are not checked in this stub, unlike the host's secure file manager, which refuses
        /// writes outside the folders it lets plug-ins write to.
        /// </summary>
        public static void WriteAllText(string path, string text) => System.IO.File.WriteAllText(Resolve(path), text);

        public static string[] GetFiles(string dir, string pattern = "*") =>
            System.IO.Directory.Exists(Resolve(dir))
                ? System.IO.Directory.GetFiles(Resolve(dir), pattern).Select(f => dir + "/" + System.IO.Path.GetFileName(f)).ToArray()
                : new string[0];
    }
}

namespace MeshVR
{
    /// <summary>Loads queued bundles on the next frame and calls back; a bundle that can't be read calls back with none.</summary>
    public class AssetLoader
    {
        public delegate void LoadBundleFromFileCallback(AssetBundleFromFileRequest request);

        public class AssetBundleFromFileRequest
        {
            public string path;
            public LoadBundleFromFileCallback callback;
            public AssetBundle assetBundle;
        }

        static readonly List<AssetBundleFromFileRequest> queue = new List<AssetBundleFromFileRequest>();
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();

        public static void QueueLoadAssetBundleFromFile(AssetBundleFromFileRequest request) => queue.Add(request);

        public static void DoneWithAssetBundleFromFile(string path)
        {
            if (loaded.Remove(path, out var bundle)) bundle.Unload(true);
        }

        internal static void RunQueue()
        {
            var requests = queue.ToList();
            queue.Clear();
            foreach (var r in requests)
            {
                try
                {
                    if (!loaded.TryGetValue(r.path, out r.assetBundle)) loaded[r.path] = r.assetBundle = new AssetBundle(MVR.FileManagementSecure.FileManagerSecure.Resolve(r.path));
                }
                catch (Exception e)
                {
                    SuperController.LogError($"asset bundle {r.path}: {e.Message}");
                }
                r.callback?.Invoke(r);
            }
        }
    }
}
