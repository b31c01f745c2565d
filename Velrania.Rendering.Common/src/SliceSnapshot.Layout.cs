/*
 * The walk over the laid-out visual tree that every HTML and image render rests on. Each element is
 * first unwrapped to the element that holds its content; an element with a renderer for the
 * current delivery mode is rendered into a div named after the renderer type and a running count,
 * and its children are walked inside that div only when the renderer asks for them. Elements
 * without a renderer pass the walk on to their visual children.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Velrania.Runtime;

namespace Velrania.Rendering.Common
{
    public partial class SliceSnapshot
    {
        /// <summary>
        /// Appends the markup of fe and of everything below it to html. Positions are taken against
        /// parentDiv (the root when none is given). A DataContext bound on an element extends the
        /// binding context by its path, so renderers can name properties from the page's data
        /// context. Children of a renderer that contains render children are walked with that
        /// renderer's element (or its GetParentElement) as their parent div and its context as
        /// their parent context, and the renderer's own closing string (or the delivery mode's)
        /// follows them.
        /// </summary>
        System.Text.StringBuilder RecurseLayout(FrameworkElement fe, StringBuilder html, FrameworkElement root, FrameworkElement parentDiv, object dataContext, List<string> bindingContext, RenderContext parent)
        {
            while (ResolveChildElement(ref fe) == false);

            if (!IsElementRenderable(fe))
            {
                return html;
            }

            if (!ReferenceEquals(fe.DataContext, dataContext))
            {
                string path = RenderableControl.GetBindingPath(fe, FrameworkElement.DataContextProperty);
                if (!string.IsNullOrEmpty(path))
                {
                    bindingContext = new List<string>(bindingContext);
                    bindingContext.Add(path);
                }
                dataContext = fe.DataContext;
            }

            if (parentDiv == null)
            {
                parentDiv = root;
            }

            Type t = RenderableControl.TestIsRenderToWeb(fe, idd);
            if (t == null)
            {
                RecurseChildren(fe, html, root, parentDiv, dataContext, bindingContext, parent);
                return html;
            }

            string divId = t.Name + RenderableControl.GetNextCount(t.FullName);
            RenderableControl rc = (RenderableControl)Activator.CreateInstance(t);
            rc.idd = this.idd;

            RenderContext rctx = new RenderContext
            {
                DivId = divId,
                Element = fe,
                RootElement = root,
                ParentDiv = parentDiv,
                GalleryElement = FindGalleryElement(fe),
                IsPartialLoad = loadPartial,
                BindingContext = bindingContext,
                DataContext = dataContext,
                ParentContext = parent
            };
            html.AppendLine(rc.RenderParts(rctx));

            string closing = null;
            if (rc.ContainsRenderChildren())
            {
                FrameworkElement childRoot = rc.GetChildElement() ?? fe;
                FrameworkElement childDiv = rc.GetParentElement() ?? fe;
                RecurseChildren(childRoot, html, root, childDiv, dataContext, bindingContext, rctx);
                closing = rc.GetClosingString();
            }
            html.AppendLine(closing ?? RenderableControl.GetClosingElementForDeliveryMode(idd.DeliveryMode));

            return html;
        }

        void RecurseChildren(FrameworkElement fe, StringBuilder html, FrameworkElement root, FrameworkElement parentDiv, object dataContext, List<string> bindingContext, RenderContext parent)
        {
            int childrenCount = VisualTreeHelper.GetChildrenCount(fe);
            for (int i = 0; i < childrenCount; i++)
            {
                FrameworkElement child = VisualTreeHelper.GetChild(fe, i) as FrameworkElement;
                if (child != null)
                {
                    RecurseLayout(child, html, root, parentDiv, dataContext, bindingContext, parent);
                }
            }
        }

        /// <summary>
        /// The gallery element an element shows or belongs to: the element itself, the content of a
        /// panel that hosts one, or the nearest one above it.
        /// </summary>
        static IGalleryElement FindGalleryElement(FrameworkElement fe)
        {
            if (fe is ContentControl && ((ContentControl)fe).Content is IGalleryElement)
            {
                return (IGalleryElement)((ContentControl)fe).Content;
            }
            for (DependencyObject d = fe; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is IGalleryElement)
                {
                    return (IGalleryElement)d;
                }
            }
            return null;
        }
    }
}
