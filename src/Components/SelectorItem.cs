/*
 * Wraps any content in a Grid with two Target overlays. A hover marker shows while the mouse is
 * over the item, and a selection marker appears on a left click and stays until ClearSelection is
 * called. A click raises Selected for whatever code owns a group of items.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace SuperTowerDefense.Components
{
    public class SelectorItem : Grid
    {
        Target _target;
        Target _selected;
        public event EventHandler Selected;
        public object Object { get; set; }
        public SelectorItem(UIElement content)
        {
            this.Children.Add(content);
            _target = new Target();
            _target.Visibility = Visibility.Collapsed;
            _target.SetImage("../images/fTarget.png");
            _selected = new Target();
            _selected.Visibility = Visibility.Collapsed;
            _selected.SetImage("../images/fSelected.png");
            // Added after the content so both markers draw on top of it.
            this.Children.Add(_target);
            this.Children.Add(_selected);
            this.MouseEnter += new MouseEventHandler(OnMouseEnter);
            this.MouseLeave += new MouseEventHandler(OnMouseLeave);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(OnMouseLeftButtonDown);
        }
        /// <summary>
        /// The only place the selection marker is hidden again; a click on another item does not
        /// hide it.
        /// </summary>
        public void ClearSelection()
        {
            _selected.Visibility = Visibility.Collapsed;
        }
        void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The marker is shown even with no subscribers, but the click is marked handled only
            // when Selected is raised; otherwise it keeps routing to parent elements.
            _selected.Visibility = Visibility.Visible;
            if (Selected != null)
            {
                Selected(this, EventArgs.Empty);
                e.Handled = true;
            }
        }
        void OnMouseEnter(object sender, MouseEventArgs e)
        {
            _target.Visibility = Visibility.Visible;
        }
        void OnMouseLeave(object sender, MouseEventArgs e)
        {
            _target.Visibility = Visibility.Collapsed;
        }
    }
}
