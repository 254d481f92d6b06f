// The sign-in endpoints of the stand-in for login.microsoftonline.com that MSAL, Azure.Identity, the project's own
// token request (v1) and the stand-in modules call:
//   GET  /common/discovery/instance                         instance discovery
//   GET  /{tenant}[/v2.0]/.well-known/openid-configuration  the tenant's OpenID configuration
//   GET  /{tenant}/discovery[/v2.0]/keys                    the keys that sign the access tokens
//   POST /{tenant}/oauth2/v2.0/token (scope) and /{tenant}/oauth2/token (resource): client credentials with a
//        certificate assertion (client_assertion_type urn:ietf:params:oauth:client-assertion-type:jwt-bearer)
//   GET  /{tenant}[/v2.0]/adminconsent?client_id=...        an administrator grants the application's API permissions
// A token request is checked as the service checks it: the tenant (its id, a domain, <tenantName>.onmicrosoft.com), the
// application in it, the assertion (for that application and this token endpoint, in its time range) signed (RS256 or
// PS256) by a certificate registered for the application (x5t or x5t#S256), and the resource (Graph, Exchange Online,
// Azure AD Graph, the tenant's SharePoint hosts). The access token is a JWT signed by the stand-in: aud the resource, tid the tenant id,
// appid, roles (the application's granted roles on the resource), nbf/exp (one hour). Refusals are the service's error
// JSON with its AADSTS code and status (400 or 401).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace SignInService
{
    public static class Login
    {
        public const string Host = "login.microsoftonline.com";
        const string Origin = "https://" + Host;
        const int Lifetime = 3599;

        public static Authority Authority;

        static readonly (string Prefix, string AppId)[] Resources =
        {
            ("https://graph.microsoft.com", "00000003-0000-0000-c000-000000000000"),
            ("https://outlook.office365.com", "00000002-0000-0ff1-ce00-000000000000"),
            ("https://outlook.office.com", "00000002-0000-0ff1-ce00-000000000000"),
            ("https://graph.windows.net", "00000002-0000-0000-c000-000000000000"),
        };

        public static Response Answer(Request request)
        {
            string[] path = request.Path.Trim('/').Split('/');
            string tenantName = path[0];
            string rest = string.Join("/", path.Skip(1));
            if (rest == "discovery/instance")
            {
                string authorize = request.Query.TryGetValue("authorization_endpoint", out string a) ? a : Origin + "/common/oauth2/v2.0/authorize";
                string tenantOf = new Uri(authorize).AbsolutePath.Trim('/').Split('/')[0];
                return Response.Json(200, new JsonObject
                {
                    ["tenant_discovery_endpoint"] = Origin + "/" + tenantOf + "/v2.0/.well-known/openid-configuration",
                    ["api-version"] = "1.1",
                    ["metadata"] = new JsonArray(new JsonObject
                    {
                        ["preferred_network"] = Host,
                        ["preferred_cache"] = "login.windows.net",
                        ["aliases"] = new JsonArray(Host, "login.windows.net", "login.microsoft.com", "sts.windows.net"),
                    }),
                });
            }
            Tenant tenant = Tenant.Read();
            bool common = tenantName == "common" || tenantName == "organizations";
            if (!common && !tenant.IsNamed(tenantName)) return Error(400, "invalid_request", 90002, string.Format("Tenant '{0}' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud. Check with your subscription administrator, this may happen if there are no active subscriptions for the tenant.", tenantName));
            string id = common ? tenantName : tenant.Id;
            switch (rest)
            {
                case "v2.0/.well-known/openid-configuration":
                case ".well-known/openid-configuration":
                    string v2 = rest.StartsWith("v2.0") ? "v2.0/" : string.Empty;
                    return Response.Json(200, new JsonObject
                    {
                        ["token_endpoint"] = Origin + "/" + id + "/oauth2/" + v2 + "token",
                        ["authorization_endpoint"] = Origin + "/" + id + "/oauth2/" + v2 + "authorize",
                        ["jwks_uri"] = Origin + "/" + id + "/discovery/" + v2 + "keys",
                        ["issuer"] = v2.Length > 0 ? Origin + "/" + id + "/v2.0" : "https://sts.windows.net/" + id + "/",
                        ["token_endpoint_auth_methods_supported"] = new JsonArray("client_secret_post", "private_key_jwt", "client_secret_basic"),
                        ["response_types_supported"] = new JsonArray("code", "id_token", "code id_token", "id_token token"),
                        ["id_token_signing_alg_values_supported"] = new JsonArray("RS256"),
                        ["tenant_region_scope"] = "NA",
                        ["cloud_instance_name"] = "microsoftonline.com",
                    });
                case "discovery/v2.0/keys":
                case "discovery/keys":
                    RSAParameters key = Authority.Signing.GetRSAPublicKey().ExportParameters(false);
                    return Response.Json(200, new JsonObject
                    {
                        ["keys"] = new JsonArray(new JsonObject
                        {
                            ["kty"] = "RSA",
                            ["use"] = "sig",
                            ["kid"] = Authority.KeyId,
                            ["x5t"] = Authority.KeyId,
                            ["n"] = Authority.Base64Url(key.Modulus),
                            ["e"] = Authority.Base64Url(key.Exponent),
                            ["x5c"] = new JsonArray(Convert.ToBase64String(Authority.Signing.RawData)),
                        }),
                    });
                case "oauth2/v2.0/token":
                case "oauth2/token":
                    if (request.Method != "POST") return Error(400, "invalid_request", 900561, "The endpoint only accepts POST requests. Received a " + request.Method + " request.");
                    if (common) break;
                    return Token(tenant, tenantName, Request.Form(request.Body), rest == "oauth2/token");
                case "adminconsent":
                case "v2.0/adminconsent":
                    if (common) break;
                    return Consent(tenantName, request.Query);
            }
            return new Response { Status = 404, ContentType = "text/plain", Body = string.Empty };
        }

        static Response Token(Tenant tenant, string tenantName, Dictionary<string, string> form, bool v1)
        {
            form.TryGetValue("grant_type", out string grant);
            if (grant != "client_credentials") return Error(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type '" + grant + "'.");
            form.TryGetValue("client_id", out string clientId);
            form.TryGetValue("client_assertion", out string assertion);
            string[] parts = (assertion ?? string.Empty).Split('.');
            JsonObject header = null, claims = null;
            if (parts.Length == 3)
            {
                try
                {
                    header = JsonNode.Parse(Base64UrlBytes(parts[0])).AsObject();
                    claims = JsonNode.Parse(Base64UrlBytes(parts[1])).AsObject();
                }
                catch (Exception)
                {
                    return Error(400, "invalid_request", 50027, "JWT token is invalid or malformed.");
                }
                clientId = clientId ?? (string)claims["iss"];
            }
            JsonObject application = tenant.Application(clientId);
            if (application == null || application["certificates"] == null)
                return Error(400, "unauthorized_client", 700016, string.Format("Application with identifier '{0}' was not found in the directory '{1}'. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You may have sent your authentication request to the wrong tenant.", clientId, tenantName));
            if (header == null || form.GetValueOrDefault("client_assertion_type") != "urn:ietf:params:oauth:client-assertion-type:jwt-bearer")
                return Error(401, "invalid_client", 7000216, "'client_assertion', 'client_secret' or 'request' is required for the 'client_credentials' grant type.");
            if ((string)claims["iss"] != clientId || (string)claims["sub"] != clientId)
                return Error(400, "invalid_client", 700021, "Client assertion application identifier doesn't match 'client_id' parameter.");
            string audience = (string)claims["aud"] ?? string.Empty;
            string[] audiencePath = audience.StartsWith(Origin + "/") ? audience.Substring(Origin.Length + 1).Split('/') : new string[0];
            if (audiencePath.Length < 3 || !tenant.IsNamed(audiencePath[0]) || audiencePath[1] != "oauth2")
                return Error(400, "invalid_client", 700019, "Application ID '" + clientId + "' cannot be used or is not authorized: the assertion's audience '" + audience + "' is not this token endpoint.");
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (Seconds(claims["exp"]) <= now - 300 || Seconds(claims["nbf"]) > now + 300)
                return Error(400, "invalid_client", 700024, "Client assertion is not within its valid time range.");

            bool sha256 = header["x5t#S256"] != null;
            byte[] thumbprint = Base64UrlBytes((string)(header["x5t#S256"] ?? header["x5t"] ?? string.Empty));
            X509Certificate2 certificate = (application["certificates"] as JsonArray).OfType<JsonObject>()
                .Select(c => X509CertificateLoader.LoadCertificate(Convert.FromBase64String((string)c["data"])))
                .FirstOrDefault(c => (sha256 ? c.GetCertHash(HashAlgorithmName.SHA256) : c.GetCertHash()).SequenceEqual(thumbprint));
            string keyName = Convert.ToHexString(thumbprint);
            if (certificate == null)
                return Error(401, "invalid_client", 700027, string.Format("Client assertion contains an invalid signature. [Reason - The key was not found., Thumbprint of key used by client: '{0}', Please visit the Azure Portal, Graph Explorer or directly use MS Graph to see configured keys for app Id '{1}'.]", keyName, clientId));
            using (RSA rsa = certificate.GetRSAPublicKey())
            {
                RSASignaturePadding padding = (string)header["alg"] == "PS256" ? RSASignaturePadding.Pss : RSASignaturePadding.Pkcs1;
                if (!rsa.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64UrlBytes(parts[2]), HashAlgorithmName.SHA256, padding))
                    return Error(401, "invalid_client", 700027, string.Format("Client assertion contains an invalid signature. [Reason - The provided signature value did not match the expected signature value., Thumbprint of key used by client: '{0}', Found key 'Start=..., End=...']", keyName));
            }

            string resource = v1 ? form.GetValueOrDefault("resource") : (form.GetValueOrDefault("scope") ?? string.Empty).Split(' ').FirstOrDefault(s => s.EndsWith("/.default"));
            resource = resource?.EndsWith("/.default") == true ? resource.Substring(0, resource.Length - "/.default".Length) : resource;
            string resourceAppId = ResourceApplication(tenant, resource);
            if (resourceAppId == null)
                return Error(400, "invalid_resource", 500011, string.Format("The resource principal named {0} was not found in the tenant named {1}. This can happen if the application has not been installed by the administrator of the tenant or consented to by any user in the tenant. You might have sent your authentication request to the wrong tenant.", resource, tenantName));

            var token = new JsonObject
            {
                ["aud"] = resource,
                ["iss"] = "https://sts.windows.net/" + tenant.Id + "/",
                ["iat"] = now,
                ["nbf"] = now,
                ["exp"] = now + Lifetime,
                ["appid"] = clientId,
                ["appidacr"] = "2",
                ["idtyp"] = "app",
                ["oid"] = (string)application["servicePrincipal"]?["id"],
                ["sub"] = (string)application["servicePrincipal"]?["id"],
                ["roles"] = new JsonArray(tenant.GrantedRoles(application, resourceAppId).Select(r => (JsonNode)r).ToArray()),
                ["tid"] = tenant.Id,
                ["ver"] = "1.0",
            };
            string accessToken = Sign(token);
            var answer = new JsonObject { ["token_type"] = "Bearer" };
            if (v1)
            {
                answer["expires_in"] = Lifetime.ToString();
                answer["ext_expires_in"] = Lifetime.ToString();
                answer["expires_on"] = (now + Lifetime).ToString();
                answer["not_before"] = now.ToString();
                answer["resource"] = resource;
            }
            else
            {
                answer["expires_in"] = Lifetime;
                answer["ext_expires_in"] = Lifetime;
            }
            answer["access_token"] = accessToken;
            return Response.Json(200, answer);
        }

        /// <summary>The application id of a resource: Graph, Exchange Online, Azure AD Graph, or one of the tenant's SharePoint hosts.</summary>
        static string ResourceApplication(Tenant tenant, string resource)
        {
            if (string.IsNullOrEmpty(resource)) return null;
            string trimmed = resource.TrimEnd('/');
            foreach (var known in Resources)
            {
                if (string.Equals(trimmed, known.Prefix, StringComparison.OrdinalIgnoreCase)) return known.AppId;
            }
            foreach (string suffix in new[] { "", "-my", "-admin" })
            {
                if (string.Equals(trimmed, "https://" + tenant.Name + suffix + ".sharepoint.com", StringComparison.OrdinalIgnoreCase)) return "00000003-0000-0ff1-ce00-000000000000";
            }
            return null;
        }

        static Response Consent(string tenantName, Dictionary<string, string> query)
        {
            string clientId = query.GetValueOrDefault("client_id");
            bool found = false;
            Tenant.Change(t =>
            {
                JsonObject application = t.Application(clientId);
                if (application == null || application["certificates"] == null) return;
                application["consentGranted"] = true;
                found = true;
            });
            if (!found)
                return Error(400, "unauthorized_client", 700016, string.Format("Application with identifier '{0}' was not found in the directory '{1}'.", clientId, tenantName));
            if (query.TryGetValue("redirect_uri", out string redirect))
                return new Response { Status = 302, ContentType = "text/plain", Body = string.Empty, Location = redirect + (redirect.Contains('?') ? "&" : "?") + "admin_consent=True&tenant=" + Uri.EscapeDataString(tenantName) };
            return new Response { Status = 200, ContentType = "text/plain; charset=utf-8", Body = "The permissions of application " + clientId + " were granted for the tenant " + tenantName + ".\n" };
        }

        static string Sign(JsonObject claims)
        {
            var header = new JsonObject { ["typ"] = "JWT", ["alg"] = "RS256", ["x5t"] = Authority.KeyId, ["kid"] = Authority.KeyId };
            string unsigned = Authority.Base64Url(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." + Authority.Base64Url(Encoding.UTF8.GetBytes(claims.ToJsonString()));
            using (RSA rsa = Authority.Signing.GetRSAPrivateKey())
            {
                return unsigned + "." + Authority.Base64Url(rsa.SignData(Encoding.ASCII.GetBytes(unsigned), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
            }
        }

        /// <summary>A time claim, a number or (as some clients write it) a string of one.</summary>
        static long? Seconds(JsonNode claim)
        {
            if (claim == null) return null;
            return claim.GetValueKind() == System.Text.Json.JsonValueKind.String ? long.Parse((string)claim) : (long)claim;
        }

        static byte[] Base64UrlBytes(string base64Url)
        {
            return SignInStandIn.AccessTokenCheck.FromBase64Url(base64Url);
        }

        /// <summary>The service's error answer: error, error_description starting with the AADSTS code, error_codes, trace ids.</summary>
        public static Response Error(int status, string error, int code, string description)
        {
            string trace = Guid.NewGuid().ToString(), correlation = Guid.NewGuid().ToString();
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z";
            return Response.Json(status, new JsonObject
            {
                ["error"] = error,
                ["error_description"] = string.Format("AADSTS{0}: {1} Trace ID: {2} Correlation ID: {3} Timestamp: {4}", code, description, trace, correlation, timestamp),
                ["error_codes"] = new JsonArray(code),
                ["timestamp"] = timestamp,
                ["trace_id"] = trace,
                ["correlation_id"] = correlation,
                ["error_uri"] = Origin + "/error?code=" + code,
            });
        }
    }
}
