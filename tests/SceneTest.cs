/*
 * Base for every test. The constructor moves into a fresh temporary folder, creates the preset
 * folder and captures the console in Log. Dispose clears the scene, resets the static Input fakes
 * and restores the console. The static helpers create persons wearing a shoe, load the plug-in and
 * run its first frames, write preset files, and find components and bones. They also compute
 * expected angles and locate panel controls. Parallel runs are turned off because all tests share
 * the scene singleton, the current folder, Console.Out and Input.
 */
using System;
using System.IO;
using System.Linq;
using Fendatro;
using MVR.FileManagementSecure;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test plays the host in a fresh folder: atoms, plug-ins loaded through the plug-in
    /// manager, frames; the console is captured in Log.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected static readonly SuperController Sc = SuperController.singleton;
        /// <summary>
        /// The values are strings; the preset tests expect them read as heel 0.1, foot 5 and toe
        /// -10.
        /// </summary>
        protected const string StilettoPreset = "{\"heel\":[\"0.01\",\"0.1\",\"0.01\"],\"foot\":[\"5\",\"0\",\"0\"],\"toe\":[\"-10\",\"0\",\"0\"]}";
        /// <summary>
        /// The magnitude of (0, -0.04, 0.14) is about 0.1456, the length used by Delta.
        /// </summary>
        protected static readonly float FootLength = new Vector3(0, -0.04f, 0.14f).magnitude;
        /// <summary>
        /// The build output sits four folders below the repository, so the path climbs up to the
        /// plug-in list in src.
        /// </summary>
        static readonly string pluginFile = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/HeelAdjust3.cslist"));
        protected readonly StringWriter Log = new StringWriter();
        readonly TextWriter stdout = Console.Out;

        protected SceneTest()
        {
            // A new folder per test keeps the preset and scene files of one test out of the next.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("heeladjust3-").FullName);
            FileManagerSecure.CreateDirectory(Mechanics.presetDir);
            Console.SetOut(Log);
        }

        public void Dispose()
        {
            Sc.ClearScene();
            // The fake input is static, so a held key or wheel value would otherwise leak into
            // later tests.
            Input.keysHeld.Clear();
            Input.mouseButtonsDown.Clear();
            Input.scrollWheel = 0;
            Console.SetOut(stdout);
        }

        protected static Atom Person(string uid, string shoe = "Stiletto")
        {
            var person = Sc.AddAtom("Person", uid);
            var selector = person.GetComponentInChildren<DAZCharacterSelector>();
            // The shoe is added and made active, so the person already wears it when the plug-in
            // loads.
            selector.SetActiveClothingItem(selector.AddClothingItem(shoe, shoe), true);
            return person;
        }

        protected static HeelAdjust3 Load(Atom host, bool openPanel = false)
        {
            var plugin = host.GetComponent<MVRPluginManager>().LoadPlugin<HeelAdjust3>(pluginFile);
            // Three frames let the plug-in finish starting before the panel is shown or hidden.
            Frame.Run(3);
            plugin.UITransform.gameObject.SetActive(openPanel);
            return plugin;
        }

        protected static void Preset(string name, string json) => FileManagerSecure.WriteAllText($"{Mechanics.presetDir}/{name}.json", json);
        protected static Mechanics Mech(Atom person) => person.GetComponent<Mechanics>();
        protected static DAZClothingItem Item(Atom person, string name) => person.GetComponentsInChildren<DAZClothingItem>(true).First(c => c.displayName == name);
        protected static Transform Bone(Atom person, string name) => person.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        protected static float Slope(Atom person, string side = "l") => Bone(person, side + "Foot").localEulerAngles.x;
        protected static float HipRaise(Atom person) => Bone(person, "hipControl").localPosition.y - 1;
        /// <summary>
        /// Slope in degrees from the heel height over the foot length, with the ratio capped at 1
        /// so too tall a heel gives 90 instead of NaN; 0.08 / 0.1456 ≈ 0.549 gives about 33.3°.
        /// </summary>
        protected static float Delta(float heel, float footLength) => (float)(Math.Asin(Math.Min(1, heel / footLength)) * 180 / Math.PI);

        /// <summary>
        /// Searches the left column, then the right, for the first element carrying T that passes
        /// match; First throws if there is none.
        /// </summary>
        protected static T Control<T>(HeelAdjust3 plugin, Func<T, bool> match = null) where T : MonoBehaviour =>
            plugin.leftUIElements.Concat(plugin.rightUIElements).Select(t => t.GetComponent<T>()).First(c => c != null && (match == null || match(c)));

        protected static UIArray Grid(HeelAdjust3 plugin) => Control<UIArray>(plugin, a => a.UIName == "Values");
        /// <summary>
        /// The tab index picks a component of the tab bar and clicks it as a button.
        /// </summary>
        protected static void Tab(HeelAdjust3 plugin, int tab) => ((UnityEngine.UI.Button)Control<UISingleTabBar>(plugin).components[tab]).onClick.Invoke();
    }
}
