/*
 * Builds a LoginRequest from a URL-encoded form body by taking its user and password fields.
 */
using System;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.ModelBinding;
using Velrania.Server.Core.Extensions;
using Velrania.Server.WebViewer.Controllers;

namespace Velrania.Server.WebViewer.ModelBinders
{
    public class LoginRequestModelBinder : IModelBinder
    {
        bool IModelBinder.BindModel(HttpActionContext actionContext, ModelBindingContext bindingContext)
        {
            try
            {
                // The body is read and parsed once for each field; for example, user=u1&password=x
                // gives user u1 and the password x as a SecureString; a missing field gives null.
                bindingContext.Model = new LoginRequest()
                    {
                        user = HttpUtility.ParseQueryString(actionContext.Request.Content.ReadAsStringAsync().Result)["user"],
                        password = HttpUtility.ParseQueryString(actionContext.Request.Content.ReadAsStringAsync().Result)["password"]?.ToSecureString(),
                    };
                return true;
            }
            catch (Exception ex)
            {
                bindingContext.ModelState.AddModelError(bindingContext.ModelName, ex);
            }
            // Any exception during reading or parsing is recorded in the model state, and binding
            // reports failure with no model set.
            return false;
        }
    }
}
