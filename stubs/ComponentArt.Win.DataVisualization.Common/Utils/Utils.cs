/*
 * Stands in for ComponentArt's Utils helpers: TypeExt (type queries), DispatcherQueue (runs each
 * queued method once, later, on the dispatcher of the thread that queued it; a waiting method can
 * be dropped or looked for), DateTimeExt (a DateTime out of a boxed value) and XmlDocumentExt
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

        /// <summary>
        /// Drops a method still waiting to run.
        /// </summary>
        public void RemoveMethod(QueuedMethod method)
        {
            pending.Remove(method);
        }

        public bool IsQueued(QueuedMethod method)
        {
            return pending.Contains(method);
        }

        /// <summary>
        /// Runs the method later on the same dispatcher, every time it is asked.
        /// </summary>
        public void InvokeMethod(QueuedMethod method)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Background, method);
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

    public static class DateTimeExt
    {
        /// <summary>
        /// A boxed DateTime as it is, a DateTimeOffset's date and time, text read in the invariant
        /// culture; null gives DateTime.MinValue.
        /// </summary>
        public static DateTime GetFrom(object value)
        {
            if (value == null)
                return DateTime.MinValue;
            if (value is DateTime)
                return (DateTime)value;
            if (value is DateTimeOffset)
                return ((DateTimeOffset)value).DateTime;
            var text = value as string;
            if (text != null)
                return DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture);
            return Convert.ToDateTime(value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}

namespace ComponentArt.Win.DataVisualization.Common
{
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
