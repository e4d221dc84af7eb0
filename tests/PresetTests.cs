/*
 * Checks how the shoe values of the heel plug-in pass between preset files, scene saves and
 * defaults. Each test builds persons with the SceneTest helpers and loads the plug-in onto one of
 * them. It then changes values through the panel controls or the person's Mechanics component.
 * Finally it asserts heel cell 1 and the hip raise or foot slope derived from it.
 */
using System.IO;
using Fendatro;
using MVR.FileManagementSecure;
using Xunit;

namespace Tests
{
    public class PresetTests : SceneTest
    {
        [Fact]
        public void SavedPresetComesBackOnAnotherPerson()
        {
            var eve = Person("Eve");
            var plugin = Load(eve, openPanel: true);
            Control<UIDynamicPopup>(plugin).popup.currentValue = "Stiletto";
            // Grid cell column 1, row 0 is heel value 1, because the grid rows are heel, foot and
            // toe.
            Grid(plugin).GetComponent<UIDynamicSliderSimple>(1, 0).slider.value = 0.12f;
            Control<UIDynamicButton>(plugin, b => b.label == "Save Preset").button.onClick.Invoke();
            // The plug-in is removed before Ada loads, so her 0.12 can only come from the
            // Stiletto.json file written by Save Preset.
            plugin.manager.RemovePlugin(plugin);

            Assert.True(FileManagerSecure.FileExists(Mechanics.presetDir + "/Stiletto.json"));
            var ada = Person("Ada");
            Load(ada);
            Assert.Equal(0.12f, Mech(ada).heel.val[1]);
            // HipRaise subtracts 1 from the hip control's local y, so a heel of 0.12 should lift
            // the hip by exactly 0.12.
            Assert.Equal(0.12f, HipRaise(ada), 4);
        }

        [Fact]
        public void SceneSaveAndLoadRestoreSettingsAndShoeValues()
        {
            var eve = Person("Eve");
            var plugin = Load(eve);
            var m = Mech(eve);
            m.currentItem = Item(eve, "Stiletto");
            m.heel.SetValue(1, 0.05f);
            m.footSlopeMax.val = 30;
            Sc.SaveScene("scene.json");

            // Both values are changed after the save, so the load on the next line must put back
            // 0.05 and 30.
            m.heel.SetValue(1, 0.15f);
            m.footSlopeMax.val = 50;
            Sc.LoadScene("scene.json");
            Assert.Equal((0.05f, 30f), (m.heel.val[1], m.footSlopeMax.val));

            plugin.manager.RemovePlugin(plugin);
            // A fresh plug-in on the same person must also read the values back, and must reapply
            // the hip raise as well.
            Load(eve);
            Assert.Equal((0.05f, 30f), (Mech(eve).heel.val[1], Mech(eve).footSlopeMax.val));
            Assert.Equal(0.05f, HipRaise(eve), 4);
        }

        [Fact]
        public void StoredValuesComeBeforePresetBeforeDefaults()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            eve.GetComponentInChildren<DAZCharacterSelector>().AddClothingItem("Pumps", "Pumps");
            Load(eve);
            var m = Mech(eve);
            // The preset's 0.1 replaces the 0.08 default that
            // MalformedOrMissingPresetLeavesDefaults expects.
            Assert.Equal(0.1f, m.heel.val[1]);

            m.heel.SetValue(1, 0.06f);
            m.currentItem = Item(eve, "Pumps");
            // Pumps has no preset file, so it falls back to the default 0.08.
            Assert.Equal(0.08f, m.heel.val[1]);
            m.currentItem = Item(eve, "Stiletto");
            // Switching back returns the 0.06 stored for Stiletto rather than the preset's 0.1.
            Assert.Equal(0.06f, m.heel.val[1]);
        }

        [Fact]
        public void ScenePackagePresetIsFoundOnlyForAPackagedScene()
        {
            // One folder tree is made for package Pkg.1 and one for the plain Saves folder, so
            // that the same scene name exists in both places.
            Directory.CreateDirectory("AddonPackages/Pkg.1/" + Mechanics.presetDir);
            Directory.CreateDirectory("AddonPackages/Pkg.1/Saves/scene");
            Directory.CreateDirectory("Saves/scene");
            FileManagerSecure.WriteAllText("Pkg.1:/" + Mechanics.presetDir + "/Stiletto.json", StilettoPreset);
            FileManagerSecure.WriteAllText("Pkg.1:/Saves/scene/s.json", "{\"atoms\":[]}");
            FileManagerSecure.WriteAllText("Saves/scene/s.json", "{\"atoms\":[]}");

            Sc.LoadScene("Saves/scene/s.json");
            var eve = Person("Eve");
            var plugin = Load(eve);
            // The preset exists only inside the package, so with the loose scene no shoe is
            // picked.
            Assert.Null(Mech(eve).currentItem);
            plugin.manager.RemovePlugin(plugin);

            Sc.LoadScene("Pkg.1:/Saves/scene/s.json");
            var ada = Person("Ada");
            Load(ada);
            Assert.Equal(0.1f, Mech(ada).heel.val[1]);
        }

        [Fact]
        public void MalformedOrMissingPresetLeavesDefaults()
        {
            // The JSON is cut off, so reading it must fail and only log a message.
            Preset("Stiletto", "{\"heel\":[0.1,");
            var eve = Person("Eve");
            Load(eve);
            var m = Mech(eve);
            Assert.Equal(0.08f, m.heel.val[1]);
            Assert.Contains("Stiletto.json not read", Log.ToString());

            // Pumps is registered as having a preset, but no file was ever written, so the lookup
            // meets a missing file.
            HeelAdjust3.existingPresets["Pumps"] = Mechanics.presetDir + "/Pumps.json";
            var selector = eve.GetComponentInChildren<DAZCharacterSelector>();
            m.heel.SetValue(1, 0.05f);
            selector.SetActiveClothingItem(selector.AddClothingItem("Pumps", "Pumps"), true);
            Assert.Equal("Pumps", m.currentItem.displayName);
            // The 0.05 set for Stiletto does not carry over, and Pumps gets the default.
            Assert.Equal(0.08f, m.heel.val[1]);
        }
    }
}
