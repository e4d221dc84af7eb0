/*
 * Drives the plug-in panel the way a user would. The tests pick a shoe in the popup, move cells in
 * the value grid and switch tabs. They also feed fake wheel, key and mouse input. Each step is
 * checked against the person's Mechanics values, foot slope and hip raise, and against the
 * UIManager column bookkeeping. A tab switch must destroy the old controls and restore the column
 * heights.
 */
using System.Collections.Generic;
using System.Linq;
using Fendatro;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class UITests : SceneTest
    {
        [Fact]
        public void PanelPicksTheShoeAndItsSlidersDriveTheAdjustment()
        {
            var eve = Person("Eve");
            var plugin = Load(eve, openPanel: true);
            var m = Mech(eve);
            // Without a preset file the worn Stiletto is not picked until the popup chooses it.
            Assert.Null(m.currentItem);

            Control<UIDynamicPopup>(plugin).popup.currentValue = "Stiletto";
            Assert.Same(Item(eve, "Stiletto"), m.currentItem);
            // The default heel of 0.08 gives a slope of about 33.3°.
            Assert.Equal(Delta(0.08f, FootLength), Slope(eve), 3);

            Grid(plugin).GetComponent<UIDynamicSliderSimple>(1, 0).slider.value = 0.12f;
            Assert.Equal(Delta(0.12f, FootLength), Slope(eve), 3);
            Assert.Equal(0.12f, HipRaise(eve), 4);
            m.toe.SetValue(0, -5);
            // Setting toe cell 0 from code shows in grid cell (0, 2), so the binding works both
            // ways.
            Assert.Equal(-5, Grid(plugin).GetComponent<UIDynamicSliderSimple>(0, 2).slider.value);

            Tab(plugin, 1);
            // Tab 1 holds the settings page, with twenty ordered elements.
            Assert.Equal(20, plugin.uiOrdered.Count);
            Assert.Contains("Stiletto", plugin.toggleItemButton.label);
            Tab(plugin, 0);
            // Coming back rebuilds the grid, and it shows the value set earlier.
            Assert.Equal(0.12f, Grid(plugin).GetComponent<UIDynamicSliderSimple>(1, 0).slider.value);
        }

        [Fact]
        public void TabSwitchRemovesTheOldTabAndRestoresColumnHeights()
        {
            var plugin = Load(Person("Eve"), openPanel: true);
            var um = plugin.uiManager;
            var tabBar = Control<UISingleTabBar>(plugin);
            var heel = plugin.leftUIElements.Concat(plugin.rightUIElements).ToList();
            var heights = (um.leftUIHeight, um.rightUIHeight);
            Assert.Equal(um.leftUIHeight, um.rightUIHeight);

            Tab(plugin, 1);
            // Every old element except the tab bar and its spacer must be destroyed; Unity's ==
            // reports destroyed objects as null.
            Assert.All(heel.Where(t => t != tabBar.transform && t != tabBar.spacer.transform), t => Assert.True(t == null));
            Assert.Equal(um.leftUIHeight, um.rightUIHeight);
            var settings = plugin.uiOrdered.ToList();

            Tab(plugin, 0);
            Assert.All(settings, c => Assert.True(c == null));
            Assert.Equal(heel.Count, plugin.leftUIElements.Count + plugin.rightUIElements.Count);
            // After a round trip both columns return to their starting heights.
            Assert.Equal(heights, (um.leftUIHeight, um.rightUIHeight));

            um.AddUIHeight(um.GetUIHeight(Grid(plugin)) - UIManager.vam_padding, true);
            var level = um.CreateUIArray<UIArray>(Grid(plugin).gameObject);
            Assert.Null(level.spacer);
            um.ClearUI(new List<MonoBehaviour> { level });
            Assert.True(level == null);
        }

        [Fact]
        public void SliderGridCellsAreBoundToTheirVectorCells()
        {
            var eve = Person("Eve");
            var plugin = Load(eve, openPanel: true);
            var m = Mech(eve);
            var rows = new[] { m.heel, m.foot, m.toe };
            var grid = Grid(plugin);

            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    var cell = grid.GetComponent<UIDynamicSliderSimple>(col, row);
                    var vec = rows[row];
                    Assert.Equal($"{vec.name} {vec.value_names[col]}", cell.labelText.text);
                    // The fraction 0.1 + 0.1·col + 0.03·row stays between 0 and 1, so each cell
                    // gets its own value inside its range; col 2, row 1 gives 0.33 of the span.
                    float v = vec.min[col] + (vec.max[col] - vec.min[col]) * (0.1f + 0.1f * col + 0.03f * row);
                    cell.slider.value = v;
                    Assert.Equal(v, vec.val[col]);
                }
            }
        }

        [Fact]
        public void WheelWithShiftOrAltStepsAndRoundsAndRightClickResets()
        {
            var eve = Person("Eve");
            var plugin = Load(eve, openPanel: true);
            var m = Mech(eve);
            var cell = Grid(plugin).GetComponent<UIDynamicSliderSimple>(0, 1);
            m.foot.SetValue(0, 3);
            // Entering the pointer marks this cell (foot value 0) as hovered, so the wheel can act
            // on it.
            cell.OnPointerEnter(null);
            Input.scrollWheel = 0.1f;

            Frame.Run();
            // The wheel alone does nothing.
            Assert.Equal(3, m.foot.val[0]);

            Input.keysHeld.Add(KeyCode.LeftShift);
            Frame.Run();
            // With Shift the same wheel step moves the value from 3 to 8.
            Assert.Equal(8, m.foot.val[0], 4);

            Input.keysHeld.Add(KeyCode.LeftAlt);
            Frame.Run();
            // Adding Alt moves it from 8 to 8.4.
            Assert.Equal(8.4f, m.foot.val[0], 4);

            Input.scrollWheel = 0;
            Input.mouseButtonsDown.Add(1);
            Frame.Run();
            // A right click on the hovered cell resets the value to 0.
            Assert.Equal(0, m.foot.val[0]);
            cell.OnPointerExit(null);
        }
    }
}
