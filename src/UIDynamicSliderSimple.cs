/*
 * Provides a stripped-down slider built from the host's configurable slider prefab, plus
 * mouse-wheel adjustment of whichever such slider the pointer is over. Pointer events keep one
 * static hoveredSlider that all instances share. ScrollLoop is called repeatedly with the owning
 * script and reads that slider and the Alt/Shift keys. While a modifier is held, it takes wheel
 * input away from the UI scroll view and edits the hovered slider's value. Init or ScrollLoop
 * finds the ScrollRect and caches it in a static field.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fendatro {
    public class UIDynamicSliderSimple : UIDynamic, IPointerEnterHandler, IPointerExitHandler {
        public Text labelText;
        public InputField valueText;
        public Slider slider;

        public static UIDynamicSliderSimple hoveredSlider;
        /// <summary>
        /// When non-zero, this value replaces each slider's own max-min range as the base for the
        /// wheel step size.
        /// </summary>
        public static float rangeBase = 0;
        static ScrollRect UIScroll = null;
        public static Transform MakePrefab(MVRScript script) {
              var trns = UnityEngine.Object.Instantiate(script.manager.configurableSliderPrefab.transform);

              var originalScript = trns.GetComponent<UIDynamicSlider>();

              var customScript = trns.gameObject.AddComponent<UIDynamicSliderSimple>();
              // The new component takes over the original's label and slider references before the
              // original is destroyed.
              customScript.labelText = originalScript.labelText;
              customScript.valueText = trns.GetComponentInChildren<InputField>();
              customScript.slider = originalScript.slider;


              // Disable most of the attributes
              UnityEngine.Object.DestroyImmediate(originalScript.quickButtonsGroup.gameObject, true);
              UnityEngine.Object.DestroyImmediate(originalScript.rangeAdjustGroup.gameObject, true);
              UnityEngine.Object.DestroyImmediate(originalScript.defaultButton.transform.gameObject, true);
              UnityEngine.Object.DestroyImmediate(originalScript, true);


              var layout = trns.GetComponent<LayoutElement>();
              // Removing the button rows frees space, so the element is shrunk and the slider is
              // stretched to fill it: 10 units in from the sides and bottom, 50 from the top.
              layout.preferredHeight = 100;
              layout.minHeight = 80;
              var rt = customScript.slider.transform as RectTransform;
              rt.anchorMin = new Vector2(0, 0);
              rt.anchorMax = new Vector2(1, 1);
              rt.offsetMin = new Vector2(10, 10);
              rt.offsetMax = new Vector2(-10, -50);
              UnityEngine.Object.DestroyImmediate(trns.GetChild(0).GetComponents<Component>()[3], true);
              UnityEngine.Object.DestroyImmediate(trns.GetChild(2).GetComponents<Component>()[3], true);
              UnityEngine.Object.DestroyImmediate(trns.GetComponents<Component>()[1], true);

              return trns;
        }

        public void SetValueFormat(string format) {
            // Changes the display format only if the clone carries a SetTextFromFloat child;
            // otherwise nothing happens.
            var t = transform.GetComponentInChildren<SetTextFromFloat>();
            if (t == null) { return; }
            t.floatFormat = format;
            t.SyncText();
        }

        #region Event handling
        public void OnPointerEnter (PointerEventData eventData) {
            hoveredSlider = this;
        }

        public void OnPointerExit(PointerEventData eventData) {
            hoveredSlider = null;
        }
        #endregion
        // return true if the scroll view of the UI was found
        public static bool Init(MVRScript script) {
            if (!script.UITransform.gameObject.activeInHierarchy) {
                return false;
            }

            UIScroll = script.UITransform.GetComponentInChildren<ScrollRect>();
            return UIScroll != null;
        }

        // return the hovered slider if it was changed, null otherwise
        public static UIDynamicSliderSimple ScrollLoop(MVRScript script) {
            if (!script.UITransform.gameObject.activeInHierarchy) {
                return null;
            }

            if (UIScroll == null) {
                UIScroll = script.UITransform.GetComponentInChildren<ScrollRect>();
            }

            if (hoveredSlider == null) {
                UIScroll.vertical = true;
                return null;
            }

            bool alt = (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
            bool useFine = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift));
            if (!(alt || useFine)) {
                UIScroll.vertical = true;
                return null;
            }

            // Vertical scrolling is turned off so the wheel moves the slider rather than the
            // panel; the early returns above switch it back on.
            UIScroll.vertical = false;
            bool did = false;

            if (Input.GetMouseButtonDown(1)) {
                hoveredSlider.slider.value = 0;
                did = true;
            }

            float delta = Input.GetAxis("Mouse ScrollWheel");
            if (delta != 0) {
                float adj = delta;
                if (alt) { adj /= 10.0f; }
                float visibleRange = rangeBase != 0 ? rangeBase : hoveredSlider.slider.maxValue - hoveredSlider.slider.minValue;
                // The step is half the visible range per wheel unit, or a tenth of that with Alt
                // held.
                adj *= visibleRange / 2;
                float v = adj + hoveredSlider.slider.value;
                // Snaps the value to a multiple of the step. With step 0.1 and value 0.33, 0.43 /
                // 0.1 rounds to 4, giving 0.4; with step −0.1, round(−2.3) = −2, giving 0.2.
                v /= adj;
                v = Mathf.Round(v);
                v *= adj;
                hoveredSlider.slider.value = v;
                did = true;
            }

            if (!did) {
                return null;
            }
            return hoveredSlider;
        }
    }

}
