/*
 * Checks and reads signed licenses. GetVerifiedLicense decodes a Base64 blob into a
 * length-prefixed signature and a JSON payload, verifies the signature against the public key of
 * the certificate built in GetCert, and only then deserializes the payload into a License.
 * Unlicensed supplies a fixed restriction set, and TryGetRestiction looks up one restriction by
 * name.
 */
using Velrania.Server.Core.Attributes;
using Raven.Abstractions.Extensions;
using Raven.Imports.Newtonsoft.Json;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Velrania.Server.Core.Util
{
    public class LicenseUtil
    {
        public static License Unlicensed
        {
            get
            {
                // A fresh object is built on each read, so a caller may change it without
                // affecting later reads; it allows 5 users and guest access.
                return new License()
                {
                    Customer = "Unlicensed",
                    Restrictions = 
                    {
                        {"Users", 5},
                        {"GuestAccess", true}
                    }
                };
            }
        }

        /// <summary>
        /// Get the application certificate for license verification
        /// </summary>
        /// <returns></returns>
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 GetCert()
        {
            var certificateString = @"-----BEGIN CERTIFICATE-----
                           MIIC6DCCAlGgAwIBAgIJALv5kJs2SDBjMA0GCSqGSIb3DQEBBQUAMIGLMRgwFgYD
                           VQQDDA9saWMuZGF0YXplbi5jb20xCzAJBgNVBAYTAkNBMRAwDgYDVQQIDAdUb3Jv
                           bnRvMRAwDgYDVQQHDAdPbnRhcmlvMRAwDgYDVQQKDAdEYXRhemVuMQswCQYDVQQL
                           DAJJVDEfMB0GCSqGSIb3DQEJARYQbGljQGRhdHphemVuLmNvbTAgFw0xNDEwMTUx
                           NTQ3MDBaGA85OTk5MTAxNTE1NDcwMFowgYsxGDAWBgNVBAMMD2xpYy5kYXRhemVu
                           LmNvbTELMAkGA1UEBhMCQ0ExEDAOBgNVBAgMB1Rvcm9udG8xEDAOBgNVBAcMB09u
                           dGFyaW8xEDAOBgNVBAoMB0RhdGF6ZW4xCzAJBgNVBAsMAklUMR8wHQYJKoZIhvcN
                           AQkBFhBsaWNAZGF0emF6ZW4uY29tMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKB
                           gQDCdR+HNEjKbESMZfQRvrqDzTVwwYBB/JcVniE33z2JbfPHFFyE3KImK00J4NGP
                           /OzmebL9PD47aWvBSYvF/LD6q5bRKdZzxvCk8P/ZKeArLrV6Nl6mrJ/elrezN2gz
                           rH1vUpgCgJHdFNRwPoNeODgqxn/otPMQK5pDgW+heV/EkQIDAQABo1AwTjAdBgNV
                           HQ4EFgQULsKhX4vWm2vdnzVxoltvGEktDJwwHwYDVR0jBBgwFoAULsKhX4vWm2vd
                           nzVxoltvGEktDJwwDAYDVR0TBAUwAwEB/zANBgkqhkiG9w0BAQUFAAOBgQAopPji
                           SB/6TXYR94+sArPxgTNEtxizL4/AwRTMdDT0smdpSUYt0Tucvd4hniudDkapNKVb
                           n+DGB0vCgsfPUUr2T4Bx8egWWEzv4Gj61shJBRjcSYO8aGYzGh4/2D1hNBZK2QO2
                           9al///6+GBRjlqVGZzXTrpe2xfk78U3bSsXL2A==
                           -----END CERTIFICATE-----";

            // The PEM text is ASCII, so its bytes are passed to X509Certificate2 as they are.
            var encoding = new System.Text.ASCIIEncoding();
            var buffer = encoding.GetBytes(certificateString);
            return new System.Security.Cryptography.X509Certificates.X509Certificate2(buffer);
        }

        [ImplementsCryptography("SHA1Managed")]
        [ImplementsCryptography("RSACryptoServiceProvider")]
        public static bool VerifyLicenseSignature(byte[] license, byte[] signature, X509Certificate2 cert)
        {
            using (SHA1Managed sha = new SHA1Managed())
            {
                // The cast requires an RSA key in the certificate; any other key type throws
                // InvalidCastException.
                var csp = (RSACryptoServiceProvider)cert.PublicKey.Key;
                var digest = sha.ComputeHash(license);
                // Returns false rather than throwing when the signature was made with another key
                // or over other bytes; the OID tells VerifyHash which hash produced the digest.
                return csp.VerifyHash(digest, CryptoConfig.MapNameToOID("SHA1"), signature);
            }
        }

        /// <summary>
        /// Verify the license signature and parse the license
        /// </summary>
        /// <param name="license"></param>
        public static License GetVerifiedLicense(string license)
        {
            byte[] data = null, signature = null;

            // Blob layout: a 2-byte little-endian signature length, the signature, then the UTF-8
            // JSON payload filling the rest; a non-Base64 string throws FormatException here.
            byte[] bin = Convert.FromBase64String(license);

            using (MemoryStream ms = new MemoryStream(bin))
            using (BinaryReader reader = new BinaryReader(ms))
            {
                UInt16 signaturesize = reader.ReadUInt16();
                signature = reader.ReadBytes(signaturesize);
                // The payload length is the total minus the signature and its 2-byte prefix; for
                // example, a 300-byte blob with a 128-byte signature leaves 300 - 130 = 170
                // payload bytes.
                data = reader.ReadBytes(bin.Length - (signature.Length + 2));
            }

            var cert = GetCert();
            var valid = VerifyLicenseSignature(data, signature, cert);
            if (!valid)
            {
                // Verification comes before parsing, so payloads that fail the check are never
                // deserialized.
                throw new ApplicationException("Signature verification failure.");
            }

            string jsonlicense = Encoding.UTF8.GetString(data);
            License license_obj = null;
            // parse the json to ensure it is the expected one
            try
            {
                license_obj = JsonConvert.DeserializeObject<License>(jsonlicense);

            }
            catch
            {
                // Any JSON error is reported only as this message, and the inner exception is not
                // kept.
                throw new ApplicationException("Cannot parse license.");
            }

            return license_obj;
        }

        public static bool TryGetRestiction<T>(License license, string restriction, out T result)
        {
            object value;
            // A missing name returns false; a stored value of another type makes the cast throw
            // InvalidCastException.
            if (license.Restrictions.TryGetValue(restriction, out value))
            {
                result = (T)value;
                return true;
            }
            result = default(T);
            return false;
        }
    }
}
