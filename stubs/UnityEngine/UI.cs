// Stand-in for UnityEngine.UI and UnityEngine.Events (Unity is not rebuilt): the widgets hold the values the scripts
// and the host set; events call their listeners. A copy made by Instantiate starts without the original's listeners.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (var l in listeners.ToArray()) l(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; private set; } = new UnityEvent();
        internal override void OnCloned() { base.OnCloned(); onClick = new UnityEvent(); }
    }

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
    }

    public class InputField : Selectable
    {
        public string text { get; set; } = "";
    }

    public class Slider : Selectable
    {
        float _value, _minValue, _maxValue = 1;
        public bool wholeNumbers { get; set; }
        public float minValue { get => _minValue; set { _minValue = value; this.value = _value; } }
        public float maxValue { get => _maxValue; set { _maxValue = value; this.value = _value; } }

        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(value, _minValue, _maxValue);
                _value = wholeNumbers ? (float)System.Math.Round(v) : v;
            }
        }
    }

    public class Toggle : Selectable
    {
        bool _isOn = true;
        public UnityEvent<bool> onValueChanged { get; private set; } = new UnityEvent<bool>();

        public bool isOn
        {
            get => _isOn;
            set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;
        internal override void OnCloned() { base.OnCloned(); onValueChanged = new UnityEvent<bool>(); }
    }

    public class Dropdown : Selectable
    {
        int _value;
        public UnityEvent<int> onValueChanged { get; private set; } = new UnityEvent<int>();

        /// <summary>
        /// Not clamped to an options list, as Unity's Dropdown clamps its value.
        /// </summary>
        public int value
        {
            get => _value;
            set { if (_value == value) return; _value = value; onValueChanged.Invoke(value); }
        }

        internal override void OnCloned() { base.OnCloned(); onValueChanged = new UnityEvent<int>(); }
    }
}
