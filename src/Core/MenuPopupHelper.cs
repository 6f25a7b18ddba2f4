using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DALTAVIO.Core;

public static class MenuPopupHelper
{
    /// <summary>
    /// A popup under the anchor with one button per item, labelled in the current language. It closes when the user
    /// clicks elsewhere; a click on an item closes it, then runs the item's action.
    /// </summary>
    public static Popup Create(Button anchor, (string key, Action action)[] items)
    {
        var panel = new StackPanel();
        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = panel,
            },
        };
        foreach (var (key, action) in items)
        {
            var item = new Button
            {
                Content = Lang.T(key),
                Padding = new Thickness(12, 6, 12, 6),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = Brushes.White,
                BorderThickness = new Thickness(0),
            };
            item.Click += (_, _) =>
            {
                popup.IsOpen = false;
                action();
            };
            panel.Children.Add(item);
        }
        return popup;
    }
}
