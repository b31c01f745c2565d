/*
 * Stands in for ComponentArt's Utils helpers: TypeExt (type queries), DispatcherQueue (runs each
 * queued method once, later, on the dispatcher of the thread that queued it) and XmlDocumentExt
 * (the WinRT-style NodeValue and GetXml calls over System.Xml).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Threading;
using System.Xml;

namespace ComponentArt.Win.DataVisualization.Utils
{
    public static class TypeExt
    {
        public static bool IsClass(Type type)
        {
            return type.IsClass;
        }

        public static Assembly Assembly(Type type)
        {
            return type.Assembly;
        }

        public static PropertyInfo GetProperty(Type type, string name)
        {
            return type.GetProperty(name);
        }
    }

    public class DispatcherQueue
    {
        public delegate void QueuedMethod();

        [ThreadStatic]
        private static DispatcherQueue current;

        private readonly Dispatcher dispatcher;
        private readonly List<QueuedMethod> pending = new List<QueuedMethod>();
        private bool flushScheduled;

        private DispatcherQueue(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
        }

        public static DispatcherQueue Current
        {
            get { return current ?? (current = new DispatcherQueue(Dispatcher.CurrentDispatcher)); }
        }

        /// <summary>
        /// A method already waiting is not queued twice.
        /// </summary>
        public void QueueMethod(QueuedMethod method)
        {
            if (pending.Contains(method))
                return;
            pending.Add(method);
            if (!flushScheduled)
            {
                flushScheduled = true;
                dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Flush));
            }
        }

        private void Flush()
        {
            flushScheduled = false;
            var methods = pending.ToArray();
            pending.Clear();
            foreach (var method in methods)
                method();
        }
    }

    public static class XmlDocumentExt
    {
        public static object NodeValue(this XmlNode node)
        {
            return node.Value;
        }

        public static string GetXml(this XmlDocument document)
        {
            return document.OuterXml;
        }
    }
}
