using injector.ExchangeWebServices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace injector.eswrapper
{
    /// <summary>
    /// Stateless helpers shared by the Exchange wrapper: version naming, AD and DNS lookups,
    /// address parsing and HTML attachment links.
    /// </summary>
    internal static class ESWUtils
    {
        private static bool isFromBad = false;

        /// <summary>
        /// Recognises only major versions 8, 14 and 15 and throws for any other. An unknown minor
        /// version under a known major version returns the prefix with an empty postfix, leaving a
        /// trailing space.
        /// </summary>
        public static string GetExchangeProductName(ServerVersionInfo info)
        {
            var prefix = "Microsoft Exchange Server";
            var postfix = "";

            if (info.MajorVersion == 8)
            {
                if (info.MinorVersion == 0)
                {
                    postfix = "2007";
                }

                if (info.MinorVersion == 1)
                {
                    postfix = "2007 SP1";
                }

                if (info.MinorVersion == 2)
                {
                    postfix = "2007 SP2";
                }

                if (info.MinorVersion == 3)
                {
                    postfix = "2007 SP3";
                }

                return $"{prefix} {postfix}";
            }

            if (info.MajorVersion == 14)
            {
                if (info.MinorVersion == 0)
                {
                    postfix = "2010";
                }

                if (info.MinorVersion == 1)
                {
                    postfix = "2010 SP1";
                }

                if (info.MinorVersion == 2)
                {
                    postfix = "2010 SP2";
                }

                if (info.MinorVersion == 3)
                {
                    postfix = "2010 SP3";
                }

                return $"{prefix} {postfix}";
            }

            if (info.MajorVersion == 15)
            {
                if (info.MinorVersion == 0)
                {
                    postfix = "2013";

                    // An unlisted 15.0 build keeps the plain "2013" label. Build 466 means
                    // something different under 15.1 because that is a separate branch.
                    if (info.MajorBuildNumber == 466)
                    {
                        postfix = "2013 Preview";
                    }

                    if (info.MajorBuildNumber == 516)
                    {
                        postfix = "2013 RTM";
                    }

                    if (info.MajorBuildNumber == 620)
                    {
                        postfix = "2013 Cumulative Update 1 (CU1)";
                    }

                    if (info.MajorBuildNumber == 712)
                    {
                        if (info.MinorBuildNumber == 22)
                        {
                            postfix = "2013 Cumulative Update 2 (CU2)";
                        }
                        else
                        {
                            postfix = "2013 Cumulative Update 2 (CU2-v2)";
                        }
                    }

                    if (info.MajorBuildNumber == 775)
                    {
                        postfix = "2013 Cumulative Update 3 (CU3)";
                    }

                    if (info.MajorBuildNumber == 847)
                    {
                        postfix = "2013 Service Pack 1 (SP1) (CU4)";
                    }

                    if (info.MajorBuildNumber == 913)
                    {
                        postfix = "2013 Service Pack 1 (SP1) (CU5)";
                    }

                    if (info.MajorBuildNumber == 995)
                    {
                        postfix = "2013 Service Pack 1 (SP1) (CU6)";
                    }

                    if (info.MajorBuildNumber == 1044)
                    {
                        postfix = "2013 Service Pack 1 (SP1) (CU7)";
                    }

                    if (info.MajorBuildNumber == 1076)
                    {
                        postfix = "2013 Service Pack 1 (SP1) (CU8)";
                    }

                    if (info.MajorBuildNumber == 1104)
                    {
                        postfix = "2013 (CU9)";
                    }

                    if (info.MajorBuildNumber == 1130)
                    {
                        postfix = "2013 (CU10)";
                    }

                    if (info.MajorBuildNumber == 1156)
                    {
                        postfix = "2013 (CU11)";
                    }

                    if (info.MajorBuildNumber == 1178)
                    {
                        postfix = "2013 (CU12)";
                    }

                    if (info.MajorBuildNumber == 1210)
                    {
                        postfix = "2013 (CU13)";
                    }

                    if (info.MajorBuildNumber == 1236)
                    {
                        postfix = "2013 (CU14)";
                    }

                    return $"{prefix} {postfix}";
                }

                if (info.MinorVersion == 1)
                {
                    postfix = "2016";

                    // Build 225 is shared by Preview and RTM and is told apart only by
                    // MinorBuildNumber 16.
                    if (info.MajorBuildNumber == 225)
                    {
                        if (info.MinorBuildNumber == 16)
                        {
                            postfix = "2016 Preview";
                        }
                        else
                        {
                            postfix = "2016 RTM";
                        }
                    }

                    if (info.MajorBuildNumber == 396)
                    {
                        postfix = "2016 (CU1)";
                    }

                    if (info.MajorBuildNumber == 466)
                    {
                        postfix = "2016 (CU2)";
                    }

                    if (info.MajorBuildNumber == 544)
                    {
                        postfix = "2016 (CU3)";
                    }

                    if (info.MajorBuildNumber == 669)
                    {
                        postfix = "2016 (CU4)";
                    }

                    return $"{prefix} {postfix}";
                }

                if (info.MinorVersion == 2)
                {
                    postfix = "2019";
                }

                return $"{prefix} {postfix}";
            }

            throw new EswException($"Couldn't identify Exhange product name string. MajorVersion = {info.MajorVersion}, MinorVersion = {info.MinorVersion}");
        }

        /// <summary>
        /// The product line is picked from Major and Minor versions alone, except for 15.0. A known
        /// major version with an unlisted minor version falls through to the throw.
        /// </summary>
        public static ExchangeVersion GetExchangeVersion(ServerVersionInfo info)
        {
            if (info.MajorVersion == 15)
            {
                if (info.MinorVersion == 2)
                {
                    return ExchangeVersion.ES2019;
                }

                if (info.MinorVersion == 1)
                {
                    return ExchangeVersion.ES2016;
                }

                if (info.MinorVersion == 0)
                {
                    // ES2013RTM or ES2013SP1. On ES2013 SP1 has MajorBuildNumber == 847
                    if (info.MajorBuildNumber >= 847)
                    {
                        return ExchangeVersion.ES2013SP1;
                    }
                    return ExchangeVersion.ES2013;
                }
            }
            if (info.MajorVersion == 14)
            {
                if (info.MinorVersion == 3)
                {
                    return ExchangeVersion.ES2010SP3;
                }
                if (info.MinorVersion == 2)
                {
                    return ExchangeVersion.ES2010SP2;
                }
                if (info.MinorVersion == 1)
                {
                    return ExchangeVersion.ES2010SP1;
                }
                if (info.MinorVersion == 0)
                {
                    return ExchangeVersion.ES2010;
                }
            }
            if (info.MajorVersion == 8)
            {
                if (info.MinorVersion == 3)
                {
                    return ExchangeVersion.ES2007SP3;
                }
                if (info.MinorVersion == 2)
                {
                    return ExchangeVersion.ES2007SP2;
                }
                if (info.MinorVersion == 1)
                {
                    return ExchangeVersion.ES2007SP1;
                }
                if (info.MinorVersion == 0)
                {
                    return ExchangeVersion.ES2007;
                }
            }

            throw new EswException($"Couldn't identify Exhange version. MajorVersion = {info.MajorVersion}, MinorVersion = {info.MinorVersion}");
        }

        /// <summary>
        /// Uses case-sensitive ordinal Contains. An empty list gives false, and an empty string in
        /// the list matches any product name.
        /// </summary>
        public static bool IsProductNameContains(string productName, string[] listStrings)
        {
            foreach (string str in listStrings)
            {
                if (productName.Contains(str))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns a GUID into the escaped byte form an LDAP filter accepts. ToByteArray puts the
        /// first three fields in little-endian order, so "00112233-4455-6677-8899-aabbccddeeff"
        /// becomes "\33\22\11\00\55\44\77\66\88\99\AA\BB\CC\DD\EE\FF".
        /// </summary>
        public static String GetADGuidString(String guid)
        {
            String stringGuid = "";
            Guid g = new Guid(guid);
            byte[] sa = g.ToByteArray();

            foreach (var b in sa)
            {
                stringGuid += "\\" + string.Format("{0:X2}", b);
            }

            return stringGuid;
        }

        public static DirectoryEntry GetDirectoryEntry(string propName = "defaultNamingContext")
        {
            try
            {
                Logger.WriteLine("GetDirectoryEntry propName: " + propName);
                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                // Indexing [0] throws when RootDSE lacks the attribute. Like any other failure
                // here, that surfaces as EswADException.
                string path = (string)rootDSE.Properties[propName][0];
                Logger.WriteLine("GetDirectoryEntry path: " + path);

                return new DirectoryEntry
                {
                    Path = "LDAP://" + path,
                    AuthenticationType = AuthenticationTypes.None
                };
            }
            catch (Exception e)
            {
                throw new EswADException(e.Message, e);
            }
        }

        public static string GetCurrentUsername()
        {
            string username = WindowsIdentity.GetCurrent().Name;
            // With no backslash LastIndexOf gives -1, so the whole name is returned.
            username = username.Substring(username.LastIndexOf('\\') + 1);
            return username;
        }

        /// <summary>
        /// With keepDomainInUsername the address is returned untouched, null included.
        /// </summary>
        public static string GetNameFromAddress(string address, bool keepDomainInUsername)
        {
            if (keepDomainInUsername)
            {
                return address;
            }

            if (address == null)
            {
                return null;
            }

            int dIndex = address.IndexOf('@');
            string result = "";

            // A leading '@' (index 0) is not treated as a separator, so the whole address is
            // returned.
            if (dIndex > 0)
            {
                result = address.Substring(0, dIndex);
            }
            else
            {
                result = address;
            }

            return result;
        }

        public static List<string> GetIPListFromDomain(string domain)
        {
            var ipList = new List<string>();

            if (string.IsNullOrEmpty(domain))
            {
                throw new EswException("@@ESDiagnostics/DomainNameError@@");
            }

            // Resolves the machine's real name so its own addresses are listed rather than only
            // loopback.
            if (domain.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                domain = Dns.GetHostName();
                Logger.WriteLine("LocalHost name: " + domain);
            }

            try
            {
                IPAddress[] addressList;
                try
                {
                    addressList = Dns.GetHostEntry(domain).AddressList;
                }
                catch (Exception e)
                {
                    // Only a resolver failure falls back to GetHostAddresses. Other exceptions
                    // reach the outer catch.
                    if (e is SocketException)
                    {
                        addressList = Dns.GetHostAddresses(domain);
                    }
                    else
                    {
                        throw;
                    }
                }

                Logger.WriteLine("Address List for: " + domain);
                // Include only the IPv4 format addresses.
                foreach (var address in addressList)
                {
                    Logger.WriteLine("ADDRESS " + address);
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipList.Add(address.ToString());
                    }
                }

                Logger.WriteLine("**************");
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }

            return ipList;
        }

        public static string ExtractDomainFromUserName(ref string username, bool returnCurrentDomainByDefault = true)
        {
            // Returned unchanged when username is null, empty or has neither separator.
            string result = returnCurrentDomainByDefault ? Environment.UserDomainName : String.Empty;

            if (!string.IsNullOrEmpty(username))
            {
                int endOfDomainIndex = username.IndexOf("@");
                if (endOfDomainIndex != -1)
                {
                    // we assume that username have UPN format (with domain part after @)
                    result = username.Substring(endOfDomainIndex + 1);
                    username = username.Substring(0, endOfDomainIndex);
                }
                else
                {
                    // domain incldues between begining of string username and \
                    endOfDomainIndex = username.IndexOf("\\");
                    if (endOfDomainIndex != -1)
                    {
                        result = username.Substring(0, endOfDomainIndex);
                        username = username.Substring(endOfDomainIndex + 1);
                    }
                }
            }

            return result;
        }

        public static ExtendedPropertyType GetExtendedPropertyByID(ExtendedPropertyType[] extProps, int ID)
        {
            if(extProps == null)
            {
                Logger.WriteLine("GetExtendedPropertyByID: No extProps[]!!!");
                return null;
            }

            foreach (var extendedProp in extProps)
            {
                if (extendedProp.ExtendedFieldURI.PropertyTag != null)
                {
                    // Substring(2) drops a two-character prefix before the hex is parsed, so
                    // "0x1000" matches ID 4096.
                    var tagID = extendedProp.ExtendedFieldURI.PropertyTag.Substring(2);
                    if (Convert.ToInt32(tagID, 16) == ID)
                    {
                        return extendedProp;
                    }
                }
                else
                {
                    // Without a PropertyTag the numeric PropertyId is compared directly.
                    if (extendedProp.ExtendedFieldURI.PropertyId == ID)
                        return extendedProp;
                }
            }

            Logger.WriteLine("GetExtendedPropertyByID: Didn't find prop --> " + ID.ToString());

            return null;
        }

        public static string ReplaceImgLinks(string htmlBody, List<AttachmentType> attachments)
        {
            if (htmlBody == null || attachments == null || attachments.Count == 0)
            {
                return htmlBody;
            }

            Dictionary<string, FileAttachmentType> dictAttachments = new Dictionary<string, FileAttachmentType>();
            foreach (var attachment in attachments)
            {
                if (attachment is FileAttachmentType && !string.IsNullOrEmpty(attachment.ContentId) && attachment.ContentId != "unk")
                {
                    // Two file attachments with the same ContentId make Add throw.
                    dictAttachments.Add(attachment.ContentId, attachment as FileAttachmentType);
                }
            }

            string tempAttachmentsPath = Path.GetTempPath() + @"attachments\";
            string tagSource = "src=\"file:///" + tempAttachmentsPath;
            string result = string.Copy(htmlBody);
            int indexBegin = 0;
            int indexLast = 0;
            int start = 0;
            int end = 0;
            string cid = string.Empty;
            do
            {
                indexBegin = result.IndexOf("<img", indexLast);
                if (indexBegin < 0)
                {
                    break;
                }
                indexBegin = result.IndexOf("src=\"cid:", indexBegin);
                if (indexBegin < 1)
                {
                    break;
                }

                start = indexBegin + "src=\"cid:".Length;
                end = result.IndexOf('\"', start);
                cid = result.Substring(start, end - start);

                FileAttachmentType item;
                if (dictAttachments.TryGetValue(cid, out item) && item != null && SaveAttachment(item, tempAttachmentsPath))
                {
                    result = result.Remove(indexBegin, start - indexBegin);
                    result = result.Insert(indexBegin, tagSource);
                    // Resumes scanning after the rewritten tag. If no "\">" follows, the loop
                    // stops and any later images are left as they are.
                    indexLast = result.IndexOf("\">", indexBegin);
                    if (indexLast < 0)
                    {
                        break;
                    }
                }
                else
                {
                    // The link is left as a cid reference when it has no matching attachment or
                    // the file couldn't be written.
                    indexLast = end;
                }

            } while (indexLast > 0);

            return result;
        }

        public static T GetEnumByName<T>(string strValue)
        {
            var enumValues = Enum.GetNames(typeof(T));
            foreach (var value in enumValues)
            {
                if (strValue == value)
                {
                    return (T)Enum.Parse(typeof(T), value);
                }
            }
            // No exact, case-sensitive name match falls back to the underlying value 0, even if 0
            // is not a named member of T.
            return (T)Enum.ToObject(typeof(T), 0);
        }

        private static bool SaveAttachment(FileAttachmentType attachment, string path)
        {
            try
            {
                string basePath = Path.GetFullPath(path);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }

                string filePath = Path.GetFullPath(Path.Combine(basePath, attachment.ContentId));
                // A ContentId such as "..\x" would resolve outside the attachments folder. It is
                // refused here, so its link stays as a cid reference.
                if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                Directory.CreateDirectory(path);
                System.IO.File.WriteAllBytes(filePath, attachment.Content);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
                return false;
            }
            return true;
        }

        public static void DebugXML(ref string xmlData)
        {
            // Does nothing unless ESWrapper.bDebug is set.
            if (ESWrapper.bDebug)
            {
                if (isFromBad)
                {
                    xmlData = @"C:\Users\jdoe\Desktop\bad.xml";
                }
                else
                {
                    // The relative name puts the file in the current working directory. It is
                    // overwritten on every call.
                    StreamWriter writer = new StreamWriter("LastXML.xml");
                    writer.Write(xmlData);
                    writer.Close();
                }
            }
        }
    }     
}
