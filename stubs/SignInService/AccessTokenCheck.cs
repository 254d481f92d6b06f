// The check of an access token that every receiving stand-in makes (SharePoint's CSOM stand-in, the EWS stand-in, the
// sign-in stand-in's Graph), as a Microsoft 365 service checks the bearer token it is sent: a JWT signed by the sign-in
// stand-in (stubs/SignInService), issued for the service's tenant, not expired, and for that service. This file is
// compiled into each receiving stub (a linked source file, C# 7.3); nothing else is needed beside System.Net.Http and
// System.Runtime.Serialization.
// The signing keys are found as a service finds them: in the authority's keys document,
// https://login.microsoftonline.com/<tenant id>/discovery/v2.0/keys, which the sign-in stand-in answers through the
// proxy the process uses (https_proxy); they are kept for the life of the process. The stand-in adds its own key.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace SignInStandIn
{
    internal static class AccessTokenCheck
    {
        internal const string Authority = "https://login.microsoftonline.com";

        static readonly Dictionary<string, RSAParameters> Keys = new Dictionary<string, RSAParameters>();
        static HttpClient _client;

        /// <summary>A signing key known without the keys document (the stand-in's own).</summary>
        internal static void AddKey(string keyId, RSAParameters key)
        {
            lock (Keys) Keys[keyId] = key;
        }

        /// <summary>
        /// Null when the token (or an Authorization header value "Bearer token") was issued by the stand-in for the tenant
        /// (its id) and an audience the service accepts, and has not expired; else the reason it is refused, as the
        /// service's 401 states it.
        /// </summary>
        internal static string Check(string token, string tenantId, Func<string, bool> audience)
        {
            if (token != null && token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) token = token.Substring(7).Trim();
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 3) return "Invalid JWT token. The token is not in JWS Compact Serialization format.";
            TokenHeader header;
            TokenClaims claims;
            try
            {
                header = Read<TokenHeader>(parts[0]);
                claims = Read<TokenClaims>(parts[1]);
            }
            catch (Exception)
            {
                return "Invalid JWT token. The token is malformed.";
            }
            RSAParameters key;
            if (header.Alg != "RS256" || !TryGetKey(header.Kid, tenantId, out key)) return "Invalid signature. The key '" + header.Kid + "' was not found.";
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(key);
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return "Invalid signature. The token's signature does not match.";
            }
            if (!string.Equals(claims.Tid, tenantId, StringComparison.OrdinalIgnoreCase)) return "Invalid issuer. The token was issued for the tenant '" + claims.Tid + "'.";
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (claims.Exp <= now)
                return string.Format("The access token has expired. It's valid from '{0:u}' and to '{1:u}'.", DateTimeOffset.FromUnixTimeSeconds(claims.Nbf).UtcDateTime, DateTimeOffset.FromUnixTimeSeconds(claims.Exp).UtcDateTime);
            if (audience != null && !audience(claims.Aud)) return "Invalid audience Uri '" + claims.Aud + "'.";
            return null;
        }

        static bool TryGetKey(string keyId, string tenantId, out RSAParameters key)
        {
            lock (Keys)
            {
                if (keyId != null && Keys.TryGetValue(keyId, out key)) return true;
            }
            try
            {
                if (_client == null) _client = new HttpClient();
                string json = _client.GetStringAsync(Authority + "/" + Uri.EscapeDataString(tenantId ?? "common") + "/discovery/v2.0/keys").Result;
                var document = (KeyDocument)new DataContractJsonSerializer(typeof(KeyDocument)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(json)));
                lock (Keys)
                {
                    foreach (var k in document.Keys ?? new List<Jwk>()) Keys[k.Kid] = new RSAParameters { Modulus = FromBase64Url(k.N), Exponent = FromBase64Url(k.E) };
                }
            }
            catch (Exception)
            {
                // the keys document cannot be had: no key is known
            }
            lock (Keys)
            {
                key = default(RSAParameters);
                return keyId != null && Keys.TryGetValue(keyId, out key);
            }
        }

        static T Read<T>(string part)
        {
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(new MemoryStream(FromBase64Url(part)));
        }

        internal static byte[] FromBase64Url(string value)
        {
            string s = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
        }

        [DataContract]
        internal sealed class TokenHeader
        {
            [DataMember(Name = "alg")] public string Alg;
            [DataMember(Name = "kid")] public string Kid;
        }

        [DataContract]
        internal sealed class TokenClaims
        {
            [DataMember(Name = "aud")] public string Aud;
            [DataMember(Name = "tid")] public string Tid;
            [DataMember(Name = "appid")] public string AppId;
            [DataMember(Name = "roles")] public string[] Roles;
            [DataMember(Name = "nbf")] public long Nbf;
            [DataMember(Name = "exp")] public long Exp;
        }

        [DataContract]
        sealed class KeyDocument
        {
            [DataMember(Name = "keys")] public List<Jwk> Keys;
        }

        [DataContract]
        sealed class Jwk
        {
            [DataMember(Name = "kid")] public string Kid;
            [DataMember(Name = "n")] public string N;
            [DataMember(Name = "e")] public string E;
        }
    }
}
