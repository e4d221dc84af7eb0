// Stand-in for UnityEngine.UI, UnityEngine.Events and UnityEngine.EventSystems: controls keep their
// state and raise their events when changed; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }

    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }

    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight, preferredHeight, minWidth, preferredWidth;
    }

    public class Image : MonoBehaviour { }

    public class Text : MonoBehaviour
    {
        public string text = "";
        public int fontSize = 14;
        public TextAnchor alignment;
    }

    public class InputField : MonoBehaviour
    {
        /// <summary>
        /// This is a plain field, so assigning it raises no event, unlike Unity's InputField, whose
        /// text setter raises onValueChanged.
        /// </summary>
        public string text = "";
    }

    public class ScrollRect : MonoBehaviour
    {
        public bool horizontal = true, vertical = true;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1, 1, 1),
            highlightedColor = new Color(0.96f, 0.96f, 0.96f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f),
            disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f)
        };
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Nothing here invokes onClick, so callers must call Invoke themselves; in Unity, a
        /// pointer click or submit on an interactable button does it.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
    }

    public class Toggle : MonoBehaviour
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool on;

        public bool isOn
        {
            get => on;
            set
            {
                if (value == on) return;
                on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    public class Slider : MonoBehaviour
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public float minValue, maxValue = 1;
        float current;

        public float value
        {
            get => current;
            set
            {
                // The value is only clamped here, unlike Unity's Slider, which also rounds it when
                // wholeNumbers is set, an option this stub lacks.
                var v = System.Math.Clamp(value, minValue, maxValue);
                if (v == current) return;
                current = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float value) => current = System.Math.Clamp(value, minValue, maxValue);
    }
}
