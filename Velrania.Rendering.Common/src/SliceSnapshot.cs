/*
 * Drives the conversion of a laid-out WPF element tree into a single HTML string. MakeHtml stores
 * the root, then either renders one named panel (IMAGE mode with RootPanel set) or walks the whole
 * tree through RecurseLayout. Either way it then serializes the root's DataContext to JSON in idd.
 * HTML5 output is prefixed with a script that carries that JSON, a running count and the scale.
 * The class also evaluates expressions against a data context and runs ICommands found on the
 * DataContext by path, and it raises Rendered on request.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using Velrania.Runtime;
using NLog;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using ComponentArt.Win.DataVisualization;

using Newtonsoft.Json;

namespace Velrania.Rendering.Common
{
    public partial class SliceSnapshot
    {
        /// <summary>
        /// The root passed to MakeHtml; RenderPanel passes it to renderers as RootElement, so
        /// MakeHtml must run first.
        /// </summary>
        private FrameworkElement element = null;
        private ComponentArt.Win.DataVisualization.Charting.XYChart renderTrigger = null;
        private Panel mainPanel = null;
        private bool loadPartial;
        /// <summary>
        /// Static, so the count written into each HTML5 data script keeps rising across all
        /// instances.
        /// </summary>
        private static int counter = 0;
        public SliceSnapshot()
        {
        }
        public SliceSnapshot(InterDomainData idd)
        {
            this.idd = idd;
        }

        internal static NLog.Logger logger = NLog.LogManager.GetLogger("Viewer");

        public event EventHandler Rendered;
        public InterDomainData idd { get; set; }

        /// <summary>
        /// Throws when RootPanel names an element that does not exist. JSONDataContext is filled in
        /// every mode, even those that do not embed it.
        /// </summary>
        public string MakeHtml(FrameworkElement layout)
        {
            element = layout;
            loadPartial = idd.LoadPartial;

            string rootpanel = idd.RootPanel;
            StringBuilder sb = null;
            if (!string.IsNullOrEmpty(rootpanel) && idd.DeliveryMode == DeliveryMode.IMAGE) // Rendering a panel to image and not the whole page
            {
                FrameworkElement rpfe = (FrameworkElement)element.FindName(rootpanel);
                if (rpfe != null)
                {
                    sb = RenderPanel(rpfe, new StringBuilder());
                }
                else
                {
                    throw new Exception("Could not find RootPanel element specified: " + idd.RootPanel);
                }
            }
            else
            {
                sb = RecurseLayout(layout);
            }

            idd.JSONDataContext = JsonHelper.Serialize(element.DataContext);
            string res = "";

            if( idd.DeliveryMode == DeliveryMode.NOJS || idd.DeliveryMode == DeliveryMode.IMAGE || idd.DeliveryMode == DeliveryMode.IMAGERAW)
            {
               res = sb.ToString();
            }
            else
            {
               res = SerializeDatacontext(idd.JSONDataContext) + sb.ToString();
            }
            return res;
        }

        /// <summary>
        /// Failures do not throw; the result is the text "Exception: " followed by the message and,
        /// if there is one, "|" and the inner message.
        /// </summary>
        public string EvaluateExpression(object dataContext, string code)
        {
            var eval = new ComponentArt.Win.DataVisualization.CalcEngine.ExpressionEvaluator();
            var evaluationContext = new ComponentArt.Win.DataVisualization.CalcEngine.ExpressionEvaluationContext(dataContext);

            object val;
            try
            {
                val = eval.Evaluate(code, evaluationContext);
            }
            catch (Exception e)
            {
                string s = "Exception: ";
                if (e.Message != null)
                    s += e.Message;
                if (e.InnerException != null)
                    s += "|" + e.InnerException.Message;
                return s;
            }

            return val == null ? string.Empty : val.ToString();
        }

        /// <summary>
        /// Writes the JSON as a single-quoted script string and then evals it into the global
        /// datac. The escaping below stops the data from ending the string or the script block.
        /// </summary>
        string SerializeDatacontext(string js)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("<script type=\"text/javascript\">");
            sb.Append("  var datacontext='");
            sb.Append(EscapeForScriptString(js));
            sb.AppendLine("';");
            sb.Append("  var count='");
            sb.Append(counter++);
            sb.AppendLine("';");
            sb.Append("  var scale='");
            sb.Append(RenderableControl.ScaleXY);
            sb.AppendLine("';");
            sb.AppendLine("datac = eval('(' + datacontext + ')');");
            sb.AppendLine("</script>");
            return sb.ToString();
        }

        private static string EscapeForScriptString(string s)
        {
            if (s == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\'': sb.Append("\\'"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '<': sb.Append("\\u003c"); break;
                    case '>': sb.Append("\\u003e"); break;
                    case '&': sb.Append("\\u0026"); break;
                    case '\u2028': sb.Append("\\u2028"); break;
                    case '\u2029': sb.Append("\\u2029"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        bool IsElementRenderable(FrameworkElement fe)
        {
            return XamlRenderUtils.IsElementRenderable(fe);
        }

        bool ResolveChildElement(ref FrameworkElement fe)
        {
            return XamlRenderUtils.ResolveChildElement(ref fe, idd);
        }


        

        System.Text.StringBuilder RecurseLayout(System.Windows.FrameworkElement fe)
        {
            return RecurseLayout(fe, new StringBuilder(), fe, null, fe.DataContext, new List<string>(), null);
        }

        /// <summary>
        /// Unwraps ffe first, then renders it only if it is a Control that passes
        /// IsElementRenderable and has a renderer. Div ids are the type name plus a counter, such
        /// as "XYChart0" and then "XYChart1".
        /// </summary>
        System.Text.StringBuilder RenderPanel(System.Windows.FrameworkElement ffe, StringBuilder html)
        {
            while (ResolveChildElement(ref ffe) == false);
            if ((ffe is Control) && IsElementRenderable(ffe))
            {
                Type t = RenderableControl.TestIsRenderToWeb(ffe, idd);
                if (t != null)
                {
                    string divId = t.Name + RenderableControl.GetNextCount(t.FullName);
                    RenderableControl rc = (RenderableControl)Activator.CreateInstance(t);
                    rc.idd = this.idd;

                    RenderContext rctx = new RenderContext { DivId = divId, Element = ffe, RootElement = element, ParentDiv = ffe };
                    html.AppendLine(rc.RenderParts(rctx));
                    html.AppendLine(RenderableControl.GetClosingElementForDeliveryMode(idd.DeliveryMode));
                }
            }
            return html;
        }

        #region event handling/forcing
        protected virtual void OnRendered(EventArgs e)
        {
            if (this.Rendered != null)
                Rendered(this, e);
        }
        
        /// <summary>
        /// The element argument is not used; the call only raises Rendered.
        /// </summary>
        public void ForceRender(FrameworkElement fe)
        {
            OnRendered(new EventArgs());
        }
        #endregion

        /// <summary>
        /// "#FrameworkElement#name" passes the element of that name in fe's name scope, or null if
        /// none exists. "#string#text" passes "text". Any other parameter passes null. The command
        /// is a dotted path on fe's DataContext, such as "Filters.Apply", and runs only if it
        /// resolves to an ICommand whose CanExecute returns true.
        /// </summary>
        public void InvokeCommand(FrameworkElement fe, string command, string commandParameter)
        {
            object cp = null;
            // 1. Check if a command parameter was specified and it's one of the supported types
            if (commandParameter != null)
            {
                String s;
                if (commandParameter.StartsWith("#FrameworkElement#"))
                {
                    s = commandParameter.Replace("#FrameworkElement#", string.Empty);
                    cp = (FrameworkElement)fe.FindName(s);
                }
                else if (commandParameter.ToLower().StartsWith("#string#"))
                {
                    cp = commandParameter.Substring("#string#".Length);
                }
            }

            // 2. Evaluate the command. It can be a nested property
            ICommand cmd = (System.Web.UI.DataBinder.Eval(fe.DataContext, command) as ICommand);
            if (cmd != null && cmd.CanExecute(cp))
            {
                     
                cmd.Execute(cp);
            }
        }
    }
}
