using Fendatro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PersonTests : SceneTest
    {
        [Fact]
        public void PersonPluginAdjustsHerForTheShoeSheWears()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            var plugin = Load(eve);

            Assert.Equal(5 + Delta(0.1f, FootLength), Slope(eve), 3);
            Assert.Equal(5 + Delta(0.1f, FootLength), Slope(eve, "r"), 3);
            Assert.Equal(-10, Bone(eve, "lToe").localEulerAngles.x, 3);
            Assert.Equal(0.1f, HipRaise(eve), 4);

            plugin.manager.RemovePlugin(plugin);
            Assert.Equal(0, Slope(eve));
            Assert.Equal(0, HipRaise(eve), 4);
            Assert.True(Mech(eve) == null);
            Assert.Empty(eve.GetComponentsInChildren<CollisionHandler>(true));
        }

        [Fact]
        public void SlopeIsCappedAndTurnAndTiltMirrorOnTheRight()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            Load(eve);
            var m = Mech(eve);

            m.footSlopeMax.val = 20;
            m.foot.SetValue(1, 4);
            Assert.Equal(20, Slope(eve), 3);
            Assert.Equal(4, Bone(eve, "lFoot").localEulerAngles.y, 3);
            Assert.Equal(-4, Bone(eve, "rFoot").localEulerAngles.y, 3);
        }

        [Fact]
        public void DeltasComeFromHeelHeightAndEachFootsLength()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            Load(eve);
            var m = Mech(eve);
            var longToe = new Vector3(0, -0.04f, 0.2f);
            Bone(eve, "rToe").localPosition = longToe;

            m.heel.SetValue(1, 0.05f);
            Assert.Equal(Delta(0.05f, FootLength), m.lFootSlopeDelta.val, 3);
            Assert.Equal(Delta(0.05f, longToe.magnitude), m.rFootSlopeDelta.val, 3);

            m.autoCalculateDeltas.val = false;
            m.heel.SetValue(1, 0.2f);
            Assert.Equal(Delta(0.05f, FootLength), m.lFootSlopeDelta.val, 3);
            m.CalculateDeltasEx();
            Assert.Equal(90, m.lFootSlopeDelta.val, 3);

            m.currentItem = null;
            m.heel.SetValue(1, 0.01f);
            m.CalculateDeltasEx();
            Assert.Equal(90, m.lFootSlopeDelta.val, 3);
        }

        [Fact]
        public void HeightModeRaisesHipOrAtomOrNothing()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            Load(eve);
            var m = Mech(eve);

            m.heightAdjustMode.val = "Atom";
            Assert.Equal(0, HipRaise(eve), 4);
            Assert.Equal(0.1f, eve.transform.localPosition.y, 4);
            m.heightAdjustMode.val = "Off";
            Assert.Equal(0, HipRaise(eve), 4);
            Assert.Equal(0, eve.transform.localPosition.y, 4);
            m.heightAdjustMode.val = "Hip";
            Assert.Equal(0.1f, HipRaise(eve), 4);
        }

        [Fact]
        public void ShoeTakenOffStaysCurrentAndTogglesBackOn()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            Load(eve);
            var m = Mech(eve);
            var shoe = Item(eve, "Stiletto");
            float slope = Slope(eve);

            m.ToggleClothingItem(shoe);
            Assert.False(shoe.gameObject.activeSelf);
            Assert.Same(shoe, m.currentItem);
            Assert.Equal(0, Slope(eve));
            Assert.Equal(0, HipRaise(eve), 4);

            m.ToggleClothingItem(shoe);
            Assert.Equal(slope, Slope(eve), 3);
            m.ToggleClothingItem(null);
            Assert.True(shoe.gameObject.activeSelf);
        }

        [Fact]
        public void SecondPersonPluginIsRefused()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            var first = Load(eve);
            var second = Load(eve);

            Assert.False(second.enabled);
            Assert.Contains("another person plugin installed already", Log.ToString());
            Assert.Same(first.ui, Mech(eve).ui);
            second.manager.RemovePlugin(second);
            Assert.Equal(5 + Delta(0.1f, FootLength), Slope(eve), 3);
        }
    }
}
