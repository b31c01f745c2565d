/*
 * Gives rendering code inside a hosted WPF application access to the host's data, the current page
 * and that page's view model. The host data, main window and HwndSource are read fresh from
 * Application.Current on every access, so Application.Current must implement IHostedApp before
 * construction. The constructor copies the arguments and cookie parameter names out of the host
 * data. Start creates the snapshot helper that NavigateServer needs, and SetCookies writes the
 * arguments back to the host data. View-model properties can be changed by path through a JSON
 * round trip, and RaiseContextApplied marks the context as applied and notifies listeners.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Reflection;
using System.IO;
using Velrania.Rendering.Common;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Velrania.Runtime;

namespace Velrania.Rendering.Common
{
    public class HostedApp
    {
        public InterDomainData Idd { get { return ((IHostedApp)Application.Current).Idd; } }
        public HwndSource MwSrc { get { return ((IHostedApp)Application.Current).MwSrc; } }
        public Window MainWindow { get { return ((IHostedApp)Application.Current).MainWindow; } }
        public bool IsShuttingDown { get; set; }
        public bool IsContextApplied;
        public string IncomingDataContext;
        private string[] cookieParams = new string[0];
        private Assembly HostedAssembly;
        private bool alwaysCallCtor;
        /// <summary>
        /// Matches a bracketed segment holding at least one non-digit. Filters[ProductTypeId]
        /// becomes Filters.ProductTypeId, while a numeric index such as Items[0] is left for
        /// SelectToken to read as an array index.
        /// </summary>
        private Regex matchBrackets = new Regex(@"\[([^\]\[]*[^0-9][^\]\[]*)\]", RegexOptions.Singleline);

        public Dictionary<string, string> StartupArgs
        {
            get { return _startupArgs; }
            private set { _startupArgs = value; }
        }

        /// <summary>
        /// Reads and writes the same field as StartupArgs, so both names expose one dictionary.
        /// </summary>
        public Dictionary<string, string> RequestArgs
        {
            get { return _startupArgs; }
            private set { _startupArgs = value; }
        }

        private Dictionary<string, string> _startupArgs;

        private string _xamlBaseDirectory = "Xaml";
        public virtual string XamlBaseDirectory { get { return _xamlBaseDirectory; } set { _xamlBaseDirectory = value; } }

        public virtual bool InServerMode { get { return true; } }

        public TakeSnapshot Snapshot { get { return _snapshot; } set { _snapshot = value; } }

        /// <summary>
        /// The cast to Page throws when the root visual or window content is some other type.
        /// Either source can still yield null, which callers check for.
        /// </summary>
        public Page CurrentPage
        {
            get
            {
                Page page = null;

                if (MwSrc == null) // old ctor. probably legacy offline html.. where no ctor.
                {
                    page = (Page)MainWindow.Content;
                }
                else
                {
                    page = (Page)MwSrc.RootVisual;
                }
                return page;
            }
        }


        public HostedApp()
        {            
            IsContextApplied = false;
            this.HostedAssembly = System.Reflection.Assembly.GetCallingAssembly();            
            this.alwaysCallCtor = Idd.AlwaysCallCtor;
            SplitStartupArgs();
        }

        


        /// <summary>
        /// Arguments are taken only when the domain holds an InterDomainData under "idd". In every
        /// case the dictionary ends up non-null, and it is empty when nothing was supplied.
        /// </summary>
        public void SplitStartupArgs()
        {
            if (AppDomain.CurrentDomain.GetData("idd") is InterDomainData)
            {
                cookieParams = Idd.CookieParameters;
                _startupArgs = Idd.Arguments;
            }

            if (_startupArgs == null)
            {
                _startupArgs = new Dictionary<string, string>();
            }
        }


        public void Start()
        {
            if (InServerMode)
            {
                Snapshot = new TakeSnapshot();
            }
        }

        #region Messing with snapshots

        private TakeSnapshot _snapshot;
        private object OldDataContext;

        /// <summary>
        /// Writes each cookie parameter found in the arguments back under the same key, then hands
        /// the whole dictionary to the host data.
        /// </summary>
        public void SetCookies()
        {
            foreach (var item in cookieParams)
            {
                if (StartupArgs.ContainsKey(item))
                {
                    SetCookie(item, StartupArgs[item]);
                }
            }

            Idd.Arguments = _startupArgs; // back to IDD for hwsrc.
        }

        /// <summary>
        /// Snapshot exists only after Start has run with InServerMode true; otherwise this call
        /// throws a NullReferenceException.
        /// </summary>
        public void NavigateServer()
        {
            Snapshot.NavigatePageComplete(CurrentPage);
        }

        #endregion

        /// <summary>
        /// Get the currently rendered page's data context.  This
        /// works in all render cases - frame, xaml, and SL.
        /// </summary>
        /// <returns>The data context object.</returns>
        public object GetCurrentPageDataContext()
        {
            // The page may not be created yet, return null
            if (this.CurrentPage == null) return null;

            // Try for the data context.  For dashboards with no data context, tho,
            // the content may not be created yet.
            if (this.CurrentPage.Content == null) return null;

            // If we got here, we can return the data context
            return ((FrameworkElement)this.CurrentPage.Content).DataContext;
        }

        /// <summary>
        /// Alter the property of the current view model, allowing us to send ad-hoc data from JS
        /// </summary>
        /// <param name="key">Path to the value to modify, ex. Filters[ProductTypeId]</param>
        /// <param name="newValue">The new value, ex. "6" </param>
        /// <param name="dataContext">The original datacontext</param>
        public void AlterCurrentViewModel(string key, object newValue, object dataContext)
        {
            // Fall back to the current page's data context
            if (dataContext == null && this.CurrentPage != null && this.CurrentPage.Content != null)
            {
                dataContext = ((FrameworkElement)this.CurrentPage.Content).DataContext;
            }

            // Changes a single property by a round trip: serialize the view model, set the token
            // at key, then populate the same instance from the edited JSON. Every other serialized
            // property is written back to the instance as well.
            if (dataContext != null)
            {
                var json = JsonConvert.SerializeObject(dataContext);

                key = matchBrackets.Replace(key, ".$1");

                JObject o = JObject.Parse(json);
                
                // The cast to JValue limits edits to leaf values, so a path that reaches an object
                // or array throws. A path that matches nothing leaves the JSON unchanged.
                JValue token = (JValue)o.SelectToken(key);
                if (token != null)
                {
                    token.Value = newValue;
                }
                json = o.ToString();
                JsonConvert.PopulateObject(json, dataContext);
            }
        }

        public void SetCookie(string key, string value)
        {
            // Overwrites or adds the entry in the shared argument dictionary that SetCookies later
            // passes to the host data.
            StartupArgs[key] = value;
        }

        public FrameworkElement CallGetCurrentPage()
        {
            return CurrentPage.Content as FrameworkElement;
        }
      
        /// <summary>
        /// Triggers any post-render activities, such as sensor initialization
        /// </summary>
        public event EventHandler ContextApplied;
        /// <summary>
        /// IsContextApplied is set before the handlers run, so they already see true. Copying the
        /// event to a local first means an unsubscribe between the null check and the call cannot
        /// leave a null delegate to invoke.
        /// </summary>
        protected internal void RaiseContextApplied()
        {
            EventHandler handler = ContextApplied;
            IsContextApplied = true;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
