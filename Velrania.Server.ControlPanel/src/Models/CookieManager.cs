/*
 * Stores per-user preferences in JSON cookies and builds the list of hubs a user can see, with
 * their role in each. Cookie keys join the preference name and the user id with a colon. Reads
 * fall back to the plain name when the user-scoped cookie is missing or empty. LoadMyHubs maps hub
 * records from the hub service to MyHubDto and assigns MyRole. Its paged overload passes counts
 * and paging through to the service.
 */
using System;
using AutoMapper;
using Velrania.Server.Core.Dto;
using Velrania.Server.Core.Interfaces;
using Velrania.Server.ControlPanel.Models;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Security;

namespace Velrania.Server.ControlPanel.Models {
    public class CookieManager {

        /// <summary>
        /// Cookie name constants passed as the name argument to Get and Set.
        /// </summary>
        public static string LastHubID = "LastHubID";
        public static string RememberMe = "RememberMe";

        public static object Get(HttpRequestBase request, string name, string userId, Type type) {

            // For name "LastHubID" and user id "user/5" the key is "LastHubID:user/5"; an empty
            // user id leaves just "LastHubID".
            string keyname = name + (userId != "" ? ":" + userId : "");

            HttpCookie cookie = request.Cookies[keyname];
            string jsonData = "";
            if (cookie == null || String.IsNullOrEmpty(cookie.Value)) {

                cookie = request.Cookies[name];
                if (cookie != null && !String.IsNullOrEmpty(cookie.Value)) {
                    jsonData = cookie.Value;
                }
            } else {
                jsonData = cookie.Value;
            }

            // If the stored text can't be deserialized to the requested type, the raw cookie
            // string is returned instead, so callers must check the result's type.
            try {

                JavaScriptSerializer serializer = new JavaScriptSerializer();

                return serializer.Deserialize(jsonData, type);

            } catch {
                return jsonData;
            }
        }

        public static void Set(HttpResponseBase response, string name, object newValue, string userId) {
            string keyname = name + (userId != "" ? ":" + userId : "");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // The cookie expires after the forms authentication timeout from now, so a preference
            // lasts as long as a sign-in session would; the overload below takes an explicit
            // expiry instead.
            HttpCookie cookie = new HttpCookie(keyname) {
                Expires = DateTime.Now.AddMinutes(FormsAuthentication.Timeout.TotalMinutes),
                Value = serializer.Serialize(newValue)
            };
            response.AppendCookie(cookie);
        }
        public static void Set(HttpResponseBase response, string name, object newValue, string userId, DateTime expires) {
            string keyname = name + (userId != "" ? ":" + userId : "");
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            HttpCookie cookie = new HttpCookie(keyname) {
                Expires = expires,
                Value = serializer.Serialize(newValue)
            };
            response.AppendCookie(cookie);
        }

        public static List<MyHubDto> LoadMyHubs(IMappingEngine _mapper, IHubService _hubs, string userID) {
            // The account with id "user/1" is given Owner on every hub, whatever its roles.
            bool isSuperUser = userID == "user/1";

            MyHubDto[] myhubs = _mapper.Map<HubDto[], MyHubDto[]>(_hubs.GetHubs(userID).ToArray());
            if (myhubs != null) {
                //determine my role by roles:
                foreach (var hub in myhubs) {
                    if (isSuperUser) {
                        hub.MyRole = "Owner";
                    } else {
                        string[] roles = hub.Roles;
                        // The hub service gives the roles lowercase; they are checked in order: a
                        // hub with roles publisher and owner becomes Owner, and one with neither
                        // becomes Member.
                        if (roles.Contains("owner")) {
                            hub.MyRole = "Owner";
                        } else if (roles.Contains("publisher")) {
                            hub.MyRole = "Publisher";
                        } else {
                            hub.MyRole = "Member";
                        }
                    }

                }
            }
            return myhubs.ToList();
        }

        /// <summary>
        /// Same role rules as the overload above; withCounts, pageSize and pageIndex go straight to
        /// the hub service.
        /// </summary>
        public static List<MyHubDto> LoadMyHubs(IMappingEngine _mapper, IHubService _hubs, string userID, bool withCounts, int pageSize, int pageIndex) {
            bool isSuperUser = userID == "user/1";

            MyHubDto[] myhubs = _mapper.Map<HubDto[], MyHubDto[]>(_hubs.GetHubs(userID, withCounts, pageSize, pageIndex).ToArray());
            if (myhubs != null) {
                //determine my role by roles:
                foreach (var hub in myhubs) {
                    if (isSuperUser) {
                        hub.MyRole = "Owner";
                    } else {
                        string[] roles = hub.Roles;
                        if (roles.Contains("owner")) {
                            hub.MyRole = "Owner";
                        } else if (roles.Contains("publisher")) {
                            hub.MyRole = "Publisher";
                        } else {
                            hub.MyRole = "Member";
                        }
                    }

                }
            }
            return myhubs.ToList();
        }

    }
}
