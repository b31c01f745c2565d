/*
 * Checks core server rules through their public helpers: password hashing, the operation names
 * used in authorization, signed request parameters, connection secret encryption, licence checks
 * with the unlicensed defaults, crontab to Quartz conversion and command-line switch lookup. Each
 * test builds its own input inline and shares no state with the others, so they run in any order.
 */
using System;
using System.Linq;
using System.Text;
using Velrania.Server.Core;
using Velrania.Server.Core.Extensions;
using Velrania.Server.Core.Services;
using Velrania.Server.Core.Util;
using Xunit;

namespace Velrania.Server.Core.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void PasswordHashUsesPbkdf2AndSixteenByteSaltFallsBackToLegacySha()
        {
            var password = "s3cret!".ToSecureString();
            // The salt from CreateRandomSalt is expected to take HashPassword's non-legacy path,
            // so the SHA scheme must give a different hash for the same password and salt.
            var salt = CryptoUtil.CreateRandomSalt();

            var hash = CryptoUtil.HashPassword(password, salt);
            // A second, separately built secure string of the same text must hash the same, so the
            // hash depends on the characters and not on the SecureString instance.
            Assert.Equal(hash, CryptoUtil.HashPassword("s3cret!".ToSecureString(), salt));
            Assert.NotEqual(hash, CryptoUtil.HashPassword("s3cret?".ToSecureString(), salt));
            Assert.NotEqual(CryptoUtil.HashPasswordSHA(password, salt), hash);

            // 8 characters are 16 bytes in UTF-16: the legacy SHA1 scheme.
            Assert.Equal(CryptoUtil.HashPasswordSHA(password, "abcdefgh"), CryptoUtil.HashPassword(password, "abcdefgh"));
        }

        [Theory]
        [InlineData("AccessHub")]
        [InlineData("PublishDashboard")]
        public void ToAuthStringIsTheOperationNameTheScriptsCompare(string name)
        {
            // Enum is the common base of both operation types, so one variable can hold either;
            // ToAuthString must give back the member name unchanged.
            Enum op = name == "AccessHub" ? (Enum)Hub.Operation.AccessHub : DashboardGroup.Operation.PublishDashboard;
            Assert.Equal(name, op.ToAuthString());
        }

        // The check the core server's AuthenticationHandler applies to the "des" parameter.
        private static bool Verify(string parameter, string method, string uri, byte[] body, byte[] key)
        {
            // The parameter must have exactly three colon-separated parts: the signature hash,
            // then two values that go to CreateSignature in reverse order (parts[2] before
            // parts[1]); any other count is refused.
            var parts = parameter.SplitOnColon();
            if (parts.Length != 3) return false;
            // A null or empty body counts as an empty body hash rather than the hash of zero
            // bytes.
            var bodyhash = body != null && body.Length > 0 ? ApiUtil.GetBodyHash(body) : string.Empty;
            // The URI is lowercased before signing, so a change only in letter case would still
            // verify; the user/1 to user/2 change below alters the signature.
            var signature = ApiUtil.CreateSignature(method, uri.ToLowerInvariant(), parts[2], parts[1], bodyhash);
            return ApiUtil.HashSignature(signature, key) == parts[0];
        }

        [Fact]
        public void SignedRequestIsAcceptedAndTamperedOneRefused()
        {
            var key = Encoding.UTF8.GetBytes("instance-1");
            var uri = new Uri("http://localhost:8090/api/data/loadconnection?execid=user/1&id=dataconnection/3&dto=false");
            var body = Encoding.UTF8.GetBytes("{\"Name\":\"x\"}");

            // Each assertion below changes one of body, URI or key and expects refusal, after the
            // untouched request passes.
            var parameter = ApiUtil.CreateAuthorizationParameter("POST", uri, body, key);

            Assert.True(Verify(parameter, "POST", uri.ToString(), body, key));
            Assert.False(Verify(parameter, "POST", uri.ToString(), Encoding.UTF8.GetBytes("{\"Name\":\"y\"}"), key));
            Assert.False(Verify(parameter, "POST", uri.ToString().Replace("user/1", "user/2"), body, key));
            Assert.False(Verify(parameter, "POST", uri.ToString(), body, Encoding.UTF8.GetBytes("instance-2")));
        }

        [Fact]
        public void ConnectionSecretsEncryptAndDecrypt()
        {
            // A 32-byte key holding the values 1 to 32, passed as Base64 because Encrypt and
            // Decrypt take the key as a string.
            var key = Convert.ToBase64String(Enumerable.Range(1, 32).Select(x => (byte)x).ToArray());
            var secret = "Driver={PostgreSQL Unicode};Pwd=p@ss";

            var encrypted = CryptoUtil.Encrypt(secret, key);

            Assert.NotEqual(secret, encrypted);
            Assert.Equal(secret, CryptoUtil.Decrypt(encrypted, key));
        }

        [Fact]
        public void UnsignedLicenceIsRefusedAndUnlicensedAllowsFiveUsersAndGuests()
        {
            var json = Encoding.UTF8.GetBytes("{\"Customer\":\"Me\",\"Restrictions\":{\"Users\":1000}}");
            // Blob layout: a two-byte length of 128, then 128 bytes left unset, then the JSON at
            // offset 2 + 128 = 130; with nothing valid in that block, GetVerifiedLicense must
            // throw.
            var blob = new byte[2 + 128 + json.Length];
            BitConverter.GetBytes((ushort)128).CopyTo(blob, 0);
            json.CopyTo(blob, 130);

            Assert.ThrowsAny<Exception>(() => LicenseUtil.GetVerifiedLicense(Convert.ToBase64String(blob)));

            object users, guest;
            // The unlicensed rules allow 5 users and guest access, regardless of the 1000 users
            // the refused blob asked for.
            Assert.True(LicenseUtil.TryGetRestiction(LicenseUtil.Unlicensed, "Users", out users));
            Assert.True(LicenseUtil.TryGetRestiction(LicenseUtil.Unlicensed, "GuestAccess", out guest));
            Assert.Equal(5, users);
            Assert.Equal(true, guest);
        }

        [Fact]
        public void UnlicensedInstanceAdmitsGuestsAndRequiresAUsername()
        {
            // Both constructor arguments are null, so the service has no licence to apply and the
            // test expects the unlicensed rules.
            var license = new LicenseService(null, null);

            license.EnforceRestrictions(LicenseRestrictedActions.AuthorizeGuest, "guest");
            // Adding a registered user without a username must throw ArgumentException, while a
            // guest with a name passes.
            Assert.Throws<ArgumentException>(() => license.EnforceRestrictions(LicenseRestrictedActions.AddRegisteredUser));
        }

        [Theory]
        [InlineData("*/15 * * * *", "0 */15 * ? * *")]
        [InlineData("0 6 * * 1", "0 0 6 ? * 1")]
        [InlineData("0 6 1 * ?", "0 0 6 1 * ?")]
        [InlineData("0 2 15 * *", "0 0 2 15 * ?")]
        public void CrontabConvertsToQuartzForm(string crontab, string quartz)
        {
            // Quartz adds a leading seconds field of 0 and needs one of day-of-month or
            // day-of-week to be '?': "0 6 * * 1" becomes "0 0 6 ? * 1", while "0 2 15 * *" keeps
            // 15 and gets '?' as day-of-week.
            Assert.Equal(quartz, CrontabUtil.ConvertCronTabToQuartzCronTab(crontab));
        }

        [Fact]
        public void ArgumentsMatchTheWholeSwitchName()
        {
            // "/dataport" is a prefix of "/dataport_restrict=false", which comes first; expecting
            // "9000" proves matching uses the whole switch name up to '='.
            var args = new[] { "/console", "/dataport_restrict=false", "/dataport=9000" };

            Assert.Equal("9000", args.GetArgValue<string>("/dataport"));
            Assert.Equal("false", args.GetArgValue<string>("/dataport_restrict"));
            // A switch without a value reads as true for bool, and an absent switch as false.
            Assert.True(args.GetArgValue<bool>("/console"));
            Assert.False(args.GetArgValue<bool>("/shutdown"));
        }
    }
}
