/*
 * Keeps one footstep asset bundle shared by every registered Mechanics host. Each instance also
 * has its own chosen clip library and its own set of scene colliders that may produce footstep
 * sounds. LoadBundle registers a host and either notifies it at once or queues a single load; the
 * load's callback, OnBundleLoaded, collects library names and notifies every registered host.
 * ReleaseBundle unregisters a host and unloads the bundle when none remain, and while any host is
 * registered, atom add and remove events rescan each host's producer choice. ApplyProducers
 * rebuilds soundProducers from scene atoms, either by type or from one named atom, and
 * GetRandomClip draws from the current library.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeshVR;
using UnityEngine;
using AssetRequest = MeshVR.AssetLoader.AssetBundleFromFileRequest;

namespace Fendatro {

    /// <summary>
    /// Shared holder for the footstep asset bundle.<br />
    /// Every live <see cref="Mechanics"/> registers itself on <see cref="LoadBundle"/> and unregisters on
    /// <see cref="ReleaseBundle"/>; the bundle is loaded once and unloaded when the last host is gone.
    /// </summary>
    public class AudioManager {
        /// <summary>
        /// Null until the first LoadBundle; it then holds the queued request, whose assetBundle
        /// becomes non-null once loading succeeds.
        /// </summary>
        public static AssetRequest footstepBundle;
        /// <summary>
        /// Must be set before the first LoadBundle, because it is both the request path and the key
        /// passed to DoneWithAssetBundleFromFile.
        /// </summary>
        public static string resolvedBundlePath;
        /// <summary>
        /// A set, so registering the same host twice counts once and one Remove unregisters it.
        /// </summary>
        private static readonly HashSet<Mechanics> liveHosts = new HashSet<Mechanics>();
        /// <summary>
        /// Null until a bundle has loaded and again after the final release; OnBundleReady does
        /// nothing while it is null.
        /// </summary>
        private static List<string> availableLibraries;

        public static void LoadBundle(Mechanics host) {
            // The handlers are subscribed only on the transition from zero hosts, so they are
            // never added twice.
            if (liveHosts.Count == 0) {
                SuperController.singleton.onAtomAddedHandlers += OnAtomsChanged;
                SuperController.singleton.onAtomRemovedHandlers += OnAtomsChanged;
            }
            liveHosts.Add(host);
            // The bundle is already loaded, so only the new host needs notifying.
            if (footstepBundle != null && footstepBundle.assetBundle != null) {
                host.audio.OnBundleReady();
                host.SetFootStepsEnabled(host.footStepsEnabled.val);
                return;
            }
            // A request that exists but has no assetBundle is still loading; the host simply waits
            // in liveHosts for OnBundleLoaded.
            if (footstepBundle == null) {
                var req = new AssetRequest {
                    path = resolvedBundlePath,
                    callback = new AssetLoader.LoadBundleFromFileCallback(OnBundleLoaded)
                };
                footstepBundle = req;
                AssetLoader.QueueLoadAssetBundleFromFile(req);
            }
        }

        public static void ReleaseBundle(Mechanics host) {
            liveHosts.Remove(host);
            if (liveHosts.Count == 0) {
                SuperController.singleton.onAtomAddedHandlers -= OnAtomsChanged;
                SuperController.singleton.onAtomRemovedHandlers -= OnAtomsChanged;
            }
            // Clearing clips makes HasClips false and GetRandomClip return null for this host.
            host.audio.clips = null;
            host.audio.remainingClips = null;
            // The bundle is unloaded only once no host remains and a request was made.
            if (liveHosts.Count > 0 || footstepBundle == null) return;
            availableLibraries = null;
            AssetLoader.DoneWithAssetBundleFromFile(resolvedBundlePath);
            footstepBundle = null;
        }

        private static void OnBundleLoaded(AssetRequest request) {
            // A failed load changes nothing and notifies no host.
            if (request.assetBundle == null) return;
            footstepBundle = request;

            // The library name is the third path segment, so "assets/footsteps/heels/step1.ogg"
            // yields "heels"; Distinct leaves one entry per library folder.
            availableLibraries = request.assetBundle
                .GetAllAssetNames()
                .Where(x => x.EndsWith(".ogg") || x.EndsWith(".wav") || x.EndsWith(".mp3"))
                .Select(x => x.Split('/')[2])
                .Distinct()
                .ToList();

            foreach (var host in liveHosts) {
                host.audio.OnBundleReady();
                host.SetFootStepsEnabled(host.footStepsEnabled.val);
            }
        }

        private readonly System.Random rnd = new System.Random();

        public AudioManager() {
            // Choices stay null until OnBundleReady fills them; the default library is "heels".
            soundLibrary = new JSONStorableStringChooser(
                "soundLibrary", null, "heels", "Sound Library",
                ApplyLibrary
            );
            // The default mode is index 2, "Floors, Walls, Glass".
            jsSoundProducers = new JSONStorableStringChooser(
                "soundProducers", soundProducersChoices, soundProducersChoices[2], "Sound Producers",
                ApplyProducers
            );
            jsOnlyFromThis = new JSONStorableStringChooser(
                "onlySoundFromThis", null, choiceNone, "Only this",
                ApplyOnlyFromThis
            );
            // With constrain off, values outside 0–50 are kept rather than clamped.
            jsBaseVolume = new JSONStorableFloat("Base Volume", 5, 0, 50, constrain: false);
            jsBasePitch = new JSONStorableFloat("Base Pitch", 1, 0, 2);
        }

        /// <summary>
        /// The atom argument is ignored; any add or remove triggers a full rescan for every host.
        /// </summary>
        private static void OnAtomsChanged(Atom atom) {
            RescanSoundProducers();
        }

        /// <summary>
        /// Re-scans every registered instance's chosen <see cref="soundProducers"/> mode against the scene's current
        /// atoms, so atoms spawned (or removed) after an instance loaded get/lose its footstep colliders.
        /// </summary>
        public static void RescanSoundProducers() {
            foreach (var host in liveHosts)
                host.audio.ApplyProducers(host.audio.jsSoundProducers.val);
        }

        public bool HasClips => clips != null && clips.Count > 0;

        private void OnBundleReady() {
            // Reached from both the fast path in LoadBundle and OnBundleLoaded; a null list means
            // the bundle has not been scanned yet.
            if (availableLibraries == null) return;

            soundLibrary.choices = availableLibraries;
            ApplyLibrary(soundLibrary.val);
        }

        public void ApplyLibrary(string library) {
            if (footstepBundle == null || footstepBundle.assetBundle == null) return;
            var bundle = footstepBundle.assetBundle;
            // Uses the same extension filter and third-segment rule as OnBundleLoaded; an unknown
            // library yields an empty list, so HasClips is false.
            var clipNames = bundle
                .GetAllAssetNames()
                .Where(x => x.EndsWith(".ogg") || x.EndsWith(".wav") || x.EndsWith(".mp3"))
                .Where(x => x.Split('/')[2] == library);
            clips = clipNames.Select(x => bundle.LoadAsset<AudioClip>(x)).ToList();
            // Draws consume this copy, never clips itself.
            remainingClips = new List<AudioClip>(clips);
        }

        private List<AudioClip> clips;
        private List<AudioClip> remainingClips;

        /// <summary>
        /// Returns a random clip from the library. Clips are drawn without immediate repetition; the pool is
        /// reshuffled after all clips have been played. Single-clip libraries return that clip every time.
        /// </summary>
        public AudioClip GetRandomClip() {
            if (clips == null || clips.Count == 0) return null;
            // A single clip is returned directly, without touching remainingClips.
            if (clips.Count == 1) return clips[0];

            // With clips A, B and C, each draw removes one from the pool; after the third draw the
            // pool is refilled, so each clip plays once per cycle of three.
            var index = rnd.Next(0, remainingClips.Count);
            var clip = remainingClips[index];
            remainingClips.Remove(clip);
            if (remainingClips.Count == 0) remainingClips = new List<AudioClip>(clips);

            return clip;
        }

        public const string choiceNone = "None";
        /// <summary>
        /// These are matched as substrings of an atom's type, so any type containing "Panel"
        /// qualifies.
        /// </summary>
        private static readonly string[] typesCommon = { "Panel", "Slate", "Wall", "Glass" };
        private static readonly string[] typesCUA = { "CustomUnityAsset" };
        /// <summary>
        /// The order matters: the default producer mode is index 2, and ApplyOnlyFromThis tests
        /// against index 4.
        /// </summary>
        public static readonly List<string> soundProducersChoices =
            new List<string> { "Everything", "Floors, Walls, Glass, CUAs", "Floors, Walls, Glass", "CUAs", "Only this..." };

        /// <summary>
        /// Null after "Everything", and also when a rebuild finds no colliders or the chosen atom
        /// is None or absent.
        /// </summary>
        public HashSet<Collider> soundProducers;
        public readonly JSONStorableStringChooser jsSoundProducers;
        public readonly JSONStorableStringChooser jsOnlyFromThis;
        public readonly JSONStorableFloat jsBaseVolume;
        public readonly JSONStorableFloat jsBasePitch;
        public readonly JSONStorableStringChooser soundLibrary;
        /// <summary>
        /// True only in "Only this..." mode; it drives the dropdown's visibility.
        /// </summary>
        private bool onlyThisActive;
        private static readonly HashSet<string> ExcludedAtoms =
            new HashSet<string> { "CoreControl", "[CameraRig]", "WindowCamera" };

        public void ApplyProducers(string choice) {
            string[] types = null;
            // Reset first, so every mode except "Only this..." hides the dropdown.
            onlyThisActive = false;

            // An unrecognised choice leaves soundProducers as it was, but the dropdown is still
            // hidden.
            switch (choice) {
            case "Everything":
                soundProducers = null;
                break;
            case "Floors, Walls, Glass":
                types = typesCommon;
                break;
            case "Floors, Walls, Glass, CUAs":
                types = typesCommon.Concat(typesCUA).ToArray();
                break;
            case "CUAs":
                types = typesCUA;
                break;
            case "Only this...":
                onlyThisActive = true;
                SetSoundProducerAtomByName(jsOnlyFromThis.val);
                break;
            }
            // "Everything" and "Only this..." leave types null, so no type scan runs for them.
            if (types != null)
                SetSoundProducers(types);
            ApplyOnlyThisVisibility();
        }

        public void ApplyOnlyFromThis(string atomName) {
            // Outside "Only this..." mode the pick is ignored, so it cannot replace a type-based
            // set.
            if (jsSoundProducers.val != soundProducersChoices[4]) return; // must do appropriate mode
            SetSoundProducerAtomByName(atomName);
            ApplyOnlyThisVisibility();
        }

        /// <summary>
        /// Rebuilds this instance's "Only this" dropdown from the scene's current atoms.
        /// </summary>
        public void RefreshOnlyThis() {
            RefreshOnlyThisChoices();
            ApplyOnlyThisVisibility();
        }

        private void ApplyOnlyThisVisibility() {
            // The popup is null until the UI is built; RefreshOnlyThis applies visibility again
            // later.
            if (jsOnlyFromThis.popup == null) return;
            jsOnlyFromThis.popup.gameObject.SetActive(onlyThisActive);
            // The open panel is also closed, so a hidden dropdown leaves no list showing.
            if (!onlyThisActive && jsOnlyFromThis.popup.popupPanel != null)
                jsOnlyFromThis.popup.popupPanel.gameObject.SetActive(false);
        }

        public void RefreshOnlyThisChoices() {
            // "None" is always first, giving a choice that clears the producers.
            var choices = new List<string> { choiceNone };
            choices.AddRange(
                SuperController.singleton.GetAtomUIDs()
                .Where(uid => !ExcludedAtoms.Contains(uid))
                .Where(uid => SuperController.singleton.GetAtomByUid(uid).type != "Person")
            );
            jsOnlyFromThis.choices = choices;
        }

        /// <summary>
        /// Registers one atom's colliders as footstep sound producers.
        /// </summary>
        private void SetSoundProducerAtom(Atom atom) {
            // reParentObject is preferred when present; colliders named "control" are skipped.
            var cols = (atom.reParentObject ?? atom.GetComponent<Transform>())
                .GetComponentsInChildren<Collider>()
                .Where(item => item.name != "control");
            // An atom without colliders leaves soundProducers untouched, which stays null if it
            // was null.
            if (cols.Count() != 0) {
                if (soundProducers == null)
                    soundProducers = new HashSet<Collider>(cols);
                else
                    soundProducers.UnionWith(cols);
            }
        }

        private void SetSoundProducers(string[] types) {
            // Starts from null, then unions the colliders of every atom whose type contains any
            // listed substring.
            soundProducers = null;
            var atoms = SuperController.singleton.GetAtoms();
            var producers = atoms.Where(x => types.Any(t => x.type.Contains(t)));
            foreach (var atom in producers)
                SetSoundProducerAtom(atom);
        }

        private void SetSoundProducerAtomByName(string atomName) {
            soundProducers = null;
            if (atomName == choiceNone) return;

            var atom = SuperController.singleton.GetAtomByUid(atomName);
            if (atom == null) return;

            SetSoundProducerAtom(atom);
            // Logged when the named atom contributed no colliders.
            if (soundProducers == null) Log.u($"{atomName} has no colliders.");
        }
    }
}
