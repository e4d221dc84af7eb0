using System.Linq;
using Fendatro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FootstepTests : SceneTest
    {
        // A heel hits the atom's collider; true when a clip played. Frames pass so the clip ends.
        static bool Hit(Atom person, Atom atom)
        {
            var heel = person.GetComponentsInChildren<CollisionHandler>(true).First();
            int played = heel.GetComponent<AudioSource>().played.Count;
            heel.OnCollisionEnter(new Collision(atom.GetComponentInChildren<Collider>(), new Vector3(0, -1.5f, 0)));
            Frame.Run(20);
            return heel.GetComponent<AudioSource>().played.Count > played;
        }

        [Fact]
        public void HeelHittingTheFloorPlaysAClip()
        {
            Preset("Stiletto", StilettoPreset);
            var floor = Sc.AddAtom("Slate", "Floor");
            var eve = Person("Eve");
            Load(eve);

            Assert.True(Hit(eve, floor));
            Assert.Contains("assets/footsteps/heels/", Log.ToString());
        }

        [Fact]
        public void ProducerModesAndOnlyThisChooseWhatSounds()
        {
            Preset("Stiletto", StilettoPreset);
            var floor = Sc.AddAtom("Slate", "Floor");
            var cup = Sc.AddAtom("CustomUnityAsset", "Cup");
            var ball = Sc.AddAtom("Sphere", "Ball");
            var eve = Person("Eve");
            Load(eve);
            var audio = Mech(eve).audio;

            Assert.Equal((true, false, false), (Hit(eve, floor), Hit(eve, cup), Hit(eve, ball)));
            audio.jsSoundProducers.val = "CUAs";
            Assert.Equal((false, true, false), (Hit(eve, floor), Hit(eve, cup), Hit(eve, ball)));
            audio.jsSoundProducers.val = "Everything";
            Assert.Equal((true, true, true), (Hit(eve, floor), Hit(eve, cup), Hit(eve, ball)));
            audio.jsSoundProducers.val = "Only this...";
            audio.jsOnlyFromThis.val = "Ball";
            Assert.Equal((false, false, true), (Hit(eve, floor), Hit(eve, cup), Hit(eve, ball)));
        }

        [Fact]
        public void AtomsAddedOrRemovedLaterAreRescanned()
        {
            Preset("Stiletto", StilettoPreset);
            var wall = Sc.AddAtom("Wall", "Wall");
            var eve = Person("Eve");
            Load(eve);

            var floor = Sc.AddAtom("Slate", "Floor");
            Assert.True(Hit(eve, floor));
            Sc.RemoveAtom(floor);
            Assert.Equal(new[] { wall.GetComponentInChildren<Collider>() }, Mech(eve).audio.soundProducers);
        }

        [Fact]
        public void FootstepsOffOrNoClipsStaySilent()
        {
            Preset("Stiletto", StilettoPreset);
            var floor = Sc.AddAtom("Slate", "Floor");
            var eve = Person("Eve");
            Load(eve);
            var m = Mech(eve);

            m.footStepsEnabled.val = false;
            Assert.False(Hit(eve, floor));
            m.footStepsEnabled.val = true;
            m.audio.soundLibrary.val = "boots";
            Assert.False(Hit(eve, floor));
        }

        [Fact]
        public void HeelCollidersFollowTheirTogglesWhileTheShoeIsWorn()
        {
            Preset("Stiletto", StilettoPreset);
            var eve = Person("Eve");
            var plugin = Load(eve, openPanel: true);
            var m = Mech(eve);
            var heel = eve.GetComponentsInChildren<CollisionHandler>().First().gameObject;
            Assert.Equal(new Vector3(0.01f, 0.1f, 0.01f), heel.transform.localScale);
            Assert.True(heel.GetComponent<BoxCollider>().enabled);
            Assert.False(heel.GetComponent<MeshRenderer>().enabled);

            Tab(plugin, 1);
            ((UIDynamicToggle)plugin.uiOrdered[UIHook.idxShowCollider]).toggle.isOn = true;
            Assert.True(heel.GetComponent<MeshRenderer>().enabled);
            m.clothCollisionEnabled.val = false;
            Assert.False(heel.GetComponent<SphereCollider>().enabled);

            m.ToggleClothingItem(m.currentItem);
            Assert.False(heel.GetComponent<BoxCollider>().enabled);
            Assert.False(heel.GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void LastPersonReleasesTheBundle()
        {
            var eve = Load(Person("Eve"));
            var ada = Load(Person("Ada"));
            var bundle = AudioManager.footstepBundle.assetBundle;

            eve.manager.RemovePlugin(eve);
            Assert.True(bundle != null);
            ada.manager.RemovePlugin(ada);
            Assert.True(bundle == null);
            Assert.Null(AudioManager.footstepBundle);
        }
    }
}
