/*
 * Plays an impact sound when an allowed collider hits this object, with loudness and pitch set by
 * impact speed, hit direction and the object's scale. OnCollisionEnter stores volume and
 * directionFactor in fields, switches the component off and starts PlaySound. PlaySound reads
 * those fields, plays one clip and switches the component back on after the clip's length, so only
 * one sound plays at a time.
 */
using System.Collections;
using UnityEngine;

namespace Fendatro {
    public class CollisionHandler : MonoBehaviour {
        public AudioSource audioSource;
        public AudioManager audio;
        IEnumerator currentPlaying;
        private float volume;
        private float directionFactor;

        public void SetEnable(bool val) {
            if (!val && currentPlaying != null) {
                StopCoroutine(currentPlaying);
                currentPlaying = null;
            }
            enabled = val;
        }

        public void OnCollisionEnter(Collision collision) {
            // This check is needed even though playback disables the component, because collision
            // messages still reach disabled MonoBehaviours.
            if (!enabled) { return; }

            if (audio.soundProducers != null && !audio.soundProducers.Contains(collision.collider)) {
                return;
            }

            volume = collision.relativeVelocity.magnitude;
            directionFactor = Mathf.Abs(transform.InverseTransformDirection(collision.relativeVelocity).normalized.y);
            // Only the local-Y share of the hit counts, and it is cubed: a speed of 2 at
            // directionFactor 0.5 gives 2 × 0.125 = 0.25.
            volume *= directionFactor * directionFactor * directionFactor;
            if (volume < 0.01) {
                return;
            }

            enabled = false;
            currentPlaying = PlaySound();
            StartCoroutine(currentPlaying);
        }

        IEnumerator PlaySound() {
            var s = transform.localScale;
            var scale = s.x * s.z * 10000.0f;
            var vol = volume
                * audio.jsBaseVolume.val
                * Mathf.Lerp(0.3f, 1.4f, (s.y - 0.01f) * 5.2f)
                / Mathf.Pow(scale, 0.25f);
            var pitch = audio.jsBasePitch.val * Mathf.Lerp(1.3f, 0.8f, (scale - 1) * 0.5f);
            pitch *= Mathf.Pow(directionFactor, 0.25f);
            audioSource.pitch = pitch;
            var clip = audio.GetRandomClip();
            if (clip == null) {
                enabled = true;
                currentPlaying = null;
                yield break;
            }
            audioSource.PlayOneShot(clip, vol);
            yield return new WaitForSeconds(clip.length);
            enabled = true;
            currentPlaying = null;
        }
    }
}
