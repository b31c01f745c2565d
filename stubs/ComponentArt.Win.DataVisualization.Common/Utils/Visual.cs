/*
 * Stands in for ComponentArt's visual tree helpers: SelectiveWalkVisualTreeBreadthFirst visits
 * the elements below a root, level by level, and yields those the predicate accepts.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public static class Visual
    {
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
