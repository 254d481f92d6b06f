using System;

namespace Pellara.Office365.Util
{
    /// <summary>
    /// A SharePoint url (absolute like "https://host/sites/a" or server relative like "/sites/a/Lists/Docs").
    /// Two UriEx are equal when their urls are equal ignoring case and a trailing '/',
    /// so they can be the keys of dictionaries and hash sets. Converts to and from string.
    /// </summary>
    public class UriEx : IEquatable<UriEx>
    {
        /// <summary>
        /// How a url stands to a base url. Some names are synonyms that different callers use.
        /// </summary>
        public enum UrlRelationShipDetail
        {
            /// <summary>
            /// The url is neither the base url nor below it.
            /// </summary>
            NoneSubSite = 0,

            /// <summary>
            /// The url is the base url (ignoring case and a trailing '/').
            /// </summary>
            Equal = 1,
            Same = Equal,
            AllMatchButCaseDonotMatch = Equal,

            /// <summary>
            /// The url is the base url with another scheme (http / https).
            /// </summary>
            EqualWithDifferentScheme = 2,

            /// <summary>
            /// The url is below the base url: the base url followed by '/' and more path.
            /// </summary>
            Child = 3,
            WebTail = Child,
            WebHeadSlash = Child,
        }

        private readonly string _url;
        private readonly string _normalized;

        public UriEx(string url)
        {
            _url = url ?? string.Empty;
            _normalized = Normalize(_url);
        }

        /// <summary>
        /// The url as given.
        /// </summary>
        public string Url
        {
            get { return _url; }
        }

        public int Length
        {
            get { return _url.Length; }
        }

        public static implicit operator UriEx(string url)
        {
            return url == null ? null : new UriEx(url);
        }

        public static implicit operator string(UriEx uri)
        {
            return ReferenceEquals(uri, null) ? null : uri._url;
        }

        public static bool operator ==(UriEx left, UriEx right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(UriEx left, UriEx right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Joins two url parts with one '/' between them. An empty part gives the other one.
        /// </summary>
        public static UriEx Combine(UriEx first, UriEx second)
        {
            string a = ReferenceEquals(first, null) ? string.Empty : first._url;
            string b = ReferenceEquals(second, null) ? string.Empty : second._url;
            if (b.Length == 0)
            {
                return new UriEx(a);
            }
            if (a.Length == 0)
            {
                return new UriEx(b);
            }
            return new UriEx(a.TrimEnd('/') + "/" + b.TrimStart('/'));
        }

        /// <summary>
        /// Removes a part from a url (ignoring case), on '/' boundaries.
        /// isHead true: part is the start of url; the rest after it, without the leading '/', is returned ("" when equal).
        /// isHead false: part is the end of url; what comes before it is returned (e.g. the host url of a web url and its server relative url).
        /// Returns false when url does not start (or end) with part.
        /// </summary>
        public static bool Sub(UriEx url, UriEx part, bool isHead, out UriEx result)
        {
            result = null;
            if (ReferenceEquals(url, null) || ReferenceEquals(part, null))
            {
                return false;
            }
            string full = url._url.TrimEnd('/');
            string piece = part._url.TrimEnd('/');
            if (isHead)
            {
                if (!full.StartsWith(piece, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                string rest = full.Substring(piece.Length);
                if (rest.Length > 0 && rest[0] != '/' && piece.Length > 0 && piece[piece.Length - 1] != '/')
                {
                    return false;
                }
                result = new UriEx(rest.TrimStart('/'));
                return true;
            }
            else
            {
                if (!full.EndsWith(piece, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                string head = full.Substring(0, full.Length - piece.Length);
                if (piece.Length > 0 && piece[0] != '/' && head.Length > 0 && head[head.Length - 1] != '/')
                {
                    return false;
                }
                result = new UriEx(head.TrimEnd('/'));
                return true;
            }
        }

        public static UrlRelationShipDetail GetUrlRelationShipDetail(UriEx baseUrl, UriEx url)
        {
            int level;
            return GetUrlRelationShipDetail(baseUrl, url, out level);
        }

        /// <summary>
        /// Tells how url stands to baseUrl. level is the number of path segments url has below baseUrl
        /// (0 when equal, -1 when url is not below baseUrl).
        /// </summary>
        public static UrlRelationShipDetail GetUrlRelationShipDetail(UriEx baseUrl, UriEx url, out int level)
        {
            level = -1;
            if (ReferenceEquals(baseUrl, null) || ReferenceEquals(url, null))
            {
                return UrlRelationShipDetail.NoneSubSite;
            }
            string b = baseUrl._normalized;
            string u = url._normalized;
            if (u == b)
            {
                level = 0;
                return UrlRelationShipDetail.Equal;
            }
            if (StripScheme(u) == StripScheme(b) && u != StripScheme(u))
            {
                level = 0;
                return UrlRelationShipDetail.EqualWithDifferentScheme;
            }
            string prefix = b.EndsWith("/") ? b : b + "/";
            if (u.StartsWith(prefix, StringComparison.Ordinal))
            {
                level = u.Substring(prefix.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Length;
                return UrlRelationShipDetail.Child;
            }
            return UrlRelationShipDetail.NoneSubSite;
        }

        /// <summary>
        /// Whether the level calcLevel is closer than currentLevel: lower is closer when isLowerCloser, else higher is.
        /// A negative calcLevel (not related) is never closer.
        /// </summary>
        public static bool GetClosest(int calcLevel, int currentLevel, bool isLowerCloser)
        {
            if (calcLevel < 0)
            {
                return false;
            }
            return isLowerCloser ? calcLevel < currentLevel : calcLevel > currentLevel;
        }

        public bool Equals(UriEx other)
        {
            return !ReferenceEquals(other, null) && _normalized == other._normalized;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UriEx);
        }

        public override int GetHashCode()
        {
            return _normalized.GetHashCode();
        }

        public override string ToString()
        {
            return _url;
        }

        private static string Normalize(string url)
        {
            string result = url.Trim().Replace('\\', '/').ToLowerInvariant();
            if (result.Length > 1)
            {
                result = result.TrimEnd('/');
                if (result.Length == 0)
                {
                    result = "/";
                }
            }
            return result;
        }

        private static string StripScheme(string url)
        {
            int index = url.IndexOf("://", StringComparison.Ordinal);
            return index < 0 ? url : url.Substring(index + 3);
        }
    }
}
