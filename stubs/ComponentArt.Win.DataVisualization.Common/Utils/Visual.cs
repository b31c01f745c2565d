/*
 * Stands in for ComponentArt's visual tree helpers: WalkVisualTreeBreadthFirst visits the elements
 * below a root, level by level; SelectiveWalkVisualTreeBreadthFirst yields those the predicate
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public static partial class Visual
    {
        /// <summary>
        /// The nearest ancestor of a type in the visual tree, or null.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = element == null ? null : VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return (T)parent;
        }

        /// <summary>
        /// Every element below a root, level by level.
        /// </summary>
        public static IEnumerable<DependencyObject> WalkVisualTreeBreadthFirst(this DependencyObject root)
        {
            return SelectiveWalkVisualTreeBreadthFirst(root, o => true);
        }

        public static IEnumerable<DependencyObject> SelectiveWalkVisualTreeBreadthFirst(DependencyObject root, Func<DependencyObject, bool> predicate)
        {
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var parent = queue.Dequeue();
                int count = VisualTreeHelper.GetChildrenCount(parent);
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (predicate(child))
                        yield return child;
                    queue.Enqueue(child);
                }
            }
        }
    }
}
