/*
 * Helpers that walk WPF element trees. Upward searches step through a shared GetParent, which uses
 * the visual parent and, when asked, the logical parent. Downward searches recurse depth-first
 * over VisualTreeHelper children. Searches match by type, by Name or by both, and return the first
 * hit or null. IsAncestor and IsChild answer whether one element lies above another on the same
 * upward path.
 */
namespace FENVALIN.UI
{
    public static class VisualTreeHelperUtil
    {
        /// <summary>
        /// Returns the nearest ancestor of type T, not counting child itself, by recursing one
        /// parent at a time. It returns null once GetParent runs out of parents.
        /// </summary>
        public static T GetVisualParent<T>(System.Windows.DependencyObject child, bool checkLogicalTreeToo)
                                where T : System.Windows.DependencyObject
        {
            if (child == null)
                return null;

            var containerControl = GetParent(child, checkLogicalTreeToo) as T;
            if (containerControl != null)
                return containerControl;
            return GetVisualParent<T>(GetParent(child, checkLogicalTreeToo), checkLogicalTreeToo);
        }



        /// <summary>
        /// Depth-first search below parent for the first T whose Name matches, ignoring case; a
        /// null or whitespace name accepts any T. Each child is tested before its own descendants,
        /// and the loop condition stops scanning siblings once a match is found. A child that is a
        /// T but has another name is still searched into.
        /// </summary>
        public static T GetVisualChild<T>(System.Windows.DependencyObject parent, string name)
                where T : System.Windows.DependencyObject, System.Windows.IFrameworkInputElement
        {
            T child = default(T);

            if (parent != null)
            {
                int numVisuals = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; child == null && i < numVisuals; i++)
                {
                    var v = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                    var c = v as T;

                    if (c != null && (string.IsNullOrWhiteSpace(name) || string.Equals(name, c.Name, System.StringComparison.OrdinalIgnoreCase)))
                    {
                        child = c;
                    }
                    else
                    {
                        child = GetVisualChild<T>(v, name);
                    }
                }
            }
            return child;
        }

        /// <summary>
        /// Searches upward for an ancestor of type T whose Name equals name, compared
        /// case-sensitively, unlike the generic GetVisualChild. Each ancestor that does not match
        /// also gets its own recursive search, and then v moves one parent up. The loop ends on the
        /// first match or when no parent is left.
        /// </summary>
        public static T GetVisualParent<T>(System.Windows.DependencyObject child, string name, bool checkLogicalTreeToo)
                    where T : System.Windows.DependencyObject, System.Windows.IFrameworkInputElement
        {
            T parent = default(T);

            if (child != null)
            {
                System.Windows.DependencyObject v = GetParent(child, checkLogicalTreeToo);

                while (parent == null && v != null)
                {
                    var c = v as T;

                    if (c != null && string.Equals(name, c.Name))
                    {
                        parent = c;
                    }
                    else
                    {
                        parent = GetVisualParent<T>(v, name, checkLogicalTreeToo);
                        v = GetParent(v, checkLogicalTreeToo);
                    }
                }
            }
            return parent;
        }

        /// <summary>
        /// Finds a Child of a given item in the visual tree. 
        /// </summary>
        /// <param name="parent">A direct or indirect parent of the queried item.</param>
        /// <param name="name">x:Name or Name of child. </param>
        /// <returns>The first child item whose name matches.
        /// If no matching item can be found, 
        /// null is returned.</returns>
        public static System.Windows.DependencyObject GetVisualChild(System.Windows.DependencyObject parent, string name)
        {
            System.Windows.DependencyObject child = null;

            // Any element type that exposes a Name can match, compared with == so case counts.
            // Elements that do not match are searched into, depth-first, until one is found.
            int numVisuals = System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; child == null && i < numVisuals; i++)
            {
                var v = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (v == null)
                {
                    child = null;
                }
                else if (v is System.Windows.IFrameworkInputElement c && c.Name == name)
                {
                    child = v;
                }
                else
                {
                    child = GetVisualChild(v, name);
                }
            }
            return child;
        }

        /// <summary>
        /// Finds a parent of a given item on the visual tree.
        /// </summary>
        /// <param name="child">A direct or indirect child of the
        /// queried item.</param>
        /// <param name="name">x:Name or Name of parent.</param>
        /// <returns>The first parent item whose name matches.
        /// If no matching item can be found, a null
        /// reference is being returned.</returns>
        public static System.Windows.DependencyObject GetVisualParent(System.Windows.DependencyObject child, string name, bool checkLogicalTreeToo)
        {
            System.Windows.DependencyObject parent = null;

            // Recurses one parent at a time and returns the first ancestor whose Name equals name
            // exactly. A null child, or reaching the top of the tree, gives null.
            if (child != null)
            {
                System.Windows.DependencyObject v = GetParent(child, checkLogicalTreeToo);

                if (v != null)
                {
                    var c = v as System.Windows.IFrameworkInputElement;
                    if (c != null && c.Name == name)
                    {
                        parent = v;
                    }
                    else
                    {
                        parent = GetVisualParent(v, name, checkLogicalTreeToo);
                    }
                }
            }
            return parent;
        }

        /// <summary>
        /// Shared step for every upward walk. Content elements such as text inlines use their
        /// content parent, or else their logical Parent, whatever the flag says. Other objects use
        /// the visual parent and fall back to the logical parent only when checkLogicalTreeToo is
        /// true, which lets a walk continue through elements that have no visual parent.
        /// </summary>
        static System.Windows.DependencyObject GetParent(System.Windows.DependencyObject obj, bool checkLogicalTreeToo)
        {
            System.Windows.DependencyObject result = null;
            if (obj != null)
            {
                if (obj is System.Windows.ContentElement contentElement)
                {
                    result = System.Windows.ContentOperations.GetParent(contentElement) ?? (contentElement as System.Windows.FrameworkContentElement)?.Parent;
                }
                else
                {
                    result = System.Windows.Media.VisualTreeHelper.GetParent(obj) ?? (checkLogicalTreeToo ? System.Windows.LogicalTreeHelper.GetParent(obj) : null);
                }
            }
            return result;
        }


        /// <summary>
        /// Walks upward from child's parent until it meets ancestor (true) or runs out of parents
        /// (false). Passing the same element as child and ancestor yields false, because child
        /// itself is never compared.
        /// </summary>
        public static bool IsAncestor(System.Windows.DependencyObject child, System.Windows.DependencyObject ancestor, bool checkLogicalTreeToo)
        {
            if (child != null)
            {
                System.Windows.DependencyObject parent = GetParent(child, checkLogicalTreeToo);
                if (parent == null)
                {
                    return false;
                }
                if (parent == ancestor)
                {
                    return true;
                }
                return IsAncestor(parent, ancestor, checkLogicalTreeToo);
            }
            return false;
        }

        /// <summary>
        /// Same test with the arguments given in ancestor-first order.
        /// </summary>
        public static bool IsChild(System.Windows.DependencyObject ancestor, System.Windows.DependencyObject child, bool checkLogicalTreeToo)
        {
            return IsAncestor(child, ancestor, checkLogicalTreeToo);
        }
    }
}
