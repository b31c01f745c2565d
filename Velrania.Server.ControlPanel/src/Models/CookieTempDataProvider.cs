/*
 * Keeps a controller's TempData in cookies of the signed-in user, so the values survive between
 * requests without session state. The values are serialized, compressed and protected with the
 * machine key for this user, and split over as many cookies as their size needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using AutoMapper;
using Velrania.Server.Core.Interfaces;

namespace Velrania.Server.ControlPanel.Models
{
    public class CookieTempDataProvider : ITempDataProvider
    {
        private const string CookieName = "TempData";
        /// <summary>
        /// Each cookie holds at most 3000 characters of the Base64 text, so a 7000-character value
        /// goes into three cookies of 3000, 3000 and 1000.
        /// </summary>
        private const int ChunkSize = 3000;
        private readonly IMappingEngine _mapper;
        private readonly IHubService _hubs;
        private readonly string _userId;

        public CookieTempDataProvider(IMappingEngine mapper, IHubService hubs, string userId)
        {
            _mapper = mapper;
            _hubs = hubs;
            // A null user id becomes "", so cookie names and protection purposes always get a
            // string.
            _userId = userId ?? "";
        }

        private string Name(int index)
        {
            // For user "user/5", index 0 gives "TempData:user/5" and index 2 gives
            // "TempData:user/5:2".
            return CookieName + ":" + _userId + (index > 0 ? ":" + index : "");
        }

        public IDictionary<string, object> LoadTempData(ControllerContext controllerContext)
        {
            var cookies = controllerContext.HttpContext.Request.Cookies;
            var text = "";
            // Chunks are joined from index 0 upward until the first missing or empty cookie, so a
            // gap ends the value there.
            for (var i = 0; cookies[Name(i)] != null && !string.IsNullOrEmpty(cookies[Name(i)].Value); i++)
                text += cookies[Name(i)].Value;
            if (text == "")
                return new Dictionary<string, object>();
            try
            {
                // The purposes match those in SaveTempData, so text protected for another user id
                // fails here and is read as no data.
                var data = MachineKey.Unprotect(Convert.FromBase64String(text), CookieName, _userId);
                using (var zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                    return (IDictionary<string, object>)new BinaryFormatter().Deserialize(zip);
            }
            catch (Exception)
            {
                // Bad Base64, a failed unprotect, a broken stream or a wrong type all give empty
                // TempData instead of an error.
                return new Dictionary<string, object>();
            }
        }

        public void SaveTempData(ControllerContext controllerContext, IDictionary<string, object> values)
        {
            var request = controllerContext.HttpContext.Request;
            var response = controllerContext.HttpContext.Response;
            var text = "";
            // With null or empty values the text stays empty, so no chunk is written and the loop
            // below expires every old chunk.
            if (values != null && values.Count > 0)
            {
                var buffer = new MemoryStream();
                // The GZip stream is closed before ToArray so its last block reaches the buffer,
                // and ToArray still works on a closed MemoryStream.
                using (var zip = new GZipStream(buffer, CompressionMode.Compress))
                    new BinaryFormatter().Serialize(zip, new Dictionary<string, object>(values));
                text = Convert.ToBase64String(MachineKey.Protect(buffer.ToArray(), CookieName, _userId));
            }
            var i = 0;
            // i carries on after this loop: 7000 characters write chunks 0 to 2, and clearing
            // begins at index 3.
            for (; i * ChunkSize < text.Length; i++)
                response.Cookies.Add(new HttpCookie(Name(i), text.Substring(i * ChunkSize, Math.Min(ChunkSize, text.Length - i * ChunkSize))) { HttpOnly = true });
            // Cookies left from a longer value are emptied.
            for (; request.Cookies[Name(i)] != null; i++)
                response.Cookies.Add(new HttpCookie(Name(i), "") { Expires = DateTime.Now.AddDays(-1), HttpOnly = true });
        }
    }
}
