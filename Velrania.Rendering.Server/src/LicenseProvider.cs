/*
 * Answers license questions for one fixed product GUID. It uses tokens read from a .lic XML file
 * under the application's bin folder, decrypting and parsing the text of each token element into a
 * LicenseToken. The resulting list is cached in a static field on first use and shared by both
 * public methods.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Velrania.Rendering.Server
{
    public class LicenseProvider
    {
        private static readonly Guid ProductGuid = Guid.Parse("c0b666b5-0916-43ed-8b65-2d61e973ab83");
        private static LicenseTokens _tokens = null;

        private static LicenseTokens GetTokens()
        {
            // GetFileTokens never returns null, so the file is read at most once per AppDomain
            // even when it is absent or empty, and a file added later is not seen.
            if (_tokens == null)
            {
                _tokens = GetFileTokens();
            }
            return _tokens;
        }

        public static DateTime GetTrialExpirationDate()
        {
            LicenseTokens tokens = GetTokens();
            if (tokens != null)
            {
                // Takes the first trial token for the product, expired or not, so the returned end
                // date can lie in the past; with no trial token the result is MinValue.
                LicenseToken token = tokens.GetTrialToken(ProductGuid);
                if (token != null)
                {
                    return token.TrialEnd;
                }
            }
            return DateTime.MinValue;
        }

        public static bool IsLicensed(LicenseLevel level)
        {
            var licensed = false;
            try
            {
                var tokens = GetTokens();
                if (tokens.Count() > 0)
                {
                    var glevel = tokens.GetLicenseLevel(ProductGuid);
                    if ((level & glevel) > 0)
                    {
                        licensed = true;
                    }
                }
            }
            catch
            { }
            return licensed;
        }

        private static LicenseTokens GetFileTokens()
        {
            var tokens = new LicenseTokens();
            try
            {
                var licPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"bin\Velrania.Rendering.Server.lic"));
                if (File.Exists(licPath))
                {
                    using (var stream = File.OpenRead(licPath))
                    {
                        XDocument xd = XDocument.Load(stream);
                        XElement[] elements = xd.Root.Elements("token").ToArray();
                        // A token that fails to decrypt or parse throws here, and the catch below
                        // then returns only the tokens added before it.
                        Array.ForEach(elements, x => tokens.Add(new LicenseToken(x.Value)));
                    }
                }
            }
            catch (Exception)
            {
            }

            return tokens;
        }
    }
}
