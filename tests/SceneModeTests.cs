/*
 * Loads the plug-in on a CoreControl atom, where one instance serves every person through a
 * chooser popup. The tests check that the chooser follows persons being added, renamed and
 * removed. They check that edits and toggles land only on the chosen person, and that HandShake
 * reaches only a person running FlexIt. The Metric timing printout is checked last.
 */
using Fendatro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SceneModeTests : SceneTest
    {
        static HeelAdjust3 LoadOnCoreControl() => Load(Sc.AddAtom("CoreControl", "CoreControl"), openPanel: true);
        static UIPopup Chooser(HeelAdjust3 plugin) => Control<UIDynamicPopup>(plugin).popup;

        [Fact]
        public void ScenePluginManagesEveryPersonThroughTheChooser()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            var ada = Person("Ada");
            var plugin = LoadOnCoreControl();

            Assert.Equal(new[] { "None", "Eve", "Ada" }, Chooser(plugin).popupValues);
            // Expected slope is the preset's foot 5 plus asin(heel / foot length) in degrees: 0.1
            // / 0.1456 ≈ 0.687, asin ≈ 43.4°, so about 48.4°.
            Assert.Equal(5 + Delta(0.1f, FootLength), Slope(ada), 3);

            Chooser(plugin).currentValue = "Eve";
            Assert.Equal(20, plugin.uiOrdered.Count);
            ((UIDynamicSlider)plugin.uiOrdered[2]).slider.value = 20;
            Assert.Equal(20, Slope(eve), 3);

            Chooser(plugin).currentValue = "Ada";
            // Ada's control still reads 60, so each person keeps a separate value.
            Assert.Equal(60, ((UIDynamicSlider)plugin.uiOrdered[2]).slider.value);
            Assert.Contains("Stiletto", plugin.toggleItemButton.label);
            plugin.toggleItemButton.button.onClick.Invoke();
            // The toggle button switches off only Ada's shoe, flattening her foot while Eve keeps
            // her capped 20.
            Assert.Equal(0, Slope(ada));
            Assert.Equal(20, Slope(eve), 3);
        }

        [Fact]
        public void PersonsAddedRemovedAndRenamedFollowTheChooser()
        {
            var eve = Person("Eve");
            var plugin = LoadOnCoreControl();
            Chooser(plugin).currentValue = "Eve";
            var eveMech = Mech(eve);

            var ada = Person("Ada");
            // Ada is created after the plug-in loaded, so frames are run to let the chooser pick
            // her up.
            Frame.Run(10);
            Assert.Equal(new[] { "None", "Eve", "Ada" }, Chooser(plugin).popupValues);
            Assert.True(Mech(ada) != null);

            Sc.RenameAtom(ada, "Ava");
            Assert.Equal(new[] { "None", "Eve", "Ava" }, Chooser(plugin).popupValues);

            Sc.RemoveAtom(eve);
            Assert.Equal(new[] { "None", "Ava" }, Chooser(plugin).popupValues);
            // Removing the chosen person sends the chooser back to None.
            Assert.Equal("None", Chooser(plugin).currentValue);
            // Eve's Mechanics no longer holds a slider once she is gone.
            Assert.Null(eveMech.footSlopeMax.slider);
        }

        [Fact]
        public void EnabledOffDeactivatesThatPersonAlone()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            var ada = Person("Ada");
            var plugin = LoadOnCoreControl();
            Chooser(plugin).currentValue = "Eve";

            Control<UIDynamicToggle>(plugin, t => t.label == "Enabled").toggle.isOn = false;
            Assert.False(Mech(eve).enabledParam.val);
            Assert.Equal(0, Slope(eve));
            // Ada still shows the full preset slope, so turning off Enabled affected only Eve.
            Assert.Equal(5 + Delta(0.1f, FootLength), Slope(ada), 3);
        }

        [Fact]
        public void HandShakeOnlyWithFlexIt()
        {
            var eve = Person("Eve");
            Person("Ada");
            eve.GetComponent<MVRPluginManager>().LoadPlugin<FlexIt>("FlexIt.cs");
            LoadOnCoreControl();

            Assert.Contains("FlexIt: HandShake called on Eve", Log.ToString());
            // Only Eve runs FlexIt, so no HandShake line may name Ada.
            Assert.DoesNotContain("on Ada", Log.ToString());
        }

        [Fact]
        public void MetricPrintsWhenBuiltWithProfile()
        {
            var metric = new Metric(new[] { "load", "apply" }, Metric.CountTime);
            metric.Start();
            metric.Next(0);
            metric.Next(1);
            metric.Print();
            // Each name must be followed by a number in angle brackets; E and minus are allowed so
            // that exponent notation matches.
            Assert.Matches(@"metric:load<[\d.E-]+>apply<[\d.E-]+>", Log.ToString());
        }
    }
}
