/*
 * Holds a fixed-length float vector with per-component bounds and defaults, and reports changes by
 * passing the first three components as a Vector3 to a callback. It saves itself to a JSON object
 * under its name, skipping the save when values equal the defaults unless forced. On load it
 * tolerates arrays of a different length.
 */
using System;
using System.Linq;
using SimpleJSON;
using UnityEngine;

namespace Fendatro {
    public class VectorN {
        /// <summary>
        /// Parallel arrays indexed by component; the length of defaultVal sets dim.
        /// </summary>
        public float[] val, min, max, defaultVal;
        public int dim;
        public SetVectorCallback OnVector3Changed;
        public string[] value_names;
        public string name;

        public VectorN(string paramName, float[] defVal, float[] minVal, float[] maxVal, SetVectorCallback valueCallback) {
            defaultVal = defVal; dim = defaultVal.Length;
            min = minVal; max = maxVal;
            val = new float[dim];
            // Runs before the callback is attached, so construction fires no notification.
            SetValToDefault();
            name = paramName;
            if (valueCallback != null)
                OnVector3Changed += valueCallback;
        }

        public void SetValue(int i, float v) {
            if (val[i] == v) return;
            // Values are clamped into [min, max] before storing, and the callback then fires.
            if (v > max[i]) v = max[i];
            else if (v < min[i]) v = min[i];
            val[i] = v;
            OnVector3Changed?.Invoke(GetV3());
        }

        /// <summary>
        /// Reads indices 0 to 2, so every notification needs dim of at least 3.
        /// </summary>
        public Vector3 GetV3() { return new Vector3(val[0], val[1], val[2]); }

        public void SetValToDefault() { defaultVal.CopyTo(val, 0); OnVector3Changed?.Invoke(GetV3()); }
        public void LoadJSON(JSONClass jc, bool setMissingToDefault = true) {
            if (!jc.HasKey(name)) {
                if (setMissingToDefault) { SetValToDefault(); }
                return;
            }
            try {
                JSONArray ja = jc[name].AsArray;
                if (ja.Count != val.Length) {
                    Log.u(string.Format("JSON data \"{0}\" JA[{1}] != VectorN[{2}], possibly saved in other version.", name, ja.Count, val.Length));
                }
                // With 2 saved values and dim 3, the first two load; the third becomes its default
                // only when setMissingToDefault is true, and otherwise keeps its current value.
                var min_l = (ja.Count < val.Length) ? ja.Count : val.Length;
                var i = 0;
                for (; i < min_l; ++i) { val[i] = ja[i].AsFloat; }
                if (setMissingToDefault) {
                    for (; i < val.Length; ++i) { val[i] = defaultVal[i]; }
                }
                OnVector3Changed?.Invoke(GetV3());
            }
            catch (Exception) {
                Log.u("wrong JSON save data \"" + name + "\"");
                SetValToDefault();
            }
        }
        public bool SaveJSON(JSONClass jc, bool forceStore = false) {
            // False means nothing was written.
            if (!forceStore && Enumerable.SequenceEqual(val, defaultVal)) { return false; }
            JSONArray ja = new JSONArray();
            foreach (float v in val) { ja.Add(null, v.ToString()); }
            jc[name] = ja;
            return true;
        }
        public override string ToString() {
            var ret = "[";
            int i = 0;
            // With values 0.5, 1 and 2 the result is "[0.500, 1.000, 2.000]".
            for (; i < dim - 1; ++i) {
                ret = ret + String.Format("{0:F3}, ", val[i]);
            }
            ret = ret + String.Format("{0:F3}]", val[i]);
            return ret;
        }

        public delegate void SetVectorCallback(Vector3 value);
    }
}
