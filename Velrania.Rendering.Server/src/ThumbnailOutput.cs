/*
 * Takes an uploaded image and stores it as a short-lived thumbnail. The posted file part becomes
 * the only entry in ImageData, named by the guid query value or a new GUID. The __LocalThumbnail
 * command makes Serve skip the cache lookup and CacheProcessResponse skip page caching.
 * ProcessResponse then caches the returned image for a minute and answers with XML giving its URI.
 */
using System;
using System.Web;
using System.Xml.Xsl;
using System.Xml.Linq;
using Velrania.Rendering.Common;
using Wellara.MultipartReader;

namespace Velrania.Rendering.Server
{
    public class ThumbnailOutput : DashboardOutput
    {
        private Cache cache;

        public override void ProcessRequest(HttpContext _context, Parameters _parameters)
        {
            context = _context;
            parameters = _parameters;

            InterDomainData _idd = ConstructInterDomainData(context, parameters);

            MultipartFormData formData = context.Request.FormDataParts();
            Byte[] b = formData["file"].Content;

            // An empty upload is rejected before any server is contacted.
            if(b.Length < 1)
            {
                _idd.Error = new Error("No file posted");
                ProcessResponse(_idd);
                return;
            }

            string[] strGuid = context.Request.QueryString.GetValues("guid");

            string xamlFileName;
            // A supplied guid must parse as a GUID, since it becomes the cache key name and part
            // of the image URI.
            if(strGuid != null && strGuid.Length > 0)
            {
                Guid parsedGuid;
                if (!Guid.TryParse(strGuid[0], out parsedGuid))
                {
                    _idd.Error = new Error("Invalid guid");
                    ProcessResponse(_idd);
                    return;
                }
                xamlFileName = strGuid[0];
            }
            else
            {
                xamlFileName = Guid.NewGuid().ToString();
            }
            _idd.ImageData.Add(new DashboardImage { Data = b, Name = xamlFileName });
            _idd.XamlFile = xamlFileName;
            _idd.Command = "__LocalThumbnail";

            try
            {
                Serve(parameters.width, parameters.height, parameters.xamlFile, _idd);
            }
            catch (Exception e)
            {
                _idd.Error = new Error(e);
                ProcessResponse(_idd);
                return;
            }
            Unload();
        }

        public override void ProcessResponse(InterDomainData idd)
        {
            cache = CacheFactory.GetCache();

            if (idd.Error != null)
            {
                WriteErrorResponse(context, idd.Error);
                return;
            }

            try
            {
                // Cache images for a minute
                DateTime cacheExpiry = DateTime.Now.AddMinutes(1);
                // The key name.png matches the vcache/name.png URI returned below; only this
                // larger image is named in the response.
                cache.Add(idd.XamlFile + ".png", idd.ImageData[0].Data, cacheExpiry);
                string imgUri = Utils.BASE_URI + "vcache/" + idd.XamlFile + ".png";

                // If a second, small image was produced, cache it as well.
                if (idd.ImageData.Count > 1)
                {
                    cache.Add(idd.XamlFile + "_sm.png", idd.ImageData[1].Data, cacheExpiry);
                }

                XElement rsp = new XElement("thumbnails",
                    new XAttribute("image", imgUri));

                WriteResponse(context, rsp.ToString(), "text/xml");
            }
            catch (Exception e)
            {
                WriteErrorResponse(context, new Error(e));
            }
        }
    }
}
