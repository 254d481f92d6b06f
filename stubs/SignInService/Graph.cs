// The Microsoft Graph v1.0 requests the project sends (through the Graph stand-in client, stubs/Microsoft.Graph, and its
// own HttpClient calls), answered from tenant.json: domains, organization, subscribedSkus, users and their
// licenseDetails, groups and their members, directory/deletedItems and their restore, servicePrincipals and their
// appRoleAssignments (read and added). Every request needs a bearer token that the sign-in stand-in issued for the
// tenant and for Graph (AccessTokenCheck), else 401 InvalidAuthenticationToken. Collections answer pages of $top
// objects (100 when not given) with @odata.nextLink; $filter takes `property eq 'value'`. Errors are Graph's
// {"error":{"code","message"}} with its status.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SignInService
{
    public static class Graph
    {
        public const string Host = "graph.microsoft.com";
        const string Root = "https://" + Host + "/v1.0/";
        static readonly Regex EqualsFilter = new Regex(@"^\s*(\w+)\s+eq\s+'((?:[^']|'')*)'\s*$");

        public static Response Answer(Request request)
        {
            Tenant tenant = Tenant.Read();
            request.Headers.TryGetValue("Authorization", out string authorization);
            if (string.IsNullOrEmpty(authorization)) return Error(401, "InvalidAuthenticationToken", "Access token is empty.");
            string refused = SignInStandIn.AccessTokenCheck.Check(authorization, tenant.Id,
                aud => aud != null && (aud.TrimEnd('/') == "https://" + Host || aud == "00000003-0000-0000-c000-000000000000"));
            if (refused != null) return Error(401, "InvalidAuthenticationToken", "Access token validation failure. " + refused);

            string path = request.Path.Trim('/');
            if (!path.StartsWith("v1.0/")) return Error(400, "BadRequest", "Invalid version.");
            string[] s = path.Substring(5).Split('/');
            int at = s[0] == "directory" ? 2 : 1;
            string id = s.Length > at ? s[at] : null;
            string entity = string.Join("/", s.Select((segment, i) => i == at ? "*" : segment));
            bool get = request.Method == "GET", post = request.Method == "POST";
            switch (entity)
            {
                case "domains" when get:
                    return Collection(request, "domains", tenant.List("domains").Select(d => new JsonObject
                    {
                        ["id"] = (string)d["name"],
                        ["isDefault"] = (bool?)d["isDefault"] == true,
                        ["isInitial"] = (bool?)d["isInitial"] == true,
                        ["isVerified"] = true,
                        ["authenticationType"] = "Managed",
                    }));
                case "organization" when get:
                    return Collection(request, "organization", new[] { new JsonObject { ["id"] = tenant.Id, ["displayName"] = tenant.Name } });
                case "subscribedSkus" when get:
                    return Collection(request, "subscribedSkus", tenant.List("skus").Select(k => Sku(tenant, k, tenant.Id + "_" + k["skuId"])));
                case "users" when get:
                    return Collection(request, "users", tenant.List("users").Select(User));
                case "users/*" when get:
                    JsonObject user = FindUser(tenant, id);
                    return user == null ? NotFound(id) : Response.Json(200, User(user));
                case "users/*/licenseDetails" when get:
                    JsonObject licensed = FindUser(tenant, id);
                    if (licensed == null) return NotFound(id);
                    return Collection(request, "users('" + id + "')/licenseDetails", (licensed["licenses"] as JsonArray ?? new JsonArray())
                        .Select(l => tenant.List("skus").FirstOrDefault(k => (string)k["skuPartNumber"] == (string)l)).Where(k => k != null)
                        .Select(k => Sku(tenant, k, Tenant.DerivedId("license:" + licensed["id"] + ":" + k["skuId"]).ToString())));
                case "groups" when get:
                    return Collection(request, "groups", tenant.List("groups").Where(g => (bool?)g["deleted"] != true).Select(Group));
                case "groups/*" when get:
                    JsonObject group = FindGroup(tenant, id, false);
                    return group == null ? NotFound(id) : Response.Json(200, Group(group));
                case "groups/*/members" when get:
                    JsonObject parent = FindGroup(tenant, id, false);
                    if (parent == null) return NotFound(id);
                    return Collection(request, "directoryObjects", (parent["members"] as JsonArray ?? new JsonArray()).Select(m => (string)m)
                        .Select(m => FindUser(tenant, m) is JsonObject u ? User(u) : FindGroup(tenant, m, false) is JsonObject g ? Group(g) : null).Where(o => o != null));
                case "directory/deletedItems/*" when get:
                    JsonObject deleted = FindGroup(tenant, id, true);
                    return deleted == null ? NotFound(id) : Response.Json(200, Group(deleted));
                case "directory/deletedItems/*/restore" when post:
                    JsonObject restored = null;
                    Tenant.Change(t =>
                    {
                        restored = FindGroup(t, id, true);
                        if (restored != null) restored["deleted"] = false;
                    });
                    return restored == null ? NotFound(id) : Response.Json(200, Group(restored));
                case "servicePrincipals" when get:
                    return Collection(request, "servicePrincipals", tenant.List("applications").Where(a => a["servicePrincipal"] != null).Select(ServicePrincipal));
                case "servicePrincipals/*" when get:
                    JsonObject principal = tenant.ApplicationOfServicePrincipal(id);
                    return principal == null ? NotFound(id) : Response.Json(200, ServicePrincipal(principal));
                case "servicePrincipals/*/appRoleAssignments" when get:
                    JsonObject assigned = tenant.ApplicationOfServicePrincipal(id);
                    if (assigned == null) return NotFound(id);
                    return Collection(request, "servicePrincipals('" + id + "')/appRoleAssignments", tenant.AppRoleAssignments(assigned).Select(a => Assignment(tenant, assigned, a)));
                case "servicePrincipals/*/appRoleAssignments" when post:
                    return AddAssignment(id, JsonNode.Parse(request.Body) as JsonObject ?? new JsonObject());
            }
            return Error(400, "BadRequest", "Resource not found for the segment '" + s[0] + "'.");
        }

        static Response AddAssignment(string principalId, JsonObject body)
        {
            Response answer = null;
            Tenant.Change(t =>
            {
                JsonObject application = t.ApplicationOfServicePrincipal(principalId);
                JsonObject resource = t.ApplicationOfServicePrincipal((string)body["resourceId"]);
                JsonObject role = (resource?["appRoles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .FirstOrDefault(r => string.Equals((string)r["id"], (string)body["appRoleId"], StringComparison.OrdinalIgnoreCase));
                if (application == null)
                {
                    answer = NotFound(principalId);
                    return;
                }
                if (!string.Equals((string)body["principalId"], principalId, StringComparison.OrdinalIgnoreCase) || role == null)
                {
                    answer = Error(400, "Request_BadRequest", "Permission being assigned was not found on application '" + body["resourceId"] + "'.");
                    return;
                }
                string resourceId = (string)resource["servicePrincipal"]["id"];
                if (t.AppRoleAssignments(application).Any(a => (string)a["appRoleId"] == (string)role["id"] && (string)a["resourceId"] == resourceId))
                {
                    answer = Error(400, "Request_BadRequest", "Permission being assigned already exists on the object");
                    return;
                }
                JsonObject servicePrincipal = application["servicePrincipal"].AsObject();
                if (servicePrincipal["appRoleAssignments"] == null) servicePrincipal["appRoleAssignments"] = new JsonArray();
                var assignment = new JsonObject
                {
                    ["id"] = Guid.NewGuid().ToString(),
                    ["appRoleId"] = (string)role["id"],
                    ["resourceId"] = resourceId,
                    ["createdDateTime"] = DateTime.UtcNow.ToString("o"),
                };
                servicePrincipal["appRoleAssignments"].AsArray().Add(assignment);
                answer = Response.Json(201, Assignment(t, application, assignment));
            });
            return answer;
        }

        static JsonObject Assignment(Tenant tenant, JsonObject application, JsonObject assignment)
        {
            return new JsonObject
            {
                ["id"] = (string)assignment["id"],
                ["appRoleId"] = (string)assignment["appRoleId"],
                ["createdDateTime"] = (string)assignment["createdDateTime"],
                ["principalDisplayName"] = (string)application["displayName"],
                ["principalId"] = (string)application["servicePrincipal"]["id"],
                ["principalType"] = "ServicePrincipal",
                ["resourceDisplayName"] = (string)tenant.ApplicationOfServicePrincipal((string)assignment["resourceId"])?["displayName"],
                ["resourceId"] = (string)assignment["resourceId"],
            };
        }

        static JsonObject ServicePrincipal(JsonObject application)
        {
            return new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.servicePrincipal",
                ["id"] = (string)application["servicePrincipal"]["id"],
                ["appId"] = (string)application["appId"],
                ["displayName"] = (string)application["displayName"],
                ["accountEnabled"] = true,
                ["servicePrincipalType"] = "Application",
                ["appRoles"] = new JsonArray((application["appRoles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(r => (JsonNode)new JsonObject
                {
                    ["allowedMemberTypes"] = new JsonArray("Application"),
                    ["description"] = (string)(r["description"] ?? r["displayName"]),
                    ["displayName"] = (string)r["displayName"],
                    ["id"] = (string)r["id"],
                    ["isEnabled"] = true,
                    ["value"] = (string)r["value"],
                }).ToArray()),
            };
        }

        static JsonObject User(JsonObject u)
        {
            return new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.user",
                ["id"] = (string)u["id"],
                ["displayName"] = (string)u["displayName"],
                ["mail"] = (string)u["mail"],
                ["userPrincipalName"] = (string)u["userPrincipalName"],
                ["accountEnabled"] = (bool?)u["enabled"] != false,
            };
        }

        static JsonObject Group(JsonObject g)
        {
            return new JsonObject
            {
                ["@odata.type"] = "#microsoft.graph.group",
                ["id"] = (string)g["id"],
                ["displayName"] = (string)g["displayName"],
                ["mail"] = (string)g["mail"],
                ["groupTypes"] = new JsonArray((g["groupTypes"] as JsonArray ?? new JsonArray()).Select(t => (JsonNode)(string)t).ToArray()),
                ["securityEnabled"] = (bool?)g["securityEnabled"] == true,
                ["mailEnabled"] = (bool?)g["mailEnabled"] == true,
                ["deletedDateTime"] = (bool?)g["deleted"] == true ? DateTime.UtcNow.Date.ToString("o") : null,
            };
        }

        static JsonObject Sku(Tenant tenant, JsonObject sku, string id)
        {
            return new JsonObject
            {
                ["id"] = id,
                ["skuId"] = (string)sku["skuId"],
                ["skuPartNumber"] = (string)sku["skuPartNumber"],
                ["servicePlans"] = new JsonArray((sku["servicePlans"] as JsonArray ?? new JsonArray()).Select(p => (JsonNode)new JsonObject
                {
                    ["servicePlanId"] = Tenant.DerivedId("service-plan:" + (string)p).ToString(),
                    ["servicePlanName"] = (string)p,
                    ["provisioningStatus"] = "Success",
                    ["appliesTo"] = "User",
                }).ToArray()),
            };
        }

        static JsonObject FindUser(Tenant tenant, string id)
        {
            return tenant.List("users").FirstOrDefault(u => string.Equals((string)u["id"], id, StringComparison.OrdinalIgnoreCase)
                || string.Equals((string)u["userPrincipalName"], id, StringComparison.OrdinalIgnoreCase));
        }

        static JsonObject FindGroup(Tenant tenant, string id, bool deleted)
        {
            return tenant.List("groups").FirstOrDefault(g => string.Equals((string)g["id"], id, StringComparison.OrdinalIgnoreCase) && ((bool?)g["deleted"] == true) == deleted);
        }

        /// <summary>A page of a collection: $filter (property eq 'value'), then $top objects from $skiptoken on.</summary>
        static Response Collection(Request request, string context, IEnumerable<JsonObject> objects)
        {
            Dictionary<string, string> query = request.Query;
            List<JsonObject> all = objects.ToList();
            if (query.TryGetValue("$filter", out string filter))
            {
                Match m = EqualsFilter.Match(filter);
                if (!m.Success) return Error(400, "Request_UnsupportedQuery", "Unsupported or invalid query filter clause specified for property of resource.");
                string property = m.Groups[1].Value, value = m.Groups[2].Value.Replace("''", "'");
                all = all.Where(o => o.Any(p => string.Equals(p.Key, property, StringComparison.OrdinalIgnoreCase) && p.Value is JsonValue v
                    && string.Equals(v.ToString(), value, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            int top = query.TryGetValue("$top", out string t) ? Math.Max(1, int.Parse(t)) : 100;
            int skip = query.TryGetValue("$skiptoken", out string k) ? int.Parse(k) : 0;
            var page = new JsonObject
            {
                ["@odata.context"] = Root + "$metadata#" + context,
                ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(o => (JsonNode)o).ToArray()),
            };
            if (skip + top < all.Count)
            {
                var next = query.Where(p => p.Key != "$skiptoken").Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)).ToList();
                next.Add("$skiptoken=" + (skip + top));
                page["@odata.nextLink"] = "https://" + Host + request.Target.Split('?')[0] + "?" + string.Join("&", next);
            }
            return Response.Json(200, page);
        }

        static Response NotFound(string id)
        {
            return Error(404, "Request_ResourceNotFound", "Resource '" + id + "' does not exist or one of its queried reference-property objects are not present.");
        }

        static Response Error(int status, string code, string message)
        {
            return Response.Json(status, new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["code"] = code,
                    ["message"] = message,
                    ["innerError"] = new JsonObject { ["date"] = DateTime.UtcNow.ToString("s"), ["request-id"] = Guid.NewGuid().ToString() },
                },
            });
        }
    }
}
