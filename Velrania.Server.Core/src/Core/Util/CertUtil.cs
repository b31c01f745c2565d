/*
 * Loads, lists, finds, adds and removes certificates in LocalMachine stores and creates
 * self-signed RSA certificates. Each store method opens its own X509Store, does one operation and
 * closes it, so no store state is shared between calls. New certificates are built with
 * BouncyCastle and passed through PKCS#12 bytes so that the returned X509Certificate2 carries its
 * private key.
 */
#region

using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Security;

using X509Name = Org.BouncyCastle.Asn1.X509.X509Name;

using Velrania.Server.Core.Extensions;

#endregion

namespace Velrania.Server.Core.Util
{
    public class CertUtil
    {
        #region Public Methods and Operators

        /// <summary>
        /// Reads Length bytes from the stream's current position, so the stream must be seekable
        /// and at its start to load the whole certificate; disposing the reader also closes the
        /// caller's stream.
        /// </summary>
        public static X509Certificate2 CreateCertificate(Stream stream, string password)
        {
            X509Certificate2 cert;

            using (var br = new BinaryReader(stream))
            {
                cert = password == null
                           ? new X509Certificate2(br.ReadBytes((int)br.BaseStream.Length))
                           : new X509Certificate2(br.ReadBytes((int)br.BaseStream.Length), password);
            }

            return cert;
        }

        /// <summary>
        /// Lists every certificate in the named LocalMachine store, opened read-only; they are copied
        /// out before Close, which empties the store's collection under Mono.
        /// </summary>
        public static IEnumerable<X509Certificate2> GetCertificatesFromStore(StoreName name)
        {
            IEnumerable<X509Certificate2> certs = null;
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);

            var list = store.Certificates;
            certs = list.Cast<X509Certificate2>().ToArray();

            store.Close();

            return certs;
        }


        /// <summary>
        /// Looks up a certificate by thumbprint and returns the first match, or null when none is
        /// found; validOnly false means expired or untrusted certificates are returned too.
        /// </summary>
        public static X509Certificate2 GetCertificateFromStore(string thumbprint, StoreName name)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var list = store.Certificates;

            X509Certificate2 cert = null;
            var col = list.Find(X509FindType.FindByThumbprint, thumbprint, false);

            if (col.Count > 0)
            {
                var en = col.GetEnumerator();
                en.MoveNext();
                cert = en.Current;
            }

            store.Close();

            return cert;
        }

        /// <summary>
        /// Opens the store ReadWrite, removes only the first certificate matching the thumbprint,
        /// and does nothing when there is no match.
        /// </summary>
        public static void RemoveCertificateFromStore(string thumbprint, StoreName name)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            var list = store.Certificates;

            X509Certificate2 cert = null;
            var col = list.Find(X509FindType.FindByThumbprint, thumbprint, false);

            if (col.Count > 0)
            {
                var en = col.GetEnumerator();
                en.MoveNext();
                cert = en.Current;
            }

            if (cert != null)
            {
                store.Remove(cert);
            }

            store.Close();
        }

        public static void AddCertificateToStore(X509Certificate2 cert, StoreName name)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
        }

        //Must return the server cert with the private key.
        public static X509Certificate2 GenerateCertificate(string cn, SecureString password, int bits = 2048)
        {
            //Generate a new RSA keypair for the given keylength
            var keyPairGenerator = new RsaKeyPairGenerator();
            // The key size comes from bits, which is 2048 unless given, and randomness comes from
            // the CryptoAPI generator.
            keyPairGenerator.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), bits));

            var keyPair = keyPairGenerator.GenerateKeyPair();

            //Generate the self signed certificate
            var certGenerator = new X509V3CertificateGenerator();
            var name = new X509Name("CN=" + cn);
            // The serial is a random 120-bit probable prime, so serials very likely differ between
            // calls.
            var serialNbr = BigInteger.ProbablePrime(120, new Random());
            certGenerator.SetSerialNumber(serialNbr);
            certGenerator.SetSubjectDN(name);
            // The issuer and subject names are the same, so the certificate is self-signed.
            certGenerator.SetIssuerDN(name);
            certGenerator.SetNotAfter(DateTime.MaxValue);
            // Validity starts seven days before now, so a machine whose clock is up to a week
            // behind still sees the certificate as valid; validity ends at DateTime.MaxValue.
            certGenerator.SetNotBefore(DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)));

            certGenerator.SetSignatureAlgorithm("SHA256withRSA");
            certGenerator.SetPublicKey(keyPair.Public);

            //The generated self signed certificate
            var cert = certGenerator.Generate(keyPair.Private);

            //we have to save it in a store to load it so that we can get the private key
            //to use it in the client auth header.
            var certStore = new Pkcs12Store();
            var certEntry = new X509CertificateEntry(cert);
            var subjectName = cert.SubjectDN.ToString();
            // The certificate and the key are stored under the subject DN as the alias, with the
            // certificate as the key's one-element chain.
            certStore.SetCertificateEntry(subjectName, certEntry);
            certStore.SetKeyEntry(
                subjectName, new AsymmetricKeyEntry(keyPair.Private), new[] { certEntry });

            //return the server cert with the issuer's private key
            X509Certificate2 serverCert = null;
            var ms = new MemoryStream();

            try
            {
                var plainPassword = password.ToUnsecureString();
                certStore.Save(ms, plainPassword.ToCharArray(), new SecureRandom());
                // Loading the PKCS#12 bytes back gives an X509Certificate2 that holds the private
                // key; MachineKeySet puts the key in the machine key store, Exportable allows it
                // to be exported again, and PersistKeySet keeps it after the object is released.
                serverCert = new X509Certificate2(
                    ms.ToArray(),
                    plainPassword,
                    X509KeyStorageFlags.MachineKeySet
                    | X509KeyStorageFlags.Exportable
                    | X509KeyStorageFlags.PersistKeySet);
            }
            finally
            {
                if (ms != null)
                {
                    ms.Dispose();
                }
            }

            return serverCert;
        }
        #endregion
    }
}
