/*
 * Extension helpers for WPF: finding parents, children and ancestors in the visual and logical
 * trees, moving focus, reading HSL values from a Color, and showing a window centered on the
 * window containing an element. Upward walks go through SafeGetParent; downward searches use
 * VisualTreeHelper depth first. FocusSelectedRow falls back to one-shot Loaded handlers when the
 * grid or row is not yet generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FENVALIN.UI
{
    public static class Extensions
    {
        #region VisualTreeExtensions
        /// <summary>
        /// Nearest ancestor of type T, excluding obj itself; null when none exists or obj is null.
        /// </summary>
        public static T GetParentOfType<T>(this DependencyObject obj) where T : DependencyObject
        {
            T parent = null;

            if (obj != null)
            {
                DependencyObject current = obj.SafeGetParent();

                while (parent == null && current != null)
                {
                    parent = current as T;

                    current = current.SafeGetParent();
                }
            }

            return parent;
        }

        /// <summary>
        /// Same nearest-ancestor search, following LogicalTreeHelper parents instead of visual
        /// ones.
        /// </summary>
        public static T GetLogicalParentOfType<T>(this DependencyObject obj) where T : DependencyObject
        {
            T parent = null;

            if (obj != null)
            {
                DependencyObject current = LogicalTreeHelper.GetParent(obj);

                while (parent == null && current != null)
                {
                    parent = current as T;
                    current = LogicalTreeHelper.GetParent(current);
                }
            }

            return parent;
        }
        /// <summary>
        /// Depth-first search for the first descendant of type T: a non-matching child's subtree is
        /// searched before the next sibling, and obj itself is never tested.
        /// </summary>
        public static T GetChildOfType<T>(this DependencyObject obj) where T : DependencyObject
        {
            T child = null;

            if (obj != null)
            {
                int childCount = VisualTreeHelper.GetChildrenCount(obj);

                for (int n = 0; (child == null) && (n < childCount); n++)
                {
                    var c = VisualTreeHelper.GetChild(obj, n);

                    if (!((child = c as T) is T))
                    {
                        if (c is DependencyObject)
                        {
                            child = GetChildOfType<T>(c);
                        }
                    }
                }
            }

            return child;
        }

        /// <summary>
        /// The match must also have exactly this Name (ordinal comparison); a T with another name
        /// still has its subtree searched.
        /// </summary>
        public static T GetChildOfType<T>(this DependencyObject obj, string name) where T : FrameworkElement
        {
            T foundChild = null;

            if (obj != null)
            {
                int childrenCount = VisualTreeHelper.GetChildrenCount(obj);

                for (int i = 0; foundChild == null && i < childrenCount; i++)
                {
                    var child = VisualTreeHelper.GetChild(obj, i);

                    T typedChild = child as T;
                    if (typedChild != null && String.Equals(name, typedChild.Name))
                        foundChild = typedChild;
                    else
                        foundChild = GetChildOfType<T>(child, name);
                }
            }

            return foundChild;

        }

        public static bool IsSelfOrAncestor(this DependencyObject obj, DependencyObject ancestor)
        {
            bool isSelfOrAncestor = obj == ancestor;

            if (!isSelfOrAncestor)
            {
                isSelfOrAncestor = obj.IsAncestor(ancestor);
            }

            return isSelfOrAncestor;
        }

        /// <summary>
        /// Walks upward from obj's parent until ancestor is met; obj itself is not compared, and a
        /// null obj gives false.
        /// </summary>
        public static bool IsAncestor(this DependencyObject obj, DependencyObject ancestor)
        {
            bool isAncestor = false;

            if (obj != null)
            {
                DependencyObject current = obj.SafeGetParent();

                while (!isAncestor && current != null)
                {
                    isAncestor = current == ancestor;
                    current = current.SafeGetParent();
                }
            }

            return isAncestor;
        }

        /// <summary>
        /// FrameworkContentElement is not a Visual, which VisualTreeHelper.GetParent rejects, so
        /// its Parent property is used; null input returns null.
        /// </summary>
        public static DependencyObject SafeGetParent(this DependencyObject dObj)
        {
            DependencyObject retVal = null;

            if (dObj is FrameworkContentElement fce)
            {
                retVal = fce.Parent;
            }
            else if (dObj != null)
            {
                retVal = VisualTreeHelper.GetParent(dObj);
            }

            return retVal;
        }

        /// <summary>
        /// Lazily yields matches depth first; a match's own subtree is not entered, so a T nested
        /// inside a T is skipped. With recurse false only direct children are examined.
        /// </summary>
        public static IEnumerable<T> GetChildrenOfType<T>(this DependencyObject obj, bool recurse) where T : DependencyObject
        {
            if (obj != null)
            {
                int childCount = VisualTreeHelper.GetChildrenCount(obj);

                for (int n = 0; n < childCount; n++)
                {
                    var c = VisualTreeHelper.GetChild(obj, n);

                    if (c is T t)
                    {
                        yield return t;
                    }
                    else if (recurse)
                    {
                        foreach (var v in GetChildrenOfType<T>(c, recurse))
                        {
                            yield return v;
                        }
                    }
                }
            }
        }
        #endregion


        /// <summary>
        /// Takes Action so callers can pass a lambda, which BeginInvoke's Delegate parameter does
        /// not accept directly; returns without waiting.
        /// </summary>
        public static void BeginInvokeAction(this System.Windows.Threading.Dispatcher dispatcher, Action a)
        {
            dispatcher.BeginInvoke(a);
        }

        /// <summary>
        /// Focuses element if it is visible, focusable and enabled, otherwise tries visual children
        /// in order until one accepts; returns whether any element got focus. Keyboard focus is
        /// tried first when requested.
        /// </summary>
        public static bool FocusFirst(this UIElement element, bool attemptKeyboardFocus = false)
        {
            bool hasAnyElementBeenFocused = element.Visibility == Visibility.Visible && attemptKeyboardFocus && Keyboard.Focus(element) == element;
            if (!hasAnyElementBeenFocused && element.Focusable && element.IsEnabled && element.Visibility == Visibility.Visible)
            {
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(element), element); hasAnyElementBeenFocused = true;
            }
            else
            {
                int numberInScope = VisualTreeHelper.GetChildrenCount(element);
                for (int i = 0; i < numberInScope && !hasAnyElementBeenFocused; i++)
                {
                    var ue = VisualTreeHelper.GetChild(element, i) as UIElement;
                    if (ue == null)
                        continue;
                    hasAnyElementBeenFocused = ue.FocusFirst(attemptKeyboardFocus);
                }
            }
            return hasAnyElementBeenFocused;
        }

        /// <summary>
        /// Returns true only when requested keyboard focus landed on element; setting logical focus
        /// in the scope does not change the result.
        /// </summary>
        public static bool Focus(this UIElement element, bool attemptKeyboardFocus = false)
        {
            bool hasAnyElementBeenFocused = attemptKeyboardFocus && Keyboard.Focus(element) == element;
            if (!hasAnyElementBeenFocused && element.Focusable && element.IsEnabled)
            {
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(element), element);
            }
            return hasAnyElementBeenFocused;
        }

        /// <summary>
        /// Scrolls the selected item into view and focuses its cell in the current column, or the
        /// first column when none is current. Nothing happens with no selection or when the row
        /// already has keyboard focus.
        /// </summary>
        public static void FocusSelectedRow(this DataGrid dataGrid)
        {
            if (dataGrid.SelectedItem != null)
            {
                dataGrid.ScrollIntoView(dataGrid.SelectedItem, dataGrid.CurrentColumn);
                var row = dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem) as DataGridRow;
                if (row != null)
                {
                    if (!row.IsKeyboardFocusWithin)
                    {
                        var presenter = row.GetChildOfType<DataGridCellsPresenter>();
                        if (presenter != null)
                        {
                            var cell = presenter.ItemContainerGenerator.ContainerFromIndex(dataGrid.CurrentColumn == null ? 0 : dataGrid.Columns.IndexOf(dataGrid.CurrentColumn)) as DataGridCell;
                            if (cell != null)
                            {
                                cell.Focus();
                                Keyboard.Focus(cell);
                            }
                        }
                        else if (!row.IsLoaded)
                        {
                            row.Loaded += dataGridRow_Loaded;
                        }
                    }
                }
                else if (!dataGrid.IsLoaded)
                {
                    dataGrid.Loaded += dataGrid_Loaded;
                }
            }
        }


        /// <summary>
        /// Unsubscribes first so it runs once, then repeats the lookup, picking the cell by the
        /// current column's DisplayIndex.
        /// </summary>
        static void dataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            DataGrid dataGrid = sender as DataGrid;
            dataGrid.Loaded -= dataGrid_Loaded;
            var row = dataGrid.ItemContainerGenerator.ContainerFromItem(dataGrid.SelectedItem) as DataGridRow;
            if (row != null && !row.IsKeyboardFocusWithin)
            {
                var presenter = row.GetChildOfType<DataGridCellsPresenter>();
                if (presenter != null)
                {
                    var cell = presenter.ItemContainerGenerator.ContainerFromIndex(dataGrid.CurrentColumn == null ? 0 : dataGrid.CurrentColumn.DisplayIndex) as DataGridCell;
                    if (cell != null)
                    {
                        cell.Focus();
                        Keyboard.Focus(cell);
                    }
                }
                else if (!row.IsLoaded)
                {
                    row.Loaded += dataGridRow_Loaded;
                }
            }
        }

        /// <summary>
        /// Focuses the row's first cell, whatever the current column.
        /// </summary>
        static void dataGridRow_Loaded(object sender, RoutedEventArgs e)
        {
            var row = sender as DataGridRow;
            row.Loaded -= dataGridRow_Loaded;
            var presenter = row.GetChildOfType<DataGridCellsPresenter>();
            if (presenter != null)
            {
                var cell = presenter.ItemContainerGenerator.ContainerFromIndex(0) as DataGridCell;
                if (cell != null)
                {
                    cell.Focus();
                    Keyboard.Focus(cell);
                }
            }
        }

        /// <summary>
        /// Hue in degrees, 0 up to 360; grays return 0, which also avoids dividing by a zero delta.
        /// Pure green (0, 255, 0): green is max, so (2 + 0) * 60 = 120.
        /// </summary>
        public static float GetHue(this System.Windows.Media.Color c)
        {
            float hue = 0f;
            if (c.R != c.G || c.G != c.B)
            {
                var r = c.R / 255f;
                var g = c.G / 255f;
                var b = c.B / 255f;
                float max = Math.Max(r, Math.Max(b, g));
                float min = Math.Min(r, Math.Min(b, g));
                float delta = max - min;
                hue = r == max ? (g - b) / delta : g == max ? 2 + (b - r) / delta : b == max ? 4 + (r - g) / delta : 0;
                hue *= 60;
                // The red branch goes negative when blue exceeds green: (255, 0, 128) gives about
                // -30, wrapped to about 330.
                if (hue < 0f)
                    hue += 360;
            }
            return hue;
        }

        /// <summary>
        /// HSL saturation: channel spread divided by their sum when lightness is at most 0.5, else
        /// by 2 minus the sum. (255, 128, 128): spread 0.498, lightness about 0.75, divisor 0.498,
        /// result about 1.
        /// </summary>
        public static float GetSaturation(this Color c)
        {
            var r = c.R / 255f;
            var g = c.G / 255f;
            var b = c.B / 255f;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            if (max != min)
            {
                if ((max + min) / 2 <= 0.5)
                    return (max - min) / (max + min);
                else
                    return (max - min) / (2 - max - min);
            }
            else return 0f;
        }

        /// <summary>
        /// HSL lightness, the mean of the largest and smallest channel on a 0 to 1 scale.
        /// </summary>
        public static float GetBrightness(this Color c)
        {
            var r = c.R / 255f;
            var g = c.G / 255f;
            var b = c.B / 255f;
            float max = Math.Max(r, Math.Max(g, b));
            float min = Math.Min(r, Math.Min(g, b));
            return (max + min) / 2f;
        }

        /// <summary>
        /// If owner lies inside a window, that window becomes the owner and the dialog opens
        /// centered on it; otherwise the window's own settings apply. Blocks until closed.
        /// </summary>
        public static bool? ShowDialog(this Window w, DependencyObject owner)
        {
            var win = owner != null? Window.GetWindow(owner) : null ;

            if (win != null)
            {
                w.Owner = win;
                w.WindowStartupLocation= WindowStartupLocation.CenterOwner;
            }
            
            return w.ShowDialog();
        }

        public static void Show(this Window w, DependencyObject owner)
        {
            var win = owner != null ? Window.GetWindow(owner) : null;

            if (win != null)
            {
                w.Owner = win;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            
            w.Show();
        }

        /// <summary>
        /// Sets logical focus in fe's scope to the nearest focusable FrameworkElement ancestor;
        /// with none, parent ends null and the scope's focus is cleared. A null fe does nothing.
        /// </summary>
        public static void LoseFocus(this FrameworkElement fe)
        {
            if (fe != null)
            {
                FrameworkElement parent = fe.Parent as FrameworkElement;
                while (parent != null)
                {
                    if (parent is IInputElement inputEl && inputEl.Focusable)
                    {
                        break;
                    }
                    parent = parent.Parent as FrameworkElement;
                }
                FocusManager.SetFocusedElement(FocusManager.GetFocusScope(fe), parent);
            }
        }
    }
}
