// Stand-in for Windows PowerShell 5.1's System.Management.Automation: values, errors and exceptions to and
// from the JSON of the host that runs on PowerShell 7 (the format is described at the top of
// stubs/PowerShellHost/Program.cs). What comes back is typed as the callers read it:
// - strings, booleans, numbers (int, long, ...), DateTime, Guid, TimeSpan, Version, Uri, byte[] as themselves;
//   SecureString, PSCredential and certificates too; enums as their names;
// - objects as PSObjects with their properties (nested objects likewise), hashtables as Hashtables;
// - collections in a local runspace as T[] / List<T> when the element type is known here (else object[],
//   List<object> or ArrayList); in a remote (WSMan) runspace, and where the host's PowerShell deserialized
//   it (what a module's remote session returns), as a PSObject over an ArrayList, which is what Windows
//   PowerShell's deserializer gives;
// - exceptions as the nearest stand-in type in their type chain (Errors.cs), else the nearest .NET
//   Framework type, else Exception; in a remote runspace the terminating error is a RemoteException.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Remoting;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    internal static class Wire
    {
        private const int MaxDepth = 4;

        private static readonly Dictionary<string, Func<string, Exception, Exception>> StandInExceptions =
            new Dictionary<string, Func<string, Exception, Exception>>
            {
                { "System.Management.Automation.CmdletInvocationException", (m, i) => new CmdletInvocationException(m, i) },
                { "System.Management.Automation.RemoteException", (m, i) => new RemoteException(m, i) },
                { "System.Management.Automation.PSSnapInException", (m, i) => new PSSnapInException(m, i) },
                { "System.Management.Automation.Remoting.PSRemotingTransportException", (m, i) => new PSRemotingTransportException(m, i) },
                { "System.Management.Automation.RuntimeException", (m, i) => new RuntimeException(m, i) },
            };

        public static JObject Parse(string line)
        {
            using (var reader = new JsonTextReader(new StringReader(line)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Decimal })
            {
                return JObject.Load(reader);
            }
        }

        public static string Serialize(JToken token)
        {
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = Formatting.None, StringEscapeHandling = StringEscapeHandling.EscapeNonAscii })
            {
                token.WriteTo(writer);
            }
            return text.ToString();
        }

        private static JObject Tagged(string tag, JToken value)
        {
            return new JObject { ["$t"] = tag, ["v"] = value };
        }

        public static JToken Encode(object value)
        {
            return Encode(value, 0);
        }

        private static JToken Encode(object value, int depth)
        {
            var pso = value as PSObject;
            if (pso != null)
            {
                if (pso.IsPropertyBag) return EncodeProperties(pso.GetProperties().Select(p => new KeyValuePair<string, object>(p.Name, p.Value)), pso.ToString(), depth);
                value = pso.BaseObject;
            }
            if (value == null) return JValue.CreateNull();
            if (value is string) return new JValue((string)value);
            if (value is bool) return new JValue((bool)value);
            if (value is char) return Tagged("char", value.ToString());
            if (value is sbyte) return Tagged("i1", (sbyte)value);
            if (value is byte) return Tagged("u1", (byte)value);
            if (value is short) return Tagged("i2", (short)value);
            if (value is ushort) return Tagged("u2", (ushort)value);
            if (value is int) return Tagged("i4", (int)value);
            if (value is uint) return Tagged("u4", (uint)value);
            if (value is long) return Tagged("i8", (long)value);
            if (value is ulong) return Tagged("u8", ((ulong)value).ToString(CultureInfo.InvariantCulture));
            if (value is float) return Tagged("f4", ((float)value).ToString("R", CultureInfo.InvariantCulture));
            if (value is double) return Tagged("f8", ((double)value).ToString("R", CultureInfo.InvariantCulture));
            if (value is decimal) return Tagged("dec", ((decimal)value).ToString(CultureInfo.InvariantCulture));
            if (value is DateTime) return Tagged("dt", ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
            if (value is DateTimeOffset) return Tagged("dto", ((DateTimeOffset)value).ToString("o", CultureInfo.InvariantCulture));
            if (value is TimeSpan) return Tagged("ts", ((TimeSpan)value).Ticks);
            if (value is Guid) return Tagged("guid", value.ToString());
            if (value is Version) return Tagged("ver", value.ToString());
            if (value is Uri) return Tagged("uri", ((Uri)value).OriginalString);
            if (value is byte[]) return Tagged("bytes", Convert.ToBase64String((byte[])value));
            if (value is Enum) return new JValue(value.ToString());
            if (value is SecureString) return Tagged("ss", PSCredential.ToPlainText((SecureString)value));
            var credential = value as PSCredential;
            if (credential != null) return new JObject { ["$t"] = "cred", ["u"] = credential.UserName, ["p"] = PSCredential.ToPlainText(credential.Password) };
            var certificate = value as X509Certificate;
            if (certificate != null) return Tagged("x509", Convert.ToBase64String(certificate.GetRawCertData()));
            if (depth >= MaxDepth) return new JValue(value.ToString());
            var dictionary = value as IDictionary;
            if (dictionary != null)
            {
                var items = new JArray();
                foreach (DictionaryEntry entry in dictionary) items.Add(new JArray(Encode(entry.Key, depth + 1), Encode(entry.Value, depth + 1)));
                return new JObject { ["$t"] = "dict", ["items"] = items };
            }
            var enumerable = value as IEnumerable;
            if (enumerable != null)
            {
                Type type = value.GetType();
                bool isList = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
                Type element = type.IsArray ? type.GetElementType() : isList ? type.GetGenericArguments()[0] : null;
                var items = new JArray();
                foreach (object item in enumerable) items.Add(Encode(item, depth + 1));
                return new JObject
                {
                    ["$t"] = "list",
                    ["kind"] = type.IsArray ? "array" : isList ? "list" : value is ArrayList ? "arraylist" : "other",
                    ["elem"] = element == null ? null : element.FullName,
                    ["items"] = items,
                };
            }
            var properties = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p =>
                {
                    object v;
                    try { v = p.GetValue(value, null); }
                    catch (Exception) { v = null; }
                    return new KeyValuePair<string, object>(p.Name, v);
                });
            return EncodeProperties(properties, value.ToString(), depth);
        }

        private static JObject EncodeProperties(IEnumerable<KeyValuePair<string, object>> properties, string text, int depth)
        {
            var props = new JArray();
            foreach (KeyValuePair<string, object> p in properties) props.Add(new JArray(p.Key, Encode(p.Value, depth + 1)));
            return new JObject { ["$t"] = "obj", ["types"] = new JArray(), ["s"] = text, ["props"] = props };
        }

        /// <summary>An object of a pipeline's output.</summary>
        public static PSObject ToPSObject(JToken token, bool remote)
        {
            object value = Decode(token, remote);
            return value as PSObject ?? new PSObject(value);
        }

        public static object Decode(JToken token, bool remote)
        {
            if (token == null || token.Type == JTokenType.Null || token.Type == JTokenType.Undefined) return null;
            if (token.Type == JTokenType.String) return (string)token;
            if (token.Type == JTokenType.Boolean) return (bool)token;
            if (token.Type == JTokenType.Integer) return (long)token;
            if (token.Type == JTokenType.Float) return (double)token;
            var array = token as JArray;
            if (array != null) return array.Select(t => Decode(t, remote)).ToArray();
            var o = (JObject)token;
            JToken v = o["v"];
            switch (o.Value<string>("$t"))
            {
                case "i1": return (sbyte)v;
                case "u1": return (byte)v;
                case "i2": return (short)v;
                case "u2": return (ushort)v;
                case "i4": return (int)v;
                case "u4": return (uint)v;
                case "i8": return (long)v;
                case "u8": return ulong.Parse((string)v, CultureInfo.InvariantCulture);
                case "f4": return float.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "f8": return double.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "dec": return decimal.Parse((string)v, NumberStyles.Float, CultureInfo.InvariantCulture);
                case "char": return ((string)v)[0];
                case "dt": return DateTime.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "dto": return DateTimeOffset.Parse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "ts": return new TimeSpan((long)v);
                case "guid": return new Guid((string)v);
                case "ver": return new Version((string)v);
                case "uri": return new Uri((string)v, UriKind.RelativeOrAbsolute);
                case "bytes": return Convert.FromBase64String((string)v);
                case "ss": return PSCredential.ToSecureString((string)v);
                case "cred": return new PSCredential(o.Value<string>("u"), PSCredential.ToSecureString(o.Value<string>("p")));
                case "x509": return new X509Certificate2(Convert.FromBase64String((string)v));
                case "err": return ToErrorRecord(o);
                case "dict":
                {
                    var table = new Hashtable();
                    foreach (JArray pair in (JArray)o["items"]) table[Decode(pair[0], remote) ?? string.Empty] = Decode(pair[1], remote);
                    return table;
                }
                case "list":
                    return DecodeList(o, remote);
                case "obj":
                {
                    var props = new List<PSPropertyInfo>();
                    foreach (JArray pair in (JArray)o["props"]) props.Add(new PSPropertyInfo((string)pair[0], Decode(pair[1], remote)));
                    return new PSObject(props, o.Value<string>("s"));
                }
            }
            return o.ToString();
        }

        private static object DecodeList(JObject o, bool remote)
        {
            List<object> items = ((JArray)o["items"]).Select(t => Decode(t, remote)).ToList();
            string kind = o.Value<string>("kind");
            if (remote || kind == "deserialized") return new PSObject(new ArrayList(items), o.Value<string>("s"));
            Type element = ElementType(o.Value<string>("elem"), items);
            if (kind == "array")
            {
                Array array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                return array;
            }
            if (kind == "list")
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                foreach (object item in items) list.Add(item);
                return list;
            }
            return new ArrayList(items);
        }

        /// <summary>The element type if it is a .NET Framework type that every item fits, else object.</summary>
        private static Type ElementType(string name, List<object> items)
        {
            Type type = null;
            if (name != null)
            {
                try { type = Type.GetType(name, false); }
                catch (Exception) { type = null; }
            }
            if (type == null || type.ContainsGenericParameters || type.IsPointer) return typeof(object);
            foreach (object item in items)
            {
                if (item == null ? type.IsValueType : !type.IsInstanceOfType(item)) return typeof(object);
            }
            return type;
        }

        public static ErrorRecord ToErrorRecord(JObject error)
        {
            var exception = error["exc"] as JObject;
            Exception e = exception != null ? Build(exception) : new RuntimeException(error.Value<string>("s"));
            return new ErrorRecord(e, error.Value<string>("fqid"), error.Value<string>("s"));
        }

        /// <summary>The exception of a terminating error, with its error record.</summary>
        public static Exception ToException(JObject exception, bool remote)
        {
            if (exception == null) return new RuntimeException("The pipeline failed.");
            Exception result;
            if (remote)
            {
                var inner = exception["inner"] as JObject;
                result = new RemoteException(exception.Value<string>("msg"), inner == null ? null : Build(inner));
            }
            else
            {
                result = Build(exception);
            }
            var error = exception["err"] as JObject;
            var runtime = result as RuntimeException;
            if (error != null && runtime != null)
            {
                runtime.ErrorRecord = new ErrorRecord(result, error.Value<string>("fqid"), error.Value<string>("s"));
            }
            return result;
        }

        private static Exception Build(JObject exception)
        {
            string message = exception.Value<string>("msg");
            var innerJson = exception["inner"] as JObject;
            Exception inner = innerJson == null ? null : Build(innerJson);
            var types = exception["types"] as JArray;
            foreach (string name in types == null ? Enumerable.Empty<string>() : types.Select(t => (string)t))
            {
                Func<string, Exception, Exception> create;
                if (StandInExceptions.TryGetValue(name, out create)) return create(message, inner);
                Exception framework = FrameworkException(name, message, inner);
                if (framework != null) return framework;
            }
            return new Exception(message, inner);
        }

        private static Exception FrameworkException(string name, string message, Exception inner)
        {
            Type type;
            try { type = Type.GetType(name, false); }
            catch (Exception) { return null; }
            if (type == null || type.IsAbstract || !typeof(Exception).IsAssignableFrom(type)) return null;
            try
            {
                ConstructorInfo withInner = type.GetConstructor(new[] { typeof(string), typeof(Exception) });
                if (withInner != null) return (Exception)withInner.Invoke(new object[] { message, inner });
                ConstructorInfo plain = type.GetConstructor(new[] { typeof(string) });
                if (plain != null) return (Exception)plain.Invoke(new object[] { message });
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
