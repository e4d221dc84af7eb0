/*
 * Lays out plugin UI in the host's two columns and keeps a running height for each column, so that
 * spacers can bring them level again after a full-width element. MakeUIArrayPrefab builds a grid
 * prefab of cloned controls positioned by ArrayIterator. CreateUIArray then instantiates that grid
 * on the left and pads the right column, and the removal methods undo this work, spacer included.
 * ClearUI tears down a list of mixed controls, choosing the host removal call by type.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Fendatro {
    public class UIManager {
        /// <summary>
        /// Given a prefab and a column, returns the created element's transform. CreateUIArray and
        /// CreateSimpleTextField rely on it to place elements.
        /// </summary>
        public delegate Transform CreateUIElement(Transform prefab, bool rightSide);
        /// <summary>
        /// Receives each cell's component along with its grid position. The component it returns is
        /// the one stored, and returning null leaves the cell out of the list.
        /// </summary>
        public delegate TSub createSubCB<TSub>(TSub ui, int col, int row) where TSub : MonoBehaviour;
        public CreateUIElement fxnCreateUIElement;
        public List<Transform> leftUIElements;
        public List<Transform> rightUIElements;
        /// <summary>
        /// These heights use the same units as LayoutElement.preferredHeight; AlignHeight compares
        /// the two to decide where a spacer goes.
        /// </summary>
        public float leftUIHeight = 0f;
        public float rightUIHeight = 0f;
        public const float maxWidth = 1064;
        public const float padding = 5;
        public const float vam_padding = 15;
        public MVRScript script;
        public static bool not_user_initiated_value_set_mode;

        public UIManager(MVRScript _script, CreateUIElement createUIElement, List<Transform> leftUIEls, List<Transform> rightUIEls) {
            this.script = _script;
            this.fxnCreateUIElement = createUIElement;
            this.leftUIElements = leftUIEls;
            this.rightUIElements = rightUIEls;
        }

        public float GetUIPrefabHeight(Transform tr) {
            float itemHeight;
            // GetComponentInChildren also checks the transform itself, so the prefab's own
            // LayoutElement is used when present.
            LayoutElement l = tr.GetComponentInChildren<LayoutElement>();

            if (l == null) {
                var rt = tr as RectTransform;
                // Without a LayoutElement, the height is the vertical distance between the
                // offsets: offsetMin.y −100 and offsetMax.y 0 give −100, which is flipped to 100.
                itemHeight = (rt.offsetMin - rt.offsetMax).y;
                if (itemHeight < 0) {
                    itemHeight = -itemHeight;
                }
            }
            else {
                itemHeight = l.preferredHeight;
            }

            return itemHeight;
        }

        public GameObject MakeUIArrayPrefab<TSub, TArray>(UIArrayParams initParams, createSubCB<TSub> cb) where TSub : MonoBehaviour where TArray : UIArray {
            return MakeUIArrayPrefab<TSub, TArray>(initParams, 0, cb);
        }

        public GameObject MakeUIArrayPrefab<TSub, TArray>(UIArrayParams initParams, float itemHeight = 0, createSubCB<TSub> cb = null) where TSub : MonoBehaviour where TArray : UIArray {
            if (itemHeight == 0) {
                itemHeight = GetUIPrefabHeight(initParams.prefab);
            }
            var it = new ArrayIterator(initParams.cols, initParams.rows, itemHeight);
            // The container height comes from GetTotalHeight: one row of 80-unit cells gives 15 +
            // 85 = 100.
            var arr = MakeWidePrefab(initParams.uiName, it.GetTotalHeight());
            var uiarr = arr.AddComponent<TArray>();
            uiarr.Init(initParams);

            // Cells are created row by row, matching the col + cols × row index that
            // UIArray.GetComponent uses.
            for (var i = 0; i < initParams.cols * initParams.rows; i++) {
                var tr = UnityEngine.Object.Instantiate<Transform>(initParams.prefab, arr.transform) as RectTransform;
                it.Align(tr);

                var tsub = tr.GetComponent<TSub>();

                if (cb != null) {
                    tsub = cb(tsub, it.col, it.row);
                }

                if (tsub != null) {
                    uiarr.components.Add(tsub);
                }

                it.Next();
            }

            return arr;
        }

        /// <summary>
        /// Walks the grid cells left to right, then top to bottom. Each cell gets a rectangle
        /// measured from the container's top-left corner, with a 10-unit margin and padding between
        /// cells.
        /// </summary>
        public struct ArrayIterator {
            public int cols;
            public int rows;
            public int col;
            public int row;
            public readonly float totalHeight;

            float x;
            float y;
            readonly float itemWidth;
            readonly float itemHeight;

            public ArrayIterator(int cols, int rows, float itemHeight) {
                this.cols = cols;
                this.rows = rows;
                this.itemHeight = itemHeight;
                this.col = 0;
                this.row = 0;
                this.x = 10;
                this.y = -10;
                // Four columns give cells 1049/4 − 5 = 257.25 wide, starting at x 10, 272.25,
                // 534.5 and 796.75; the last one ends at 1054.
                this.itemWidth = (1049f / cols) - padding;
                this.totalHeight = rows * itemHeight + 20;
            }

            public void Align(RectTransform rt) {
                rt.anchorMax = new Vector2(0, 1);
                rt.anchorMin = new Vector2(0, 1);
                rt.offsetMax = new Vector2(x + itemWidth, y);
                rt.offsetMin = new Vector2(x, y - itemHeight);
            }

            public void Next() {
                if (++col == cols) {
                    col = 0;
                    row++;
                    x = 10;
                    // Moving to the next row steps down by one cell height plus padding and
                    // returns x to the left margin.
                    y -= itemHeight + padding;
                } else {
                    x += itemWidth + padding;
                }
            }

            public static float GetTotalHeight(int rows, float itemHeight) {
                return vam_padding + (itemHeight + padding) * rows;
            }

            public float GetTotalHeight() {
                return GetTotalHeight(rows, itemHeight);
            }
        }

        public GameObject MakeWidePrefab(string name, float totalHeight) {
            var arr = new GameObject(name);
            var l = arr.AddComponent<LayoutElement>();
            // Equal min and preferred sizes pin the layout size to maxWidth by totalHeight.
            l.minHeight = totalHeight;
            l.minWidth = maxWidth;
            l.preferredHeight = totalHeight;
            l.preferredWidth = maxWidth;

            var back = UnityEngine.Object.Instantiate(script.manager.configurableScrollablePopupPrefab.transform.Find("Background") as RectTransform, arr.transform);
            // Instantiate gives the copy a (Clone) suffix, so the name is set back. Stretched
            // anchors make the background fill the container.
            back.name = "Background";
            back.anchorMax = new Vector2(1, 1);
            back.anchorMin = new Vector2(0, 0);
            return arr;
        }

        public T CreateUIArray<T>(GameObject prefab) where T : UIArray {
            // The array is created on the left, but it spans both columns. So only leftUIHeight
            // grows, and AlignHeight then adds a matching spacer on the right, which is kept so
            // RemoveUIArray can delete it.
            var go = fxnCreateUIElement(prefab.transform, false);
            var elem = go.gameObject.GetComponent<T>();
            go.gameObject.SetActive(true);

            leftUIHeight += GetUIHeight(elem);
            elem.spacer = AlignHeight();

            return elem;
        }

        public void RemoveUI(MonoBehaviour ui) {
            // Removed from both lists because the side is not known; a missing entry is ignored.
            leftUIElements.Remove(ui.transform);
            rightUIElements.Remove(ui.transform);
            UnityEngine.Object.Destroy(ui.gameObject);
        }

        public void RemoveUIArray(UIArray arr) {
            leftUIElements.Remove(arr.transform);
            // The spacer is assumed to live on the right; it is null when the heights already
            // matched.
            if (arr.spacer != null) {
                rightUIElements.Remove(arr.spacer.transform);
                UnityEngine.Object.Destroy(arr.spacer.gameObject);
            }
            UnityEngine.Object.Destroy(arr.gameObject);
        }

        public void ClearUI(List<MonoBehaviour> UIs) {
            foreach(MonoBehaviour ui in UIs) {
                // Order matters: UISingleTabBar is also a UIArray, so it must be matched before
                // the general UIArray branch for its tab contents to be cleared too.
                if (ui is UIDynamicSlider) {
                    script.RemoveSlider(ui as UIDynamicSlider);
                } else if (ui is UIDynamicToggle) {
                    script.RemoveToggle(ui as UIDynamicToggle);
                } else if (ui is UIDynamicColorPicker) {
                    script.RemoveColorPicker(ui as UIDynamicColorPicker);
                } else if (ui is UIDynamicTextField) {
                    script.RemoveTextField(ui as UIDynamicTextField);
                } else if (ui is UIDynamicInputField) {
                    var field = ui as UIDynamicInputField;
                    // Detaches the field from its storable string before the object goes away.
                    if (field.jss != null) {
                        field.jss.inputField = null;
                    }
                    RemoveUI(ui);
                } else if (ui is UIDynamicPopup) {
                    var uiPopup = ui as UIDynamicPopup;
                    // The popup panel is read before RemovePopup runs and is destroyed separately
                    // afterward.
                    var popupPanel = uiPopup.popup?.popupPanel;
                    script.RemovePopup(uiPopup);
                    if (popupPanel != null) {
                        UnityEngine.Object.Destroy(popupPanel.gameObject);
                    }
                } else if (ui is UISingleTabBar) {
                    (ui as UISingleTabBar).ClearUI();
                    RemoveUIArray(ui as UISingleTabBar);

                } else if (ui is UIArray) {
                    RemoveUIArray(ui as UIArray);
                }

                // Every entry that still reports a transform also goes through RemoveUI, which
                // covers types that no branch matched.
                if (ui.transform != null) {
                    RemoveUI(ui);
                }
            }

            UIs.Clear();
        }

        public float UIHeight {
            set {
                // Setting writes one value to both columns, as UITabBar.ClearUI does to restore a
                // saved height. Reading returns the left column only.
                leftUIHeight = rightUIHeight = value;
            }
            get {
                return leftUIHeight;
            }
        }

        public void AddUIHeight(MonoBehaviour uid, bool rightSide = false) {
            AddUIHeight(GetUIHeight(uid), rightSide);
        }

        public void AddUIHeight(float height, bool rightSide = false) {
            // For example, a 100-high element on the right adds 115 to rightUIHeight.
            height += vam_padding;
            if (rightSide) {
                rightUIHeight += height;
                return;
            }

            leftUIHeight += height;
        }

        public void AddUIHeightWide(UIDynamic uid) {
            var height = GetUIHeight(uid) + vam_padding;
            rightUIHeight += height;
            // For elements that span both columns, both heights grow by the same amount, so no
            // spacer is needed.
            leftUIHeight += height;
        }

        public float GetUIHeight(MonoBehaviour uid) {
            return uid.transform.GetComponent<LayoutElement>().preferredHeight;
        }

        public UIDynamic AlignHeight(float HeightAddition = 0.0f) {
            var diff = leftUIHeight - rightUIHeight;
            var height = Mathf.Abs(diff);
            // Differences smaller than one element's padding (15 units) are left as they are.
            if (height < vam_padding) {
                // No need for space as heights are already aligned
                return null;
            }

            // The spacer goes on the shorter side. Left 300 and right 185 give a 115-high spacer
            // on the right, after which both heights read 300.
            bool needsAdjustRight = diff > 0;
            var spacer = script.CreateSpacer(needsAdjustRight);
            // HeightAddition enlarges only the spacer; the tracked heights are set equal without
            // it.
            height += HeightAddition;
            spacer.height = height;
            if (needsAdjustRight) {
                rightUIHeight = leftUIHeight;
                return spacer;
            }

            leftUIHeight = rightUIHeight;
            return spacer;
        }

        public class UIDynamicInputField : UIDynamic {
            public InputField UIInputField;
            public JSONStorableString jss;
        }

        public static void DisableScrollOnText(UIDynamicTextField target) {
            var sr = target.UItext.transform.parent.parent.parent.GetComponent<ScrollRect>();
            if (sr != null) {
                sr.horizontal = sr.vertical = false;
            }
        }

        public UIDynamicTextField CreateSimpleTextField(string name, bool rightSide, float uiHeight) {
            var t = fxnCreateUIElement(script.manager.configurableTextFieldPrefab.transform, rightSide).GetComponent<UIDynamicTextField>();
            var l = t.transform.GetComponent<LayoutElement>();
            // Min and preferred heights are set on both the element and its text, so the layout
            // gives exactly uiHeight.
            l.minHeight = uiHeight;
            l.preferredHeight = uiHeight;
            t.UItext.alignment = TextAnchor.MiddleCenter;
            var l2 = t.UItext.gameObject.AddComponent<LayoutElement>();
            l2.minHeight = uiHeight;
            l2.preferredHeight = uiHeight;
            t.text = name;

            DisableScrollOnText(t);

            return t;
        }
    }

    public struct UIArrayParams {
        public string uiName;
        public int cols;
        public int rows;
        public Transform prefab;

        public UIArrayParams(string uiName, int cols, int rows, Transform prefab) {
            this.uiName = uiName;
            this.cols = cols;
            this.rows = rows;
            this.prefab = prefab;
        }
    }

    public class UIArray : UIDynamic {
        public int rows;
        public int cols;
        public string UIName;
        public UIDynamic spacer;
        public List<MonoBehaviour> components = new List<MonoBehaviour>();

        public void Init(string name, int cols, int rows) {
            this.UIName = name;
            this.cols = cols;
            this.rows = rows;
        }

        public void Init(UIArrayParams initParams) {
            this.UIName = initParams.uiName;
            this.cols = initParams.cols;
            this.rows = initParams.rows;
        }

        public T GetComponent<T>(int col, int row) where T : MonoBehaviour {
            // Row-major index: with 3 columns, col 2 of row 1 is item 5. Out-of-range indices and
            // components of another type return null.
            var i = cols * row + col;
            if (i >= components.Count) {
                return null;
            }

            return components[i] as T;
        }

    }
}
