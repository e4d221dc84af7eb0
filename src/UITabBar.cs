/*
 * Implements a one-row bar of buttons that switches between tabs, built as a UIArray through
 * UIManager. Create builds and instantiates the grid, destroys the temporary prefab, then attaches
 * the manager. The manager must be attached before Init records the current column height and Bind
 * labels the buttons. The selected tab's button is made non-interactable so it shows the disabled
 * colour. Tab contents added with AddUI are removed by ClearUI, which returns both columns to the
 * recorded height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Fendatro {
    public class UITabBar : UIArray {
        public List<MonoBehaviour> tabComponents = new List<MonoBehaviour>();
        protected int _tabId = 0;
        protected float UIHeight;
        protected UIManager ui;
        protected static ColorBlock colorTab;
        public int tabId {
            get { return _tabId; }
        }

        public UITabBar() {
            // The colours live in a static field so that the static ConfigureButton, passed as the
            // cell callback, can apply them.
            colorTab = GetColorBlock();
        }

        protected ColorBlock GetColorBlock() {
            var cb = ColorBlock.defaultColorBlock;
            cb.disabledColor = new Color(0.55f, 0.9f, 1f);
            cb.highlightedColor *= 0.8f;
            return cb;
        }

        protected static Button ConfigureButton(Button button, int col, int row) {
            button.colors = colorTab;
            return button;
        }

        protected void Attach(UIManager _ui) {
            ui = _ui;
        }

        public void Init() {
            UIHeight = ui.UIHeight;
        }

        public void AddUI(MonoBehaviour uid) {
            tabComponents.Add(uid);
        }

        public void ClearUI() {
            ui.ClearUI(this.tabComponents);
            ui.UIHeight = UIHeight;
        }
    }

    public class UISingleTabBar : UITabBar {
        private Action<int> cb;
        public static UISingleTabBar Create(UIManager ui, string[] menuItems, Action<int> selectTab) {
            var cols = menuItems.Length;
            var initParams = new UIArrayParams("TabBar", cols, 1, ui.script.manager.configurableButtonPrefab);
            var arr = ui.MakeUIArrayPrefab<UnityEngine.UI.Button, UISingleTabBar>(initParams, ConfigureButton);
            var tab = ui.CreateUIArray<UISingleTabBar>(arr);
            tab.cb = selectTab;
            UnityEngine.Object.Destroy(arr);
            tab.Attach(ui);
            tab.Init();
            tab.Bind(menuItems);
            return tab;
        }

        /// <summary>
        /// Hides UITabBar.Init; Create runs this version, so button 0 starts out selected.
        /// </summary>
        private new void Init() {
            base.Init();
            (components[tabId] as UnityEngine.UI.Button).interactable = false;
        }

        protected void Bind(string[] menuItems) {
            int i = 0;
            foreach (var button in components.Cast<UnityEngine.UI.Button>()) {
                button.GetComponentInChildren<UnityEngine.UI.Text>().text = menuItems[i];
                // A fresh copy is made for each button, because the lambda captures the variable
                // and i keeps changing.
                var index = i;
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => {
                    TabActivate(index);
                });
                i++;
            }
        }

        public void TabActivate(int tabId) {
            (components[_tabId] as UnityEngine.UI.Button).interactable = true;
            _tabId = tabId;
            (components[tabId] as UnityEngine.UI.Button).interactable = false;
            cb(tabId);
        }
    }
}
