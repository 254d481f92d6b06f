/*
 * Adapts Exchange mailboxes, reached through an ESMailboxManager per connection, to the
 * browse-and-export tree model of iInjector: nodes for servers, mailboxes and folders, item rows,
 * preview data, and create, delete and rename operations. Connection parameters can first be built
 * from Active Directory by mailbox GUID, with client access servers ordered by ping time; Connect
 * then opens the mailbox and returns a server node with one mailbox child. Every later call passes
 * back an ObjId, whose EWSid and RootId are resolved through idTable to an entry and, via that
 * entry's RootId, through mapIdMailbox to the manager that owns it. So an object can be used only
 * after Connect, GetSubLayer, GetItems or a create call has registered it. All numeric ids come
 * from the shared idCount counter, and the OnGetNode and OnGetItem events let a caller take nodes
 * one at a time instead of as returned lists.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Net;
using System.IO;

using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.NetworkPacket;
using injector.eswrapper.xmlparser;
using FileInfo = AsyncClient.DataTypes.Full.FileInfo;
using injector.eswrapper.LZFU;
using injector.ExchangeWebServices;


namespace injector.eswrapper
{
    /// <summary>
    /// Numeric ids form a small hierarchy: a server node gets one id per host name, a mailbox gets
    /// an id that is also its own RootId, and folders and items inherit the RootId of the mailbox
    /// they were found in. Id 0 stands for "no parent" and is never issued, because idCount is
    /// pre-incremented before each use. Node Type values set here are 0 for a server, 1 for a
    /// mailbox, 2 for a folder and 3 for an item description.
    /// </summary>
    public class ESWrapper : iInjector
    {
        /// <summary>
        /// Only used as the initial capacity of the field list built in FillDataItemInfo.
        /// </summary>
        protected const int FLDCNT = 7;

        /// <summary>
        /// When a handler is attached, GetSubLayer passes each folder node to it and returns an
        /// empty list instead of collecting the nodes.
        /// </summary>
        public event FolderDelegate OnGetNode;
        /// <summary>
        /// When a handler is attached, GetItems passes each item row to it and returns an empty
        /// list instead of collecting the rows.
        /// </summary>
        public event ItemDelegate OnGetItem;
        /// <summary>
        /// Raised from FolderCreationEvent after a folder created inside a mailbox has been
        /// registered in idTable.
        /// </summary>
        public event FolderCreateDelegate OnFolderCreate;
        
        /// <summary>
        /// Single counter behind every numeric id issued here; each increment in this class is made
        /// inside lock(csIdCount), and the incremented value is read again before that lock is
        /// released.
        /// </summary>
        protected ulong idCount { get; set; }
        protected bool bShowSystemFolders { get; set; }
        protected bool isLocalTimeZone { get; set; }
        /// <summary>
        /// Turned on only by the "dumpxml" init parameter; when set, CreateItemInFolder logs every
        /// input XML before processing it.
        /// </summary>
        protected bool bDumpXML { get; set; }
        /// <summary>
        /// Static, so it is shared by all instances; each Connect call with a non-null username
        /// overwrites it according to a "+d" marker in that username.
        /// </summary>
        public static bool bDebug = false;

        /// <summary>
        /// Held around read-modify-write of an entry's item or folder counters in idTable; where
        /// both locks are needed, this one is taken first and csIdCount inside it, an order that
        /// every nested use here keeps.
        /// </summary>
        protected readonly Object csIdTableLock;
        protected readonly Object csIdCount;

        public event ReconnectionDeleg OnReconnectionAttempt;
        public event EndReconnectingDeleg OnEndReconnecting;

        protected ObjectSourcesTypes sourceType = ObjectSourcesTypes.EXCHANGE_SERVER;

        /// <summary>
        /// Entries keyed by EWS id; the same EWS id may appear more than once (for example from two
        /// connections), and lookups tell such duplicates apart by mailboxIdentifier or by RootId.
        /// A list is used, so every lookup is a linear scan.
        /// </summary>
        protected List<KeyValuePair<String, EntityInfo>> idTable = new List<KeyValuePair<string, EntityInfo>>();
        /// <summary>
        /// Host name to server-node id, so reconnecting to the same host reuses the same server
        /// node id.
        /// </summary>
        protected Dictionary<string, ulong> mapIdServer = new Dictionary<string, ulong>();
        /// <summary>
        /// Mailbox RootId to the manager that serves it; SetMailboxByObjId replaces the value on
        /// reconnect, so existing ids keep working with the new connection.
        /// </summary>
        protected Dictionary<ulong, ESMailboxManager> mapIdMailbox = new Dictionary<ulong, ESMailboxManager>();
        /// <summary>
        /// Mailbox identifier (as built by GetMailboxIdentifier) to the EWS id of its connection
        /// folder; its presence decides whether Connect registers a new mailbox or reconnects an
        /// existing one.
        /// </summary>
        protected Dictionary<string, string> mapNameMailboxId = new Dictionary<string, string>();
        /// <summary>
        /// Read only by GetMailboxByGuid; a missing GUID makes that lookup return false.
        /// </summary>
        protected Dictionary<string, ulong> mapGuidMailboxId = new Dictionary<string, ulong>();

        /// <summary>
        /// Sets defaults (no XML dump, local time zone, system folders hidden) and starts logging
        /// in the temp directory; InitLog can move the log later.
        /// </summary>
        public ESWrapper(List<InitParam> initParams = null)
        {
            bDumpXML = false;
            idCount = 0;
            isLocalTimeZone = true;
            bShowSystemFolders = false;
            csIdTableLock = new Object();
            csIdCount = new Object();

            Logger.SetPath(Path.GetTempPath());

            if (initParams != null)
            {
                // Runs after the defaults, so an init parameter can override them.
                ParseInitParams(initParams);
            }
        }

        public void SetShowSystemFolders(bool bShow)
        {
            bShowSystemFolders = bShow;
        }

        /// <summary>
        /// Forwards to a static setting on ESMailboxManager, so it affects every mailbox manager,
        /// not just those of this instance.
        /// </summary>
        public void SetIsThrowMailboxMismatchExceptionFlag(bool flag)
        {
            ESMailboxManager.SetIsThrowMailboxMismatchExceptionFlag(flag);
        }

        /// <summary>
        /// Reports a failure to change the log path as false instead of throwing.
        /// </summary>
        public bool InitLog(string path)
        {
            try
            {
                Logger.SetPath(path);
                return true;
            }
            catch (Exception /*e*/)
            {
                return false;
            }
        }

        // parser
        public static string GetGuidFromXml(string inXML)
        {
            // The XML is parsed without a mailbox and with the ES2016 version; only the mailbox
            // GUID is read from it.
            XmlItemParser parser = new XmlItemParser(inXML, null, ExchangeVersion.ES2016);
            return parser.GetMailboxGUID();
        }

        /// <summary>
        /// Same parsing as GetGuidFromXml, reading the database version string instead.
        /// </summary>
        public static String GetDBVersionFromXml(string inXML)
        {
            XmlItemParser parser = new XmlItemParser(inXML, null, ExchangeVersion.ES2016);
            return parser.GetDBVersion();
        }

        /// <summary>
        /// Finds Exchange server objects in the AD configuration partition, keeps those with a
        /// client access role, turns their names into host names and orders them by ping time.
        /// Returns null, not an empty list, when no server or no client access server is found; any
        /// exception is rethrown wrapped in EswADException.
        /// </summary>
        public List<string> GetCasServers()
        {
            List<string> casServers = new List<string>();

            try
            {
                // Exchange server objects live under the configuration naming context, so the
                // search is rooted there and covers the whole subtree.
                string rootDse = ESWUtils.GetDirectoryEntry("configurationNamingContext").Path;

                DirectorySearcher deSearchers = new DirectorySearcher(rootDse);
                deSearchers.SearchRoot = new DirectoryEntry(rootDse);
                deSearchers.ReferralChasing = ReferralChasingOption.All;
                deSearchers.Filter = "(objectCategory=msExchExchangeServer)";
                deSearchers.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                deSearchers.PropertiesToLoad.Add("cn");
                deSearchers.PropertiesToLoad.Add("msExchCurrentServerRoles");

                SearchResultCollection src = deSearchers.FindAll();

                // Returning null here (and when no CAS is found) is a result, not an error, so the
                // catch below does not see it.
                if (src.Count == 0)
                {
                    Logger.WriteLine("Can not to find Exchange servers in AD");
                    return null;
                }

                List<SearchResult> foundList = new List<SearchResult>();
                foreach (SearchResult res in src)
                {
                    // Servers without a role value are skipped, so the later [0] reads on
                    // msExchCurrentServerRoles can rely on at least one value being present.
                    if (res.Properties != null && res.Properties.Contains("msExchCurrentServerRoles") && res.Properties["msExchCurrentServerRoles"].Count > 0)
                    {
                        if ((int)res.Properties["msExchCurrentServerRoles"][0] == 0x00004001 ||    // role = 16385 (CAS; ES2007)
                            (int)res.Properties["msExchCurrentServerRoles"][0] == 0x00004037)      // role = 16439 (CAS; ES2010)
                        {
                            foundList.Add(res);
                        }
                        else if (((ExServerRole)res.Properties["msExchCurrentServerRoles"][0] & ExServerRole.ClientAccess) != 0)
                        {
                            // Roles that are not one of the two exact values above are still kept
                            // when the ClientAccess bit of the role mask is set.
                            foundList.Add(res);
                        }
                    }
                }

                if (foundList.Count == 0)
                {
                    Logger.WriteLine("Can not to find CAS in AD");
                    return null;
                }

                Logger.WriteLine("CAS Count: " + foundList.Count);
                string cas;
                // First pass keeps only servers whose role is exactly 0x00004001. The host name is
                // the server's cn plus the local machine's domain name, so cn "EX01" in domain
                // "corp.local" gives "EX01.corp.local".
                foreach (SearchResult res in foundList)
                {
                    if ((int)res.Properties["msExchCurrentServerRoles"][0] == 0x00004001)
                    {
                        cas = res.Properties["cn"][0].ToString();
                        cas += "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;

                        Logger.WriteLine("CAS FQDN: " + cas);

                        casServers.Add(cas);
                    }
                }

                // When no server has that exact role, every server kept by the role filter above
                // is used, named the same way.
                if (casServers.Count == 0)
                {//es2010
                    foreach (SearchResult res in foundList)
                    {
                        cas = res.Properties["cn"][0].ToString();
                        cas += "." + IPGlobalProperties.GetIPGlobalProperties().DomainName;

                        Logger.WriteLine("CAS FQDN: " + cas);

                        casServers.Add(cas);
                    }
                }


                // Each name is pinged with a 2500 ms timeout and the list is rebuilt in ascending
                // order of the returned value, so the server with the smallest value comes first;
                // List.Sort is not stable, so servers with equal values may change order.
                List<KeyValuePair<String, Int64>> pingCas = new List<KeyValuePair<string, long>>();
                Int64 roundTipTime;
                foreach (String srv in casServers)
                {
                    roundTipTime = Diagnostics.PingServer(srv, 2500);
                    pingCas.Add(new KeyValuePair<string, long>(srv, roundTipTime));
                }
                casServers.Clear();

                pingCas.Sort(
                    delegate(KeyValuePair<String, Int64> a, KeyValuePair<String, Int64> b)
                    {
                        return a.Value.CompareTo(b.Value);
                    }
                );
                foreach (KeyValuePair<String, Int64> kvp in pingCas)
                {
                    casServers.Add(kvp.Key);
                }
                                

            }
            catch (Exception e)
            {
                // Wraps every failure, including AD connection errors, in EswADException, keeping
                // the original as the inner exception.
                throw new EswADException("!!!AD problems with CAS", e);
            }

            return casServers;
        }

        /// <summary>
        /// Builds connection parameters for a mailbox found in AD by its GUID and optionally
        /// test-connects. Failures never leave this method as exceptions: they are logged and
        /// reported through IsConnected = false on the returned object.
        /// </summary>
        public ConnectionParameters GetConnectionParametersByMailboxGuid(string guid, bool bCheckConnection = true, string username = null, string password = null)
        {
            ConnectionParameters result = new ConnectionParameters();

            try
            {
                Logger.WriteLine("*ConnectionParametersByMailboxGuid*");
                Logger.WriteLine("GUID: " + guid);

                // The literal "PublicFolder" skips the GUID check and the AD user lookup entirely.
                if (guid == "PublicFolder")
                {
                    return GetConnectionParametersForPublicFolder();
                }

                // The Guid constructor throws FormatException for a malformed string; the catch
                // below turns that into IsConnected = false.
                new Guid(guid); //throw exception if guid is wrong
                // Explicit credentials are used only when both user name and password are
                // non-empty; otherwise the current Windows credentials are used.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    result.username = username;
                    result.password = password;
                    Logger.WriteLine("connecting username: " + result.username);
                    result.bUseDefaultCredentials = false;
                }
                else
                {
                    result.bUseDefaultCredentials = true;
                }
                // Impersonation starts on and is switched off below only when the mailbox belongs
                // to the current user.
                result.bUseImpersonation = true;

                result.guid = guid;
                result.sourceName = "unknown";

                //-------------------------------------------------------------------
                // Try to retrieve the information about the specified account from AD
                DirectoryEntry deRoot = ESWUtils.GetDirectoryEntry("defaultNamingContext");
                string rootDse = deRoot.Path;
                Logger.WriteLine("aDE: " + rootDse);

                DirectorySearcher deSearchers = new DirectorySearcher(rootDse);
                deSearchers.ReferralChasing = ReferralChasingOption.All;
                // Matches a user object whose msExchMailboxGuid equals the GUID after conversion
                // by ESWUtils.GetADGuidString.
                string filterByMailbox = "(&(objectClass=user)(msExchMailboxGuid=" + ESWUtils.GetADGuidString(guid) + "))";
                deSearchers.Filter = filterByMailbox;
                deSearchers.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                deSearchers.PropertiesToLoad.Add("mail");
                deSearchers.PropertiesToLoad.Add("displayname");
                deSearchers.PropertiesToLoad.Add("samaccountname");
                deSearchers.PropertiesToLoad.Add("msExchMailboxGuid");
                deSearchers.PropertiesToLoad.Add("msExchRecipientTypeDetails");

                // FindOne returns only the first match, or null when no user has this GUID.
                SearchResult res = deSearchers.FindOne(); //

                if (res == null)
                {
                    throw new EswFindMailboxException("Can not find mailbox in AD");
                }

                // Indexing [0] throws when the attribute is missing on the account; that exception
                // reaches the generic catch and yields IsConnected = false.
                string sExchRecipientTypeDetails = res.Properties["msExchRecipientTypeDetails"][0].ToString();
                result.mbUsername = res.Properties["samaccountname"][0].ToString();
                result.sourceName = res.Properties["mail"][0].ToString();
                Logger.WriteLine("msExchRecipientTypeDetails = " + sExchRecipientTypeDetails);
                // Any recipient type other than "1" takes the public folder route, which returns
                // fresh parameters and drops the user name and address read above.
                if (sExchRecipientTypeDetails != Convert.ToString(1))
                {
                    Logger.WriteLine("Current Mailbox is PublicFolder mailbox");
                    return GetConnectionParametersForPublicFolder();
                }

                result.casServers = GetCasServers();

                // The fastest client access server becomes the connection host when AD lists any.
                if (result.casServers != null && result.casServers.Count > 0)
                {
                    result.domain = result.casServers[0];
                }
                else
                {
                    result.domain = result.sourceName.Substring(result.sourceName.IndexOf("@") + 1); ;
                }

                Logger.WriteLine("username: " + result.mbUsername);
                Logger.WriteLine("address: " + result.sourceName);
                Logger.WriteLine("domain: " + result.domain);
                Logger.WriteLine(string.Format("user: {0}; curUser: {1}", result.username, ESWUtils.GetCurrentUsername()));

                // A mailbox owned by the account the process runs as is opened directly, without
                // impersonation.
                if (result.mbUsername == ESWUtils.GetCurrentUsername())
                {
                    result.bUseImpersonation = false;
                }

                // When bCheckConnection is set, a null result from Connect becomes an exception so
                // the catch marks the parameters as not connected; exceptions thrown by Connect
                // end the same way.
                if (bCheckConnection && Connect(result) == null)
                {
                    throw new EswException("Unable to connect to mailbox");
                }
            }
            catch (EswException e)
            {
                // Both catches do the same thing; the split only separates EswException from other
                // exceptions in the code.
                Logger.WriteError(e);
                result.IsConnected = false;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                result.IsConnected = false;
            }

            return result;
        }

        public List<string> GetDiagnostics(ConnectionParameters pars)
        {
            return Diagnostics.GetDiagnostics(pars, this);
        }

        public string GetDiagnosticsForExpert(string domain, string username, string password, string smtp, bool bDefaultCredential = false)
        {
            ConnectionParameters pars = new ConnectionParameters(domain, username, password, smtp, bDefaultCredential, false);
            return Diagnostics.GetDiagnosticsForExpert(pars, this);
        }

        public string GetDiagnosticsForExpert(ConnectionParameters pars)
        {
            return Diagnostics.GetDiagnosticsForExpert(pars, this);
        }

        public ConnectionNodes Connect(ConnectionParameters connect)
        {
            // The mailbox address is passed as smtp only when impersonation is requested; null
            // tells Connect to open the account's own mailbox.
            return Connect(connect.domain, connect.username,
                            connect.password,
                            connect.bUseImpersonation ? connect.sourceName : null,
                            connect.bUseDefaultCredentials,
                            connect.IsPublicFolder,
                            connect.KeepDomainInUsername, connect.IsOriginal, connect.dbVersion);
        }

        /// <summary>
        /// Strips a debug marker from the user name: "user+d" becomes "user" and returns true.
        /// Everything from the first "+d" on is cut, so "user+dx" also becomes "user".
        /// </summary>
        public bool IsDebugMode(ref string username)
        {
            int index = username.IndexOf("+d");
            if (index != -1)
            {
                username = username.Substring(0, index);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Tries each IP address of the host in turn and connects through the first one whose port
        /// 443 answers. If none gives a connection, the last port-check exception, or a domain-name
        /// error when there was none, is thrown.
        /// </summary>
        public virtual ConnectionNodes Connect(string host, string username, string password,
                                    string smtp, bool bDefaultCredential = false,
                                    bool bIsPublicFolder = false, bool keepDomainInUsername = false, bool bIsOriginal = false,
                                    string sDBVersion = null)
        {
            // bDebug is static, so this flag reflects the most recent Connect with a non-null
            // username.
            if (username != null)
                bDebug = IsDebugMode(ref username);

            List<String> ipList = ESWUtils.GetIPListFromDomain(host);
            // The user name is passed by ref, so the name forwarded to the inner Connect is
            // whatever this call leaves in it, and the domain part goes separately as userDomain.
            string userDomain = ESWUtils.ExtractDomainFromUserName(ref username, true);

            ConnectionNodes connNodes = null;
            // Starts non-null and is only replaced by caught exceptions, so a failed connection
            // always ends in a throw below.
            Exception exLast = new EswException("@@ESDiagnostics/DomainNameError@@");
            bool res;

            foreach (String ip in ipList)
            {
                try
                {
                    // Only the port check is guarded; an exception thrown by the inner Connect
                    // leaves the loop and this method immediately.
                    res = Diagnostics.CheckPort(ip, 443, false);
                }
                catch (Exception ex)
                {
                    Logger.WriteError(ex);
                    exLast = ex;
                    res = false;
                }

                if (res)
                    connNodes = Connect(host, userDomain, username, password, smtp, bDefaultCredential, bIsPublicFolder, keepDomainInUsername, bIsOriginal, sDBVersion);

                if (connNodes != null)
                    break;

                Logger.WriteLine("[WARNING] Could not connect to IP: " + ip);
            }

            // Also reached when the IP list is empty, which throws the initial domain-name error.
            if (connNodes == null && exLast != null)
                throw exLast;

            return connNodes;
        }

        /// <summary>
        /// Opens or reopens one mailbox and builds its two tree nodes. On first connection it
        /// assigns ids to the server and mailbox and stores the mailbox root in idTable; on
        /// reconnection it swaps in a new manager under the existing ids. Returns null when the
        /// manager cannot resolve its connection folder, and rethrows failures as EswException.
        /// </summary>
        public ConnectionNodes Connect(string host, string userDomain, string username, string password,
                                    string smtp, bool bDefaultCredential = false,
                                    bool bIsPubliFolder = false, bool keepDomainInUsername = false, bool bIsOriginal = false,
                                    string sDBVersion = null /*dbVersion*/)
        {
            try
            {
                Logger.WriteLine("ConnectToMailbox() >>");
                Logger.WriteLine(String.Format("Host: {0}\r\nUserDomain: {1}\r\nUsername: {2}\r\nSMTP: {3}\r\nIsDefaultCredential: {4}", host, userDomain, username, smtp, (bDefaultCredential ? "true" : "false")));

                // GetUserName may set smtp to null when it names the same account as the user
                // name, which turns impersonation off for the rest of this method.
                string name = GetUserName(username, bDefaultCredential, ref smtp, keepDomainInUsername);
                // The identifier is the cache key in mapNameMailboxId and is stored with every
                // idTable entry of this mailbox, so it must be built the same way on each
                // connection.
                string mailboxIdentifier = GetMailboxIdentifier(name, smtp, host, userDomain, bIsPubliFolder);
                string mailboxName = GetMailboxName(name, smtp, host, bIsPubliFolder);

                ESMailboxManager mailbox = null;

                ObjId id, idTmp;
                NodeInfo ni = new NodeInfo();
                ni.ObjectSource = sourceType;
                List<NodeInfo> child = new List<NodeInfo>();
                id = null;
                EntityInfo info = new EntityInfo();
                ulong idFS;

                Logger.WriteLine(String.Format("Connecting to: {0}", mailboxIdentifier));
                Logger.WriteLine(String.Format("Connecting time: {0}", DateTime.Now.ToString("HH:mm:ss")));

                Logger.WriteLine(String.Format("ConnectToMailbox: host - {0}; user domain - {1}; name - {2}; smtp - {3}", host, userDomain, name, smtp));

                // One server-node id per host, created under csIdCount the first time a host is
                // seen and reused afterwards.
                if (!mapIdServer.TryGetValue(host, out idFS))
                {
                    lock (csIdCount)
                    {
                        mapIdServer.Add(host, ++idCount);

                        idFS = idCount;
                    }
                }

                string mailboxFolderId;
                // A known identifier means reconnection: ids stay the same and only the manager is
                // replaced.
                if (!mapNameMailboxId.TryGetValue(mailboxIdentifier, out mailboxFolderId))
                {
                    Logger.WriteLine("Creating new connection...");
                    mailbox = new ESMailboxManager(host, userDomain, name, password, smtp, bDefaultCredential, bIsPubliFolder, mailboxIdentifier);
                    mailboxFolderId = mailbox.GetConnectionFolderId();
                    // Null here (and in the reconnect branch) makes the caller's IP loop try the
                    // next address.
                    if (mailboxFolderId == null)
                    {
                        return null;
                    }

                    // For export back to the original mailbox, the server's product name must
                    // satisfy ESWUtils.IsProductNameContains against the "/"-separated parts of
                    // sDBVersion; a missing sDBVersion fails at once.
                    if (bIsOriginal)
                    {
                        if (sDBVersion == null)
                        {
                            throw new EswFindMailboxException("Cannot find mailbox in Active Directory. sDBVersion = null");
                        }

                        if (!ESWUtils.IsProductNameContains(mailbox.GetExchangeProductName(), sDBVersion.Split('/')))
                        {
                            string exString = String.Format("Cannot find mailbox in Active Directory. ProductName = {0}, sDBVersion = {1}", mailbox.GetExchangeProductName(), sDBVersion);
                            throw new EswFindMailboxException(exString);
                        }
                    }

                    // The mailbox id, the identifier map and the root entry are created together
                    // under csIdCount, so they all use the same idCount value.
                    lock (csIdCount)
                    {
                        mapIdMailbox.Add(++idCount, mailbox);
                        mapNameMailboxId.Add(mailboxIdentifier, mailboxFolderId);
                        string nodeName = mailboxIdentifier;

                        // The mailbox id is passed as both object id and root id, making the root
                        // folder its own RootId; its parent is the server-node id.
                        id = AddObjectToIdTable(idCount, idFS, idCount, mailboxFolderId, mailbox.GetEmailAddress(), 0, 0, 0, nodeName);
                    }
                }

                else
                {
                    // A new manager is created even on reconnect, and its folder id is only
                    // checked for null; the lookups below use the folder id stored at first
                    // connection.
                    mailbox = new ESMailboxManager(host, userDomain, name, password, smtp, bDefaultCredential, bIsPubliFolder, mailboxIdentifier);
                    string newMailboxFolderId = mailbox.GetConnectionFolderId();
                    if (newMailboxFolderId == null)
                    {
                        return null;
                    }
                    if (bIsOriginal)
                    {
                        if (sDBVersion == null)
                        {
                            throw new EswFindMailboxException("Cannot find mailbox in Active Directory. sDBVersion = null");
                        }
                        
                        if (!ESWUtils.IsProductNameContains(mailbox.GetExchangeProductName(), sDBVersion.Split('/')))
                        {
                            string exString = String.Format("Cannot find mailbox in Active Directory. ProductName = {0}, sDBVersion = {1}", mailbox.GetExchangeProductName(), sDBVersion);
                            throw new EswFindMailboxException(exString);
                        }
                    }
                    Logger.WriteLine("Reconnecting to mailbox");
                    // Points the stored RootId at the new manager, so every ObjId issued earlier
                    // for this mailbox is now served by this connection.
                    SetMailboxByObjId(mailboxFolderId, mailboxIdentifier, mailbox);
                    // The search is restricted to this mailbox's identifier with rootId 0, so the
                    // stored root entry is found even if another connection registered the same
                    // EWS id.
                    GetInfoByObjId(mailboxFolderId, ref mailbox, ref info, mailboxIdentifier, 0);
                    id = info.ID;
                    // The server-node id is taken back from the stored entry's parent, in case the
                    // host map gave a different value.
                    idFS = info.ID.Parent.Id;
                }

                Logger.WriteLine(String.Format("ServerVersion: {0}\nMailbox GUID: {1}", mailbox.GetExchangeProductName(), mailbox.MailboxGUID));

                //Event subscription
                Logger.WriteLine("Subscribing to OnFolderCreateInMailbox event...");
                // Each connection subscribes its own manager, so folder creation reported by that
                // manager reaches FolderCreationEvent.
                mailbox.OnFolderCreateInMailbox += FolderCreationEvent;

                Logger.WriteLine("New connection created");

                // An ObjId with id 0 marks the server node as top level; GetDataNode relies on
                // this parent id 0 to tell the server node from the mailbox node.
                idTmp = new ObjId();
                idTmp.Id = 0;
                idTmp.RootId = 0;

                ObjId idTmp2 = new ObjId();
                idTmp2.Id = idFS;
                idTmp2.RootId = idFS;

                // The server node carries the mailbox root's EWS id, so calls made on the server
                // node resolve to this mailbox through GetInfoByObjId.
                idTmp2.EWSid = id.EWSid;

                child.Clear();
                NodeInfo niServer = new NodeInfo();
                niServer.ObjectSource = sourceType;

                niServer.Description.DataState = DataState.RefrashChild;
                niServer.Description.obj_id = idTmp2;
                niServer.Description.Parent = idTmp;
                niServer.Description.RootId = idFS;
                niServer.Description.Alias = "Server";
                niServer.CountType = SubView.NONE;
                niServer.ListMode = ListMode.MODE_DEFAULT;
                niServer.IconId = 6;
                niServer.Type = 0;
                niServer.Name = host;
                // The Office 365 host is shown under a friendly name instead of its host name.
                if (niServer.Name == "outlook.office365.com")
                {
                    niServer.Name = "Office 365";
                }

                id.Type = 1;
                ni.Description.DataState = DataState.RefrashChild;
                ni.Description.obj_id = id;
                ni.Description.Parent = idTmp2;
                ni.Description.RootId = id.Id;
                ni.Description.Alias = "Mailbox";
                ni.CountType = SubView.NONE;
                ni.ListMode = ListMode.MODE_DEFAULT;
                ni.IconId = 9;
                ni.Type = 1;

                child.Add(ni);

                // Without an impersonated address, the node is named after the server-reported
                // primary address, with " (PF)" added for public folders, or after the computed
                // mailbox name when the server returns none.
                if (string.IsNullOrEmpty(smtp))
                {
                    string smtpOfMailbox = mailbox.GetPrimarySMTP();
                    if (bIsPubliFolder && !string.IsNullOrEmpty(smtpOfMailbox))
                    {
                        smtpOfMailbox += " (PF)";
                    }
                    ni.Name = string.IsNullOrEmpty(smtpOfMailbox) ? mailboxName : smtpOfMailbox;
                }
                else
                {
                    ni.Name = mailboxName;
                }

                Regex regVar = new Regex(@"@(\S*)");
                if (regVar.IsMatch(ni.Name))
                    mailbox.UserDomain = regVar.Match(ni.Name).Groups[1].Value;

                ConnectionNodes result = new ConnectionNodes(niServer, child);

                return result;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                // Non-Esw exceptions are wrapped so callers only see EswException from this
                // method.
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Folder kinds offered for folder creation; their icon ids are the values
        /// GetFolderTypeByID turns back into folder classes.
        /// </summary>
        public static List<FolderTypeIcon> GetFoldersTypeIcon()
        {
            return new List<FolderTypeIcon>
            {
                new FolderTypeIcon("@@MailAndPostText@@", IconID.ICON_TYPE_NOTEBOOK),
                new FolderTypeIcon("@@CalendarText@@", IconID.ICON_TYPE_PERSONAL),
                new FolderTypeIcon("@@ContactText@@", IconID.ICON_TYPE_CONTACT),
                new FolderTypeIcon("@@NoteText@@", IconID.ICON_TYPE_NOTE),
                new FolderTypeIcon("@@TaskText@@", IconID.ICON_TYPE_TASK),
                new FolderTypeIcon("@@JournalText@@", IconID.ICON_TYPE_JOURNAL),
            };
        }

        /// <summary>
        /// Returns the connection details of the mailbox that owns obj, including the stored
        /// password; null for a null or unregistered ObjId.
        /// </summary>
        public ServerInfo GetServerInfo(ObjId obj)
        {
            try
            {
                if (obj == null) return null;

                EntityInfo info = new EntityInfo();
                ESMailboxManager mailbox = null;

                // Like every public operation here, resolves the ObjId by its EWS id, with
                // obj.RootId choosing among duplicate entries, which also yields the owning
                // manager.
                if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
                {
                    return null;
                }
                ServerInfo si = new ServerInfo
                {
                    Domain = mailbox.Domain,
                    UserDomain = mailbox.UserDomain,
                    Version = mailbox.GetExchangeProductName(),
                    Password = mailbox.Password,
                    UserName = mailbox.UserName
                };

                return si;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Lists the child folders of a registered folder or mailbox, registers or refreshes each
        /// one in idTable, and returns them as folder nodes. Returns null when the parent is
        /// unknown or the server gives no folder list.
        /// </summary>
        public List<NodeInfo> GetSubLayer(ObjId obj)
        {
            try
            {
                EntityInfo info = new EntityInfo();
                ESMailboxManager mailbox = null;
                string objID = null;

                if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
                {
                    return null;
                }
                objID = info.ID.EWSid;

                List<injector.ExchangeWebServices.BaseFolderType> subFolders = mailbox.GetSubFoldersList(objID);

                if (subFolders == null)
                {
                    return null;
                }

                // At the mailbox root level, the public folder root is added as an extra child
                // when the manager can get it.
                if (obj.Id == info.ID.RootId)
                {
                    BaseFolderType root = null;
                    if (mailbox.TryToGetPublicFolder(ref root))
                    {
                        subFolders.Add(root);
                    }
                }

                List<NodeInfo> subNodes = new List<NodeInfo>(subFolders.Count);
                List<EntityInfo> subFoldersArray = new List<EntityInfo>(subFolders.Count);

                ObjId idTmp = null;
                foreach (injector.ExchangeWebServices.BaseFolderType folder in subFolders)
                {
                    // System folders are skipped unless SetShowSystemFolders(true) was called;
                    // skipped folders are not registered.
                    if (!bShowSystemFolders && ESMailboxManager.IsSystemFolder(folder))
                    {
                        Logger.WriteLine(String.Format("Skip system folder \"{0}\" type \"{1}\" ", folder.DisplayName, folder.FolderClass));
                        continue;
                    }

                    EntityInfo subInfo = new EntityInfo();
                    subInfo.mailboxIdentifier = mailbox.MailboxIdentifier;

                    ESMailboxManager testMailbox = null;
                    // The lookup is limited to this mailbox and ignores RootId, so a folder
                    // already listed keeps the id it got earlier instead of getting a new one.
                    if (GetInfoByObjId(folder.FolderId.Id, ref testMailbox, ref subInfo, mailbox.MailboxIdentifier, 0) == false)
                    {
                        lock (csIdCount)
                        {
                            ++idCount;
                            // New folders get a fresh id under this parent and root; counts the
                            // server did not send are stored as -1, which GetItemsCnt treats as
                            // unknown.
                            subInfo = new EntityInfo(
                                                idCount,
                                                obj.Id,
                                                obj.RootId,
                                                folder.FolderId.Id,
                                                folder.DisplayName,
                                                folder.TotalCountSpecified ? folder.TotalCount : -1,
                                                folder.ChildFolderCountSpecified ? folder.ChildFolderCount : -1,
                                                0,
                                                mailbox.MailboxIdentifier
                                            );
                        }
                    }
                    else
                    {
                        // Known folders keep their id but take the counts from this listing.
                        subInfo.itemCnt = folder.TotalCountSpecified ? folder.TotalCount : -1;
                        subInfo.folderCnt = folder.ChildFolderCountSpecified ? folder.ChildFolderCount : -1;
                    }


                    idTmp = subInfo.ID;

                    // Marks the id as a folder; ObjId is a reference type, so this also marks the
                    // id held by the entry added below.
                    idTmp.Type = 2;
                    subFoldersArray.Add(subInfo);

                    NodeInfo ni = new NodeInfo();
                    ni.ObjectSource = sourceType;

                    ni.Description.DataState = DataState.RefrashChild;
                    ni.Description.obj_id = idTmp;
                    ni.Description.Parent = obj;
                    ni.Description.RootId = obj.RootId;
                    ni.Description.Alias = "Folder";
                    ni.CountType = SubView.ITEMS;
                    ni.ListMode = ListMode.MODE_LIST;
                    // The icon follows the folder class, for example "IPF.Appointment" gives the
                    // calendar icon; folders without a class get the notebook icon.
                    ni.IconId = folder.FolderClass != null ? (int)GetIconByType(folder.FolderClass) : (int)IconID.ICON_TYPE_NOTEBOOK;
                    ni.Type = 2;
                    ni.Name = folder.DisplayName;
                    // base_id carries the mailbox RootId for the client.
                    ni.Description.base_id.Id = obj.RootId;

                    // With a handler attached, nodes go to it as they are built and the returned
                    // list stays empty.
                    if (OnGetNode != null)
                    {
                        OnGetNode(ni);
                    }
                    else
                    {
                        subNodes.Add(ni);
                    }
                }

                // Entries are written to idTable only after UpdateSubFoldersCnt has had the whole
                // batch; AddObjectToIdTable adds new ones and overwrites known ones.
                mailbox.UpdateSubFoldersCnt(ref subFoldersArray);
                foreach (EntityInfo ei in subFoldersArray)
                {
                    AddObjectToIdTable(ei);
                }
                return subNodes;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Returns the cached child-folder count, which is 0 for an unknown object and -1 when the
        /// server never reported it.
        /// </summary>
        public int GetSubCnt(ObjId obj)
        {
            try
            {
                ESMailboxManager mailbox = null;
                EntityInfo info = new EntityInfo();

                if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
                {
                    return 0;
                }

                return info.folderCnt;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Lists every item of a folder in pages of 100, registering each item and returning it as
        /// a row with list fields. Returns null for an unknown folder.
        /// </summary>
        public List<ItemInfo> GetItems(ObjId obj)
        {
            try
            {
                const int MAX_OBJ_COUNT = 100;
                ESMailboxManager mailbox = null;
                List<ItemInfo> child = new List<ItemInfo>(MAX_OBJ_COUNT);

                string objID = null;
                EntityInfo info = new EntityInfo();

                if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
                {
                    return null;
                }
                objID = info.ID.EWSid;

                int it = 0;
                while (true)
                {

                    // The offset grows by the size of each page; paging ends only when FindItems
                    // returns null, and that return hands back the rows collected so far.
                    List<injector.ExchangeWebServices.ItemType> items = mailbox.FindItems(objID, MAX_OBJ_COUNT, it);


                    if (items == null)
                    {
                        return child;
                    }

                    ObjId idTmp = null;

                    foreach (injector.ExchangeWebServices.ItemType item in items)
                    {
                        // This lookup reuses mailbox and info as outputs; objID was already
                        // copied, so overwriting info does not change the folder being paged.
                        if (GetInfoByObjId(item.ItemId.Id, ref mailbox, ref info, "", obj.RootId) == false)
                        {
                            lock (csIdCount)
                            {
                                ++idCount;
                                // New items are registered with this folder as parent and the
                                // folder's root; no type is passed, so the table entry keeps type
                                // 0.
                                idTmp = AddObjectToIdTable(idCount, obj.Id, obj.RootId, item.ItemId.Id, item.Subject);
                            }
                        }
                        else
                        {
                            idTmp = info.ID;
                        }

                        ItemInfo ni = new ItemInfo();
                        ni.ObjectSource = sourceType;

                        ni.Description.Type = 3;
                        ni.Description.obj_id = idTmp;
                        ni.Description.Parent = obj;
                        ni.Description.RootId = obj.RootId;
                        ni.Description.Alias = GetAliasByType(item.ItemClass);

                        ni.Data = FillDataItemInfo(item, mailbox);
                        ni.Name = !string.IsNullOrEmpty(item.Subject) ? item.Subject : "No subject";

                        // With a handler attached, rows go to it page by page and the returned
                        // list stays empty.
                        if (OnGetItem != null)
                        {
                            OnGetItem(ni);
                        }
                        else
                        {
                            child.Add(ni);
                        }
                    }
                    it += items.Count;
                }
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }


        /// <summary>
        /// Uses the cached item count, falling back to asking the server when the count is negative
        /// (unknown). Returns 0 for an unknown object.
        /// </summary>
        public int GetItemsCnt(ObjId obj)
        {
            try
            {
                ESMailboxManager mailbox = null;
                EntityInfo info = new EntityInfo();

                if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
                {
                    return 0;
                }

                if (info.itemCnt < 0)
                {
                    return GetItemsCntHard(obj);
                }

                return info.itemCnt;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Builds the preview of one item as a set of views: attachments, then either the decoded
        /// RTF body or the plain or HTML body, an empty text view for non-delivery reports, and
        /// always a property table last. TypeView collects the bit of each added view.
        /// </summary>
        public DataInfo GetDataItem(ObjId obj)
        {
            try
            {
                ESMailboxManager mailbox = null;
                string objID = null;
                EntityInfo info = new EntityInfo();
                List<injector.ExchangeWebServices.AttachmentType> attachments = null;

                if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
                {
                    return null;
                }
                objID = info.ID.EWSid;

                injector.ExchangeWebServices.ItemType item = mailbox.GetItem(objID);
                if (item == null)
                {
                    return null;
                }

                DataInfo result = new DataInfo();
                result.Description.TypeView = 0;
                result.Description.obj_id = info.ID;
                result.Description.Parent = info.ID.Parent;
                result.Description.RootId = info.ID.RootId;
                result.Description.Alias = GetAliasByType(item.ItemClass);
                result.Description.DataState = DataState.RefrashChild;
                result.ObjectSource = sourceType;

                // Attachment metadata is fetched whenever the item is read, because the HTML body
                // below also uses it to replace image links.
                attachments = mailbox.FindAttachments(item);
                // The attachment view is added whenever the item has an attachment collection,
                // even when the list fetched above is null and the view ends up empty.
                if (item.Attachments != null)
                {
                    Data datAttach = new Data();
                    datAttach.Type = ViewMode.MODE_ATTACH;
                    result.Description.TypeView |= (int)ViewMode.MODE_ATTACH;
                    datAttach.Caption = "@@AttachmentsPreviewMsg@@";
                    if (attachments != null)
                    {
                        foreach (AttachmentType at in attachments)
                        {
                            FileInfo addFile = new FileInfo();
                            // AType is 1 for an attached item and 0 for an attached file.
                            addFile.AType = (byte)(at is ItemAttachmentType ? 1 : 0);
                            addFile.Icon = IconID.ICON_TYPE_FILE;
                            addFile.Name = at.Name;

                            addFile.Body = mailbox.GetAttachmentContent(at);

                            datAttach.Files.Add(addFile);
                        }
                    }

                    result.Views.Add(datAttach);
                }

                if (item.Body != null)
                {
                    // Both extended properties must be present and the second must read as true
                    // for the RTF path to be tried.
                    ExtendedPropertyType rtfBody = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x1009);
                    ExtendedPropertyType isRtf = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0xe1f);

                    bool isDataWritedToView = false;
                    if (rtfBody != null && isRtf != null && Convert.ToBoolean((string)isRtf.Item))
                    {
                        // The RTF property value is base64 text; after decoding it is
                        // LZFu-compressed, and LZFu.decode returns the raw RTF bytes.
                        byte[] rtfToData = Convert.FromBase64String((string)rtfBody.Item);
                        byte[] decodedRtfData = LZFu.decode(rtfToData);
                        // The bytes are read with the system default code page only to inspect the
                        // header; the view keeps the original bytes.
                        string rtfString = Encoding.Default.GetString(decodedRtfData);
                        // RTF that wraps HTML is rejected here, so such items fall through to the
                        // HTML body view.
                        isDataWritedToView = IsRtfBodyFormat(rtfString);

                        if (isDataWritedToView)
                        {
                            Data datRtf = new Data();

                            datRtf.StringValue = Convert.ToBase64String(decodedRtfData);
                            datRtf.Type = ViewMode.MODE_RTF;
                            datRtf.Caption = "@@RtfBodyPreviewMsg@@";
                            result.Description.TypeView |= (int)datRtf.Type;
                            result.Views.Add(datRtf);
                        }
                    }

                    // Reached when there is no usable RTF, so exactly one body view is added for
                    // an item with a body.
                    if (!isDataWritedToView)
                    {
                        Data datBody = new Data();
                        // Body types other than text and HTML map to MODE_NONE, which still gets
                        // the HTML caption.
                        datBody.Type = GetViewModeByBodyType(item.Body.BodyType1);
                        datBody.Caption = datBody.Type == ViewMode.MODE_TEXT ? "@@PlainTextPreviewMsg@@" : "@@HtmlBodyPreviewMsg@@";
                        if (item.Body.Value != null)
                        {
                            datBody.StringValue = ESWUtils.ReplaceImgLinks(item.Body.Value, attachments);
                        }
                        else
                        {
                            datBody.StringValue = item.Body.Value ?? "";
                        }
                        result.Description.TypeView |= (int)datBody.Type;
                        result.Views.Add(datBody);
                    }
                }

                // Items whose class contains ".NDR" get an extra, empty plain-text view.
                if (item.ItemClass.Contains(".NDR"))
                {
                    Data datBody = new Data();
                    datBody.Type = ViewMode.MODE_TEXT;
                    datBody.Caption = "@@PlainTextPreviewMsg@@";
                    datBody.StringValue = "";
                    result.Description.TypeView |= (int)datBody.Type;
                    result.Views.Add(datBody);
                }

                // The property table is always added, so every returned DataInfo has at least this
                // view.
                Data datProps = new Data();
                datProps.Type = ViewMode.MODE_TABLE;
                datProps.Caption = "@@PropertiesPreviewMsg@@";
                Table tab = datProps.Table;
                tab.Columns.Add("@@PropertyPreviewMsg@@");
                tab.Columns.Add("@@ValuePreviewMsg@@");

                tab.Data = GetAllProperties(item, mailbox);
                result.Description.TypeView |= (int)datProps.Type;
                result.Views.Add(datProps);

                return result;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Looks only at the first 100 characters: a header such as "{\rtf1\ansi\fromhtml1 ..."
        /// returns false, and any string without that tag, including an empty one, returns true.
        /// </summary>
        private bool IsRtfBodyFormat(string rtfBody)
        {
            string firstTags = rtfBody.Substring(0, Math.Min(100, rtfBody.Length));
            if (firstTags.Contains("\\fromhtml1"))
                return false;

            return true;
        }

        /// <summary>
        /// Builds an HTML summary for a folder, mailbox or server node. Folder nodes (Id differs
        /// from RootId) show their child-folder count; root-level nodes show server version and
        /// host, plus user and mailbox for the mailbox node.
        /// </summary>
        public DataInfo GetDataNode(ObjId obj)
        {
            try
            {
                string msgBody = "";
                DataInfo result = new DataInfo
                {
                    ObjectSource = sourceType
                };

                ESMailboxManager mailbox = null;

                EntityInfo info = new EntityInfo();

                Data dat = new Data();

                if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
                {
                    return null;
                }

                if (obj.RootId != obj.Id)
                {
                    // Uses the cached child-folder count: 0 gives the empty message, 1 the
                    // singular form, anything else, including -1, the plural form with the number.
                    int cnt = info.folderCnt;
                    if (cnt == 0)
                    {
                        msgBody = string.Format("@@H3Tag|{0}|@@NoItemsMsg@@", info.name);
                    }
                    else if (cnt == 1)
                    {
                        msgBody = string.Format("@@H3Tag|{0}|@@SelectFolderMsg|1|@@", info.name);
                    }
                    else
                    {
                        msgBody = string.Format("@@H3Tag|{0}|@@SelectFoldersMsg|{1}|@@", info.name, cnt);
                    }

                    dat.StringValue = msgBody;
                    dat.Caption = "@@FolderInfoPreviewMsg@@";
                }
                else
                {
                    dat.StringValue = "@@ESStrings/ServerInfo/ServerVersion@@: " + mailbox.GetExchangeProductName()
                                     + "<br/>@@ESStrings/ServerInfo/Host@@: " + mailbox.Domain + "<br/>";
                    // Only the server node has a parent id of 0 (set in Connect), so any other
                    // root-level node is a mailbox.
                    if (obj.Parent.Id != 0)
                    {
                        if (string.IsNullOrEmpty(mailbox.Smtp))
                        {
                            dat.StringValue += string.Format(@"@@ESStrings/ServerInfo/Username@@: ""{0}""<br/>", mailbox.UserName);
                            dat.StringValue += string.Format(@"@@ESStrings/ServerInfo/Mailbox@@: {0}<br/>", mailbox.GetPrimarySMTP());
                        }
                        else
                        {
                            // A stored Smtp means the mailbox was opened by impersonation; the
                            // second format argument is not used by the format string.
                            dat.StringValue += string.Format(@"@@ESStrings/ServerInfo/Username@@: ""{0}""(using Impersonation)<br/>", mailbox.UserName);
                            dat.StringValue += string.Format(@"@@ESStrings/ServerInfo/Mailbox@@: {0} <br/>", mailbox.Smtp, mailbox.UserName);
                        }

                        dat.Caption = "@@MailboxInfoPreviewMsg@@";
                    }
                    else
                    {
                        dat.Caption = "@@TabPagesNames/ServerInfo@@";
                    }
                }

                dat.Type = ViewMode.MODE_TEXT_HTML;
                result.Views.Add(dat);


                return result;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Returns false for an unknown ObjId; otherwise the owning manager checks the XML against
        /// its mailbox.
        /// </summary>
        public bool IsOriginal(ObjId id, string inXML)
        {
            ESMailboxManager mailbox = null;
            EntityInfo info = new EntityInfo();
            ItemInfo rez = new ItemInfo();
            rez.ObjectSource = sourceType;

            if (!GetInfoByObjId(id.EWSid, ref mailbox, ref info, "", id.RootId))
            {
                return false;
            }

            return mailbox.IsOriginal(inXML);
        }

        /// <summary>
        /// Creates an item from XML either in the given folder or, for export to the original
        /// mailbox, in the folder path the XML describes. Normal creation bumps the folder's item
        /// count and registers the new item; export returns an empty row without registering
        /// anything. Returns null when the folder is unknown or creation fails.
        /// </summary>
        public ItemInfo CreateItemInFolder(ObjId objFolder, string inXml, bool bCheckSid = false, bool bExportToOriginal = false)
        {
            try
            {
                if (bDumpXML)       // debug stuff
                    Logger.WriteInputXML(inXml, 0);

                // Normal creation at the mailbox root is refused; only export to the original
                // mailbox may target it.
                if (objFolder.Id == objFolder.RootId && !bExportToOriginal)
                {
                    throw new EswExportToMailboxRootException("Can not create item in root folder");
                }

                ObjId id = null;
                injector.ExchangeWebServices.ItemType item;
                string parentFolder = null;
                EntityInfo info = new EntityInfo();
                ItemInfo rez = new ItemInfo();
                rez.ObjectSource = sourceType;
                ESMailboxManager mailbox = null;

                if (!GetInfoByObjId(objFolder.EWSid, ref mailbox, ref info, "", objFolder.RootId))
                {
                    return null;
                }

                // For export the target folder comes from the path in the XML, created by
                // CreateItemPath if needed; otherwise it is the chosen folder's EWS id.
                parentFolder = bExportToOriginal ? mailbox.CreateItemPath(inXml) : info.ID.EWSid;

                // The last argument is true for normal creation and false for export to the
                // original mailbox.
                item = mailbox.CreateNewItem(inXml, parentFolder, bCheckSid, !bExportToOriginal);
                if (item == null)
                {
                    return null;
                }

                if (bExportToOriginal)
                {
                    return rez;
                }

                // The count update and registration run under csIdTableLock, with csIdCount nested
                // inside, matching the order used elsewhere.
                lock (csIdTableLock)
                {
                    info.itemCnt++;
                    UpdateEntityInfo(info);
                    lock (csIdCount)
                    {
                        id = AddObjectToIdTable(++idCount, objFolder.Id, objFolder.RootId, item.ItemId.Id, item.Subject);
                    }
                }

                rez.Description.Type = 3;
                rez.Description.obj_id = id;
                rez.Description.Parent = objFolder;
                rez.Description.RootId = objFolder.RootId;
                rez.Description.Alias = GetAliasByType(item.ItemClass);

                rez.Data = FillDataItemInfo(item, mailbox);
                rez.Name = item.Subject.Length != 0 ? item.Subject : "No subject";

                return rez;
            }
            catch (EswException e)
            {
                Logger.WriteError(e, inXml);

                // Logs the XML from just past "</Subject>"; when that tag is missing IndexOf gives
                // -1, so logging starts at offset 9.
                int subjectIndexStart = inXml.IndexOf("</Subject>");//hack for huge ext props header
                Logger.WriteInputXML(inXml, subjectIndexStart + 10); //10 - size of "</Subject>" tag

                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e, inXml);

                int subjectIndexStart = inXml.IndexOf("</Subject>");//hack for huge ext props header
                Logger.WriteInputXML(inXml, subjectIndexStart + 10); //10 - size of "</Subject>" tag

                // WebException is rethrown unchanged so callers can react to transport errors;
                // everything else is wrapped.
                if (e is WebException)
                {
                    throw;
                }
                else
                {
                    throw new EswException(e.Message, e);
                }
            }
        }

        /// <summary>
        /// Creates, inside the mailbox that owns objMailbox, the folder path described by the XML,
        /// without registering anything in idTable.
        /// </summary>
        public void CreateFolderOriginal(ObjId objMailbox, string inXML)
        {
            try
            {
                ESMailboxManager mailbox = null;
                EntityInfo info = new EntityInfo();
                ItemInfo rez = new ItemInfo();
                rez.ObjectSource = sourceType;

                if (!GetInfoByObjId(objMailbox.EWSid, ref mailbox, ref info, "", objMailbox.RootId))
                {
                    throw new EswException("CreateFolderOriginal(): can`t find mailbox by objID");
                }
                mailbox.CreateItemPath(inXML);
            }
            catch (EswException e)
            {
                Logger.WriteLine(e.Message);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteLine(e.Message);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Creates a child folder whose class follows the chosen icon, bumps the parent's folder
        /// count and registers the new folder. Returns null for an empty name, an unknown parent or
        /// a failed creation.
        /// </summary>
        public NodeInfo CreateFolder(ObjId objFolder, string folderName, IconID iconId = IconID.ICON_TYPE_NOTEBOOK)
        {
            try
            {
                if (String.IsNullOrEmpty(folderName))
                {
                    return null;
                }

                ESMailboxManager mailbox = null;
                ObjId id = new ObjId();
                ObjId idTmp = null;
                EntityInfo info = new EntityInfo();

                // Lookup, server call, count update and registration all run under csIdTableLock,
                // so two concurrent creations in one parent cannot lose a count update.
                lock (csIdTableLock)
                {
                    if (GetInfoByObjId(objFolder.EWSid, ref mailbox, ref info, "", objFolder.RootId) == false)
                    {
                        return null;
                    }

                    // For example ICON_TYPE_CONTACT gives folder class "IPF.Contact".
                    string folderType = GetFolderTypeByID(iconId);

                    // The name is passed by ref, so the node below uses whatever name the manager
                    // leaves in folderName.
                    string ifid = mailbox.CreateFolder(info.ID.EWSid, ref folderName, folderType);
                    if (string.IsNullOrEmpty(ifid))
                    {
                        return null;
                    }


                    info.folderCnt++;
                    UpdateEntityInfo(info);
                    lock (csIdCount)
                    {
                        uint idType = 2; //Folders
                        // The new folder inherits the parent's RootId, which keeps it routed to
                        // the same mailbox manager.
                        idTmp = AddObjectToIdTable(++idCount, objFolder.Id, info.ID.RootId, ifid, folderName, 0, 0, idType);
                    }
                }

                NodeInfo rez = new NodeInfo();
                rez.ObjectSource = sourceType;

                rez.Description.DataState = DataState.RefrashChild;
                rez.Description.obj_id = idTmp;
                rez.Description.Parent = objFolder;
                rez.Description.RootId = idTmp.RootId;
                rez.Description.Alias = "Folder";
                rez.CountType = SubView.ITEMS;
                rez.ListMode = ListMode.MODE_LIST;
                rez.IconId = (int)iconId;
                rez.Type = 2;
                rez.Name = folderName;
                rez.Description.base_id.Id = idTmp.RootId;
                return rez;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Deletes an item on the server and then decrements the cached item count of its parent
        /// folder. Returns false when the server delete fails, and also when the parent cannot be
        /// found after the delete succeeded.
        /// </summary>
        public bool DeleteItem(ObjId objItem)
        {
            try
            {
                ESMailboxManager mailbox = null;
                EntityInfo info = new EntityInfo();

                if (GetInfoByObjId(objItem.EWSid, ref mailbox, ref info, "", objItem.RootId) == false)
                {
                    return false;
                }

                if (mailbox.DeleteItem(info.ID.EWSid) == false)
                {
                    return false;
                }

                // Parent must be an ObjId; the parent entry is found with the item's RootId and
                // its count is lowered under csIdTableLock.
                if (GetInfoByObjId(((ObjId)objItem.Parent).EWSid, ref mailbox, ref info, "", objItem.RootId) == false)
                {
                    return false;
                }

                lock (csIdTableLock)
                {
                    info.itemCnt--;
                    UpdateEntityInfo(info);
                }
                return true;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Same sequence as DeleteItem, lowering the parent's cached folder count instead.
        /// </summary>
        public bool DeleteFolder(ObjId objFolder)
        {
            try
            {
                ESMailboxManager mailbox = null;
                EntityInfo info = new EntityInfo();

                if (GetInfoByObjId(objFolder.EWSid, ref mailbox, ref info, "", objFolder.RootId) == false)
                {
                    return false;
                }

                if (mailbox.DeleteFolder(info.ID.EWSid) == false)
                {
                    return false;
                }

                if (GetInfoByObjId(((ObjId)objFolder.Parent).EWSid, ref mailbox, ref info, "", objFolder.RootId) == false)
                {
                    return false;
                }

                lock (csIdTableLock)
                {
                    info.folderCnt--;
                    UpdateEntityInfo(info);
                }
                return true;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }

        /// <summary>
        /// Renames on the server and then updates the cached name; non-Esw failures are wrapped as
        /// EswInternalException rather than EswException.
        /// </summary>
        public bool RenameFolder(ObjId objFolder, string newName)
        {
            try
            {
                ESMailboxManager mailbox = null;
                EntityInfo info = new EntityInfo();

                if (GetInfoByObjId(objFolder.EWSid, ref mailbox, ref info, "", objFolder.RootId) == false)
                {
                    return false;
                }

                if (mailbox.RenameFolder(info.ID.EWSid, newName) == false)
                {
                    return false;
                }

                info.name = newName;
                UpdateEntityInfo(info);
                return true;
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswInternalException(e.Message, e);
            }
        }

        /// <summary>
        /// Returns the item as XML produced by its owning manager, or null for an unknown ObjId.
        /// </summary>
        public string CreateItemXml(ObjId objItem)
        {
            try
            {
                ESMailboxManager mailbox = null;
                string itemId = null;
                EntityInfo info = new EntityInfo();

                if (GetInfoByObjId(objItem.EWSid, ref mailbox, ref info, "", objItem.RootId) == false)
                {
                    return null;
                }
                itemId = info.ID.EWSid;

                return mailbox.CreateItemXml(itemId);
            }
            catch (EswException e)
            {
                Logger.WriteError(e);
                throw;
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                throw new EswException(e.Message, e);
            }
        }
        /// <summary>
        /// Affects dates produced afterwards by FillDataItemInfo and AddRowToPropTable; already
        /// returned rows are unchanged.
        /// </summary>
        public void SetLocalTimeZone(bool flag)
        {
            isLocalTimeZone = flag;
        }

        /// <summary>
        /// Handles folder creation reported by a mailbox manager: registers the new folder under
        /// its parent and raises OnFolderCreate with a ready folder node. Does nothing without
        /// subscribers or when the parent is not registered.
        /// </summary>
        private void FolderCreationEvent(Object obj, ESMailboxManager.FolderCreateEventArgs folder)
        {
            Logger.WriteLine("FolderCreationEvent");

            if (OnFolderCreate == null)
            {
                Logger.WriteLine("OnFolderCreate == null");
                return;
            }

            ESMailboxManager mailbox = null;

            ObjId id = new ObjId();
            ObjId newFolderId = null;
            EntityInfo info = new EntityInfo();

            // The parent is looked up by EWS id across all mailboxes with rootId 0, which picks
            // the matching entry with the smallest RootId.
            lock (csIdTableLock)
            {
                //Get parent objID
                if (GetInfoByObjId(folder.ParentID, ref mailbox, ref info, "", 0) == false)
                {
                    return;
                }

                info.folderCnt++;
                UpdateEntityInfo(info);
                lock (csIdCount)
                {
                    // The new folder inherits the parent's RootId and is registered without a
                    // mailbox identifier.
                    newFolderId = AddObjectToIdTable(++idCount, info.ID.Id, info.ID.RootId, folder.ID, folder.Name);
                }
            }

            NodeInfo rez = new NodeInfo();
            rez.ObjectSource = sourceType;

            rez.Description.DataState = DataState.RefrashChild;
            rez.Description.obj_id = newFolderId;
            rez.Description.Parent = info.ID;
            rez.Description.RootId = newFolderId.RootId;
            rez.Description.Alias = "Folder";
            rez.CountType = SubView.ITEMS;
            rez.ListMode = ListMode.MODE_LIST;
            rez.IconId = (int)GetIconByType(folder.Type);
            rez.Type = 2;
            rez.Name = folder.Name;
            rez.Description.base_id.Id = newFolderId.RootId;

            // The sender passed on is this wrapper, not the mailbox manager that raised the
            // original event.
            OnFolderCreate(this, new FolderCreateEventArgs(rez));
        }

        /// <summary>
        /// Adds an entry or overwrites the existing one with the same EWS id; when the entry has a
        /// mailbox identifier, only an entry with an equal identifier counts as existing.
        /// </summary>
        private ObjId AddObjectToIdTable(EntityInfo ent)
        {
            KeyValuePair<String, EntityInfo> entTmp = idTable.Find(
                delegate(KeyValuePair<String, EntityInfo> x)
                {
                    if (x.Key != ent.ID.EWSid)
                        return false;
                    else if (!string.IsNullOrEmpty(ent.mailboxIdentifier)
                             && !x.Value.mailboxIdentifier.Equals(ent.mailboxIdentifier))
                        return false;
                    else
                        return true;
                }
                );
            // List.Find on a list of structs returns a default pair with a null Key when nothing
            // matches, which is how "not found" is detected.
            if (string.IsNullOrEmpty(entTmp.Key))
            {
                idTable.Add(new KeyValuePair<string, EntityInfo>(ent.ID.EWSid, ent));
            }
            else
            {
                UpdateEntityInfo(ent);
            }

            return ent.ID;
        }

        /// <summary>
        /// Convenience overload that builds the EntityInfo from separate values before adding it.
        /// </summary>
        private ObjId AddObjectToIdTable(ulong idObj, ulong idParent, ulong idMailbox, String idEWS, string name, int cntItem = 0, int cntFolder = 0, uint typeObj = 0, string mailboxIdentifier = "")
        {
            return AddObjectToIdTable(new EntityInfo(idObj, idParent, idMailbox, idEWS, name, cntItem, cntFolder, typeObj, mailboxIdentifier));
        }

        /// <summary>
        /// Points the RootId of the entry matching idObj (and mailboxIdentifier, when given) at
        /// outMailbox. Returns false when no such entry exists or the lookup throws.
        /// </summary>
        private bool SetMailboxByObjId(String idObj, string mailboxIdentifier, ESMailboxManager outMailbox)
        {
            try
            {
                KeyValuePair<String, EntityInfo> kvp = idTable.Find(
                    delegate(KeyValuePair<String, EntityInfo> x)
                    {
                        if (x.Key != idObj)
                            return false;
                        else if (!string.IsNullOrEmpty(mailboxIdentifier)
                            && !x.Value.mailboxIdentifier.Equals(mailboxIdentifier))
                            return false;
                        else
                            return true;
                    }
                    );

                if (!string.IsNullOrEmpty(kvp.Key))
                {
                    mapIdMailbox[kvp.Value.ID.RootId] = outMailbox;
                    return true;
                }

                return false;
            }
            catch (Exception /*e*/)
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves an EWS id to its entry and owning manager; returns false when no entry matches
        /// or its RootId has no manager. When several entries share the EWS id, rootId picks among
        /// them.
        /// </summary>
        private bool GetInfoByObjId(String idObj, ref ESMailboxManager outMailbox, ref EntityInfo entInfo, string mailboxIdentifier = "", ulong rootId = 0)
        {
            try
            {
                List<KeyValuePair<String, EntityInfo>> kvp = idTable.FindAll(
                    delegate(KeyValuePair<String, EntityInfo> x)
                    {
                        if (x.Key != idObj)
                            return false;
                        else if (!string.IsNullOrEmpty(mailboxIdentifier)
                            && !x.Value.mailboxIdentifier.Equals(mailboxIdentifier))
                            return false;
                        else
                            return true;
                    }
                    );

                if (kvp.Count == 0)
                {
                    return false;
                }

                EntityInfo entI = kvp[0].Value;
                foreach (KeyValuePair<String, EntityInfo> k in kvp)
                {
                    // The subtraction is on ulong, so a RootId below rootId wraps to a huge
                    // distance. The result is the entry with the smallest RootId at or above
                    // rootId; if none is at or above it, the first match stays. For rootId 5 and
                    // RootIds 3, 7, 9 in that order, 7 is chosen.
                    if (k.Value.ID.RootId >= rootId && entI.ID.RootId - rootId > k.Value.ID.RootId - rootId)
                    {
                        entI = k.Value;
                    }
                }

                entInfo = entI;
                // A RootId missing from mapIdMailbox throws KeyNotFoundException, which the catch
                // turns into false.
                outMailbox = mapIdMailbox[entI.ID.RootId];
                return true;
            }
            catch (Exception /*e*/)
            {
                return false;
            }
        }

        /// <summary>
        /// Two-step lookup from GUID to mailbox id to manager; a missing key at either step returns
        /// false.
        /// </summary>
        private bool GetMailboxByGuid(string guid, ref ESMailboxManager outMailbox)
        {
            try
            {
                ulong key = mapGuidMailboxId[guid];
                outMailbox = mapIdMailbox[key];
            }
            catch (KeyNotFoundException /*e*/)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Replaces the table entry that matches the EWS id (and mailbox identifier, when set) with
        /// entInfo, so counters changed on a copy are written back.
        /// </summary>
        private bool UpdateEntityInfo(EntityInfo entInfo)
        {
            try
            {
                int tmpi = idTable.FindIndex(
                    delegate(KeyValuePair<String, EntityInfo> x)
                    {
                        if (x.Key != entInfo.ID.EWSid)
                            return false;
                        else if (!string.IsNullOrEmpty(entInfo.mailboxIdentifier)
                            && !x.Value.mailboxIdentifier.Equals(entInfo.mailboxIdentifier))
                            return false;
                        else
                            return true;
                    }
                    );
                // A new pair is stored because KeyValuePair is immutable; the entry keeps its
                // position in the list.
                idTable[tmpi] = new KeyValuePair<String, EntityInfo>(entInfo.ID.EWSid, entInfo); ;
            }
            catch (KeyNotFoundException /*e*/)
            {
                return false;
            }
            return true;

        }

        /// <summary>
        /// Compares exact runtime types, so a subclass of one of these folder types gets the
        /// default folder icon.
        /// </summary>
        private IconID GetIconByType(injector.ExchangeWebServices.BaseFolderType folder)
        {
            if (folder.GetType() == typeof(FolderType))
            {
                return IconID.ICON_TYPE_NOTEBOOK;
            }

            if (folder.GetType() == typeof(CalendarFolderType))
            {
                return IconID.ICON_TYPE_PERSONAL;
            }

            if (folder.GetType() == typeof(TasksFolderType))
            {
                return IconID.ICON_TYPE_TASK;
            }

            if (folder.GetType() == typeof(ContactsFolderType))
            {
                return IconID.ICON_TYPE_CONTACT;
            }

            return IconID.ICON_TYPE_FOLDER;
        }

        /// <summary>
        /// Same exact-type matching for items; unmatched item types get the folder icon.
        /// </summary>
        private IconID GetIconByType(injector.ExchangeWebServices.ItemType item)
        {
            if (item.GetType() == typeof(CalendarItemType))
            {
                return IconID.ICON_TYPE_PERSONAL;
            }

            if (item.GetType() == typeof(MessageType))
            {
                return IconID.ICON_TYPE_MAIL;
            }

            if (item.GetType() == typeof(ContactItemType))
            {
                return IconID.ICON_TYPE_CONTACT;
            }

            if (item.GetType() == typeof(TaskType))
            {
                return IconID.ICON_TYPE_TASK;
            }

            return IconID.ICON_TYPE_FOLDER;
        }

        /// <summary>
        /// Maps a folder or item class to an icon. Checks run in order and the first hit wins:
        /// "IPF.Note" gives the notebook icon, "IPM.Note.SMIME" the mail icon, and "IPM.Post.Rss"
        /// the HTTP icon because "Rss" is tested before "Post". Matching is case-sensitive; an
        /// empty class gives the folder icon.
        /// </summary>
        private IconID GetIconByType(string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                return IconID.ICON_TYPE_FOLDER;
            }

            if (type == "IPF")
            {
                return IconID.ICON_TYPE_ROOT_FOLDER;
            }

            if (type.Contains(".Note"))
            {
                if (type.IndexOf("IPM") < 0)
                {
                    return IconID.ICON_TYPE_NOTEBOOK;
                }
                else
                {
                    return IconID.ICON_TYPE_MAIL;
                }
            }

            if (type.Contains("NOTE.FAX"))
            {
                return IconID.ICON_TYPE_MAIL;
            }

            if (type.Contains("Appointment") || type.Contains("Schedule"))
            {
                return IconID.ICON_TYPE_PERSONAL;
            }

            if (type.Contains("Contact"))
            {
                return IconID.ICON_TYPE_CONTACT;
            }

            if (type.Contains("StickyNote") || type.Contains("InkNotes"))
            {
                return IconID.ICON_TYPE_NOTE;
            }

            if (type.Contains("Task"))
            {
                return IconID.ICON_TYPE_TASK;
            }

            if (type.Contains("Journal") || type.Contains("Activity"))
            {
                return IconID.ICON_TYPE_JOURNAL;
            }

            if (type.Contains("DistList"))
            {
                return IconID.ICON_TYPE_LIST;
            }

            if (type.Contains("Rss"))
            {
                return IconID.ICON_TYPE_HTTP;
            }

            if (type.Contains("Post"))
            {
                return IconID.ICON_TYPE_POST;
            }

            return IconID.ICON_TYPE_FOLDER;
        }

        /// <summary>
        /// Builds the list columns for one item row: class icon, attachment clip, subject, sender,
        /// display-to, and creation time. The order of the added fields is the column order the
        /// client receives.
        /// </summary>
        private List<Field> FillDataItemInfo(injector.ExchangeWebServices.ItemType item, ESMailboxManager mailbox)
        {
            List<Field> allFields = new List<Field>(FLDCNT);
            Field fld;

            fld = new Field();
            fld.Name = @"@@Column1Msg@@";
            fld.Icon = (int)GetIconByType(item.ItemClass);
            fld.Type = (int)FieldInfo.TYPE_FIELD_ISIMG;
            fld.ColumnMask.Add(FieldInfo.FIELD_MASK_COL2);
            allFields.Add(fld);

            fld = new Field();
            fld.Name = @"@@Column6Msg@@";
            fld.ColumnMask.Add(FieldInfo.FIELD_MASK_COL2);
            fld.Type = (int)FieldInfo.TYPE_FIELD_ATTACH;

            // When the extended property is present, it overrides the item's HasAttachments flag;
            // bool.Parse accepts "True" or "False" in any case and throws for anything else.
            ExtendedPropertyType att = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0xE1B);//0x0E1B - has attachs
            if (att != null)
            {
                item.HasAttachments = bool.Parse((string)att.Item);
            }

            if (item.HasAttachments)
            {
                fld.Icon = (int)AttachIconType.AIT_CLIP;
            }

            allFields.Add(fld);

            fld = new Field();
            fld.Name = @"@@Column2Msg@@";
            fld.Text = item.Subject;
            fld.ColumnMask.Add(FieldInfo.FIELD_MASK_COL3);
            fld.Type = FieldInfo.TYPE_FIELD_TEXT;
            allFields.Add(fld);

            fld = new Field();
            fld.Name = @"@@Column4Msg@@";
            // Messages show the From mailbox name; other items fall back to an extended property,
            // and the sender stays empty when that property is missing too.
            if (item is MessageType && ((MessageType)item).From != null)
            {
                fld.Text = ((MessageType)item).From.Item.Name;
            }
            else
            {
                ExtendedPropertyType senderName = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0xc1a);
                if (senderName != null)
                {
                    fld.Text = (string)senderName.Item;
                }
            }

            fld.ColumnMask.Add(FieldInfo.FIELD_MASK_COL3);
            fld.Type = FieldInfo.TYPE_FIELD_TEXT;
            allFields.Add(fld);

            fld = new Field();
            fld.Name = @"@@Column5Msg@@";
            fld.Text = item.DisplayTo;
            fld.ColumnMask.Add(FieldInfo.FIELD_MASK_COL3);
            fld.Type = FieldInfo.TYPE_FIELD_TEXT;
            allFields.Add(fld);

            fld = new Field();
            fld.Name = @"@@Column7Msg@@";
            fld.ColumnMask.Add(FieldInfo.FIELD_MASK_COL4);
            fld.ColumnMask.Add(FieldInfo.FIELD_MASK_COL3);
            fld.Type = FieldInfo.TYPE_FIELD_DATE;
            // Creation time is shown converted to local time unless SetLocalTimeZone(false) was
            // called.
            fld.Text = isLocalTimeZone ? item.DateTimeCreated.ToLocalTime().ToString() : item.DateTimeCreated.ToString();
            fld.Time = isLocalTimeZone ? item.DateTimeCreated.ToLocalTime() : item.DateTimeCreated;
            allFields.Add(fld);

            return allFields;
        }

        /// <summary>
        /// Asks the manager for the item count, used when the cached count is unknown; returns 0
        /// for an unknown folder.
        /// </summary>
        private int GetItemsCntHard(ObjId obj)
        {
            ESMailboxManager mailbox = null;
            EntityInfo info = new EntityInfo();
            if (GetInfoByObjId(obj.EWSid, ref mailbox, ref info, "", obj.RootId) == false)
            {
                return 0;
            }

            return mailbox.GetItemsCntHard(info.ID.EWSid);
        }

        /// <summary>
        /// Exact matches on the item class, except that any class containing "IPM.Schedule" counts
        /// as an appointment; unknown and empty classes give the message alias.
        /// </summary>
        private string GetAliasByType(string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                return "&Message";
            }

            if (type == "IPM.Note")
            {
                return "&Message";
            }

            if (type == "IPM.Appointment" || type.Contains("IPM.Schedule"))
            {
                return "Appo&intment";
            }

            if (type == "IPM.Contact")
            {
                return "Co&ntact";
            }

            if (type == "IPM.StickyNote")
            {
                return "Stic&ky note";
            }

            if (type == "IPM.Task")
            {
                return "&Task";
            }

            return "&Message";
        }

        /// <summary>
        /// Text maps to plain text and HTML to HTML; any other body type gives MODE_NONE.
        /// </summary>
        private ViewMode GetViewModeByBodyType(BodyTypeType bodyType)
        {
            switch (bodyType)
            {
                case BodyTypeType.Text:
                    return ViewMode.MODE_TEXT;

                case BodyTypeType.HTML:
                    return ViewMode.MODE_TEXT_HTML;

                default:
                    return ViewMode.MODE_NONE;
            }
        }

        /// <summary>
        /// Formats a value as a table row: null is skipped, bool becomes "Yes" or "No", DateTime
        /// uses the pattern "dd MMM, yyyy HH:mm:ss" in local time or in UTC with " GMT" appended,
        /// and anything else uses ToString.
        /// </summary>
        private void AddRowToPropTable(ref System.Collections.Generic.List<System.Collections.Generic.List<String>> strTable, string propName, object/*String*/ value)
        {
            if (value == null) { return; }

            if (value is bool)
            {
                AddRowToPropTable(ref strTable, new string[] { propName, (bool)value ? "Yes" : "No" });
            }
            else if (value is DateTime)
            {
                AddRowToPropTable(ref strTable, new string[] { propName, isLocalTimeZone ? ((System.DateTime)value).ToLocalTime().ToString("dd MMM, yyyy HH:mm:ss") : ((System.DateTime)value).ToUniversalTime().ToString("dd MMM, yyyy HH:mm:ss") + " GMT" });
            }
            else
            {
                AddRowToPropTable(ref strTable, new string[] { propName, value.ToString() });
            }
        }

        /// <summary>
        /// Adds a row built from the array; the array must have at least two entries, the property
        /// name and its value.
        /// </summary>
        private void AddRowToPropTable(ref System.Collections.Generic.List<System.Collections.Generic.List<String>> strTable, string[] strVals)
        {
            System.Collections.Generic.List<String> strRow = new System.Collections.Generic.List<String>();

            foreach (String str in strVals)
            {
                strRow.Add(str);
            }
            // A row is skipped when its value is empty or when the same name with the same value
            // is already present; the same name with a different value adds a second row.
            if (!strTable.Exists(
                    delegate(System.Collections.Generic.List<String> s)
                    {
                        if (s[0] != strRow[0]) return false;
                        if (s[1] != strRow[1]) return false;

                        return true;
                    }
                    )
                    && !string.IsNullOrEmpty(strRow[1])
               )
            {
                strTable.Add(strRow);
            }
        }

        /// <summary>
        /// Turns an icon back into a folder class with "IPF." prefix: ICON_TYPE_MAIL gives
        /// "IPF.Note", ICON_TYPE_TASK gives "IPF.Task", and unlisted icons give "IPF.Note".
        /// </summary>
        private String GetFolderTypeByID(IconID iconID)
        {
            String result = "IPF.";

            switch (iconID)
            {
                case IconID.ICON_TYPE_NOTEBOOK:
                case IconID.ICON_TYPE_MAIL:
                    result += "Note";
                    break;
                case IconID.ICON_TYPE_PERSONAL:
                    result += "Appointment";
                    break;
                case IconID.ICON_TYPE_CONTACT:
                    result += "Contact";
                    break;
                case IconID.ICON_TYPE_NOTE:
                    result += "StickyNote";
                    break;
                case IconID.ICON_TYPE_TASK:
                    result += "Task";
                    break;
                case IconID.ICON_TYPE_JOURNAL:
                    result += "Journal";
                    break;
                default:
                    result += "Note";
                    break;
            }
            return result;
        }

        /// <summary>
        /// Parameters for the public folder: fixed GUID, current credentials, no impersonation, and
        /// the fastest client access server as host.
        /// </summary>
        private ConnectionParameters GetConnectionParametersForPublicFolder()
        {
            Logger.WriteLine("*Getting connection parameters for PublicFolder*");
            ConnectionParameters result = new ConnectionParameters();
            try
            {
                result.guid = Diagnostics.PF_GUID;
                result.IsPublicFolder = true;
                result.bUseDefaultCredentials = true;
                result.bUseImpersonation = false;
                result.casServers = GetCasServers();
                // When GetCasServers returns null, reading Count throws and the catch marks the
                // result as not connected, the same outcome as an empty list.
                if (result.casServers.Count > 0)
                {
                    result.domain = result.casServers[0];
                }
                else
                {
                    result.IsConnected = false;
                }
            }
            catch (Exception e)
            {
                Logger.WriteError(e);
                result.IsConnected = false;
            }

            return result;
        }

        /// <summary>
        /// Adds calendar rows: required attendees as To with DisplayTo as fallback, optional
        /// attendees as Cc with DisplayCc as fallback, resources as Bcc, the sender property, and a
        /// plain list of required attendee addresses.
        /// </summary>
        private void GetCalendarProperties(ref System.Collections.Generic.List<System.Collections.Generic.List<String>> strTable, CalendarItemType item)
        {
            var toRecipients = GetMimeList(item.RequiredAttendees);
            if (String.IsNullOrEmpty(toRecipients))
                toRecipients = item.DisplayTo;
            AddRowToPropTable(ref strTable, new string[] { "MIME To", toRecipients });

            var cc = GetMimeList(item.OptionalAttendees);
            if (String.IsNullOrEmpty(cc))
                cc = item.DisplayCc;
            AddRowToPropTable(ref strTable, new string[] { "MIME Cc", cc });

            var bcc = GetMimeList(item.Resources);
            AddRowToPropTable(ref strTable, new string[] { "MIME Bcc", bcc });

            // sender
            ExtendedPropertyType from = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0xc1a);
            if (from != null)
                AddRowToPropTable(ref strTable, "From", (string)from.Item);

            if (item.RequiredAttendees != null)
            {
                string recip = "";
                foreach (AttendeeType at in item.RequiredAttendees)
                {
                    recip += at.Mailbox.EmailAddress + "; ";
                }

                // Each address is followed by "; ", so the list keeps a trailing separator.
                AddRowToPropTable(ref strTable, new string[] { "RequiredAttendees", recip });
            }

        }

        /// <summary>
        /// Adds contact rows: list properties joined by ", ", name parts, instant messaging and
        /// phone entries named by their key, and up to three kinds of postal address.
        /// </summary>
        private void GetContactProperties(ref System.Collections.Generic.List<System.Collections.Generic.List<string>> strTable, ContactItemType item)
        {
            int i = 1;
            string propData = "";

            if (item.Categories != null)
            {
                propData = "";
                foreach (string str in item.Categories)
                    propData += str + ", ";
                // TrimEnd removes every trailing comma and space, so ["A", "B"] gives "A, B";
                // trailing commas or spaces inside the last value are removed too.
                propData = propData.TrimEnd(new char[] { ',', ' ' });
                AddRowToPropTable(ref strTable, "Categories", propData);
            }

            if (item.Children != null)
            {
                propData = "";
                foreach (string str in item.Children)
                    propData += str + ", ";
                propData = propData.TrimEnd(new char[] { ',', ' ' });
                AddRowToPropTable(ref strTable, "Children", propData);
            }

            if (item.Companies != null)
            {
                propData = "";
                foreach (string str in item.Companies)
                    propData += str + ", ";
                propData = propData.TrimEnd(new char[] { ',', ' ' });
                AddRowToPropTable(ref strTable, "Companies", propData);
            }

            AddRowToPropTable(ref strTable, "CompanyName", item.CompanyName);

            if (item.CompleteName != null)
            {
                AddRowToPropTable(ref strTable, "FirstName", item.CompleteName.FirstName);
                AddRowToPropTable(ref strTable, "FullName", item.CompleteName.FullName);
                AddRowToPropTable(ref strTable, "Initials", item.CompleteName.Initials);
                AddRowToPropTable(ref strTable, "LastName", item.CompleteName.LastName);
                AddRowToPropTable(ref strTable, "MiddleName", item.CompleteName.MiddleName);
                AddRowToPropTable(ref strTable, "Nickname", item.CompleteName.Nickname);
                AddRowToPropTable(ref strTable, "Suffix", item.CompleteName.Suffix);
                AddRowToPropTable(ref strTable, "Title", item.CompleteName.Title);
                AddRowToPropTable(ref strTable, "YomiFirstName", item.CompleteName.YomiFirstName);
                AddRowToPropTable(ref strTable, "YomiLastName", item.CompleteName.YomiLastName);
            }

            if (item.ImAddresses != null)
            {
                foreach (ImAddressDictionaryEntryType im in item.ImAddresses)
                {
                    AddRowToPropTable(ref strTable, im.Key.ToString(), im.Value);
                }
            }

            if (item.PhoneNumbers != null)
            {
                foreach (PhoneNumberDictionaryEntryType ph in item.PhoneNumbers)
                {
                    AddRowToPropTable(ref strTable, ph.Key.ToString(), ph.Value);
                }
            }

            // Address rows are named by position: the first entry as Business, the second as Home,
            // and the third and any later ones as Other, because the name is not reset after the
            // third.
            if (item.PhysicalAddresses != null)
            {
                i = 1;
                string strAddrType = "BusinessAddress";

                foreach (PhysicalAddressDictionaryEntryType ph in item.PhysicalAddresses)
                {
                    if (i == 2) strAddrType = "HomeAddress";
                    if (i == 3) strAddrType = "OtherAddress";

                    AddRowToPropTable(ref strTable, strAddrType + "City", ph.City);
                    AddRowToPropTable(ref strTable, strAddrType + "CountryOrRegion", ph.CountryOrRegion);
                    AddRowToPropTable(ref strTable, strAddrType + "PostalCode", ph.PostalCode);
                    AddRowToPropTable(ref strTable, strAddrType + "State", ph.State);
                    AddRowToPropTable(ref strTable, strAddrType + "Street", ph.Street);
                    i++;
                }
            }

            // sender
            ExtendedPropertyType from = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0xc1a);
            if (from != null)
                AddRowToPropTable(ref strTable, "From", from.Item);
        }

        /// <summary>
        /// Formats attendees as "\"&lt;Name&gt;\" &lt;&lt;EmailAddress&gt;&gt;; " each, dropping
        /// the angle-bracket part when the address is empty; a null array gives "".
        /// </summary>
        private string GetMimeList(AttendeeType[] attendees)
        {
            if (attendees == null) return "";
            var mime = "";
            foreach (var at in attendees)
            {
                mime += "\"" + at.Mailbox.Name + "\"";
                if (!string.IsNullOrEmpty(at.Mailbox.EmailAddress))
                {
                    mime += " <" + at.Mailbox.EmailAddress + ">";
                }
                mime += "; ";
            }
            return mime;
        }
        /// <summary>
        /// Same format for plain address lists; the empty result for null makes AddRowToPropTable
        /// skip the row.
        /// </summary>
        private string GetMimeList(EmailAddressType[] recipients)
        {
            if (recipients == null)
                return "";
            var mime = "";
            foreach (var ma in recipients)
            {
                mime += "\"" + ma.Name + "\"";
                if (!string.IsNullOrEmpty(ma.EmailAddress))
                {
                    mime += " <" + ma.EmailAddress + ">";
                }
                mime += "; ";
            }
            return mime;
        }
        /// <summary>
        /// Messages get sender, conversation topic and To, Cc and Bcc lists; other items only get
        /// the sender from the extended property.
        /// </summary>
        private void GetItemProperties(ref System.Collections.Generic.List<System.Collections.Generic.List<string>> strTable, ItemType item)
        {
            if (item is MessageType)
            {
                var msg = item as MessageType;
                if (msg.Sender != null)
                    AddRowToPropTable(ref strTable, new string[] { "From", msg.Sender.Item.Name });
                AddRowToPropTable(ref strTable, new string[] { "ConversationTopic", msg.ConversationTopic });

                // email recipients
                var toRecipients = GetMimeList(msg.ToRecipients);
                AddRowToPropTable(ref strTable, new string[] { "MIME To", toRecipients });
                var cc = GetMimeList(msg.CcRecipients);
                AddRowToPropTable(ref strTable, new string[] { "MIME Cc", cc });
                var bcc = GetMimeList(msg.BccRecipients);
                AddRowToPropTable(ref strTable, new string[] { "MIME Bcc", bcc });
            }
            else // NoteType
            {
                // sender
                ExtendedPropertyType from = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0xc1a);
                if (from != null)
                    AddRowToPropTable(ref strTable, "From", from.Item);
            }
        }
        /// <summary>
        /// Joins companies and contacts with "; ", keeping the trailing separator.
        /// </summary>
        private void GetTaskProperties(ref System.Collections.Generic.List<System.Collections.Generic.List<string>> strTable, TaskType item)
        {
            if (item.Companies != null)
            {
                string str = "";
                foreach (string companyName in item.Companies)
                {
                    str += companyName + "; ";
                }
                AddRowToPropTable(ref strTable, new string[] { "Companies", str });
            }
            if (item.Contacts != null)
            {
                string str = "";
                foreach (string contact in item.Contacts)
                {
                    str += contact + "; ";
                }
                AddRowToPropTable(ref strTable, new string[] { "Contacts", str });
            }
        }
        /// <summary>
        /// Only one specialised set is added, checked in the order calendar, contact, task, with
        /// the generic item rows for everything else.
        /// </summary>
        private void GetSpecialProperties(ref System.Collections.Generic.List<System.Collections.Generic.List<string>> strTable, ItemType item)
        {
            if (item is CalendarItemType) // calendar
            {
                GetCalendarProperties(ref strTable, item as CalendarItemType);
                return;
            }

            if (item is ContactItemType) // contact
            {
                GetContactProperties(ref strTable, item as ContactItemType);
                return;
            }

            if (item is TaskType) // task
            {
                GetTaskProperties(ref strTable, item as TaskType);
                return;
            }

            GetItemProperties(ref strTable, item);
        }

        /// <summary>
        /// Builds the property table: each extended property known to KnownExtendedProperties
        /// becomes a row named without its "PidLid" or "PidTag" prefix, then submit-time cleanup,
        /// To and body rows, and the rows specific to the item type.
        /// </summary>
        private List<List<String>> GetAllProperties(injector.ExchangeWebServices.ItemType item, ESMailboxManager mailbox)
        {
            System.Collections.Generic.List<System.Collections.Generic.List<String>> strTable = new System.Collections.Generic.List<System.Collections.Generic.List<string>>();

            int propTag;
            string propSet;
            string udtName;

            foreach (injector.ExchangeWebServices.ExtendedPropertyType prop in item.ExtendedProperty)
            {
                // determine property name based on get-functions
                propTag = 0;
                // A tag arrives as hex text, so "0x0037" loses its "0x" and parses to 55;
                // properties without a tag use their numeric property id.
                if (prop.ExtendedFieldURI.PropertyTag != null)
                    propTag = Convert.ToInt32(prop.ExtendedFieldURI.PropertyTag.Substring(2), 16);
                else
                    propTag = prop.ExtendedFieldURI.PropertyId;

                propSet = prop.ExtendedFieldURI.PropertySetId;
                // A distinguished property set, when specified, replaces PropertySetId with the
                // set looked up by its name.
                if (prop.ExtendedFieldURI.DistinguishedPropertySetIdSpecified)
                    propSet = DefaultExtendedPropertySet.GetDefaultExtendedPropertySetByName(prop.ExtendedFieldURI.DistinguishedPropertySetId.ToString());

                KnownExtendedPropertyInfo? propInfo = KnownExtendedProperties.Instance().GetKnownExtendedPropertyInfo(
                                new ExtendedPropertyDefinition(
                                                    propSet,
                                                    propTag,
                                                    prop.ExtendedFieldURI.PropertyType)
                                            );

                // Properties not found in KnownExtendedProperties are left out of the table.
                if (propInfo.HasValue)
                {
                    // For example "PidTagSubject" becomes "Subject".
                    udtName = propInfo.Value.CanonicalNames.Replace("PidLid", "").Replace("PidTag", "");

                    AddRowToPropTable(ref strTable, udtName, prop.Item);
                }
            }

            // When MessageFlags has the Submit bit set, all ClientSubmitTime rows are removed; the
            // flags row must hold a decimal integer, or int.Parse throws.
            if (strTable.Find(
                    delegate(System.Collections.Generic.List<String> x)
                    {
                        if (x[0] == "MessageFlags") return true;
                        return false;
                    }
                    ) != null)
            {
                if ((int.Parse(strTable.Find(
                        delegate(System.Collections.Generic.List<String> x)
                        {
                            if (x[0] == "MessageFlags") return true;
                            return false;
                        }
                        )[1]) & (int)MessageFlags.Submit
                        ) == (int)MessageFlags.Submit
                    )
                {
                    strTable.RemoveAll(
                        delegate(System.Collections.Generic.List<String> x)
                        {
                            if (x[0] == "ClientSubmitTime") return true;
                            return false;
                        }
                        );
                }
            }

            // add helper
            AddRowToPropTable(ref strTable, "To", item.DisplayTo);

            // The body row is named after its body type, such as "HTML" or "Text".
            if (item.Body != null)
                AddRowToPropTable(ref strTable, new string[] { item.Body.BodyType1.ToString(), item.Body.Value });

            GetSpecialProperties(ref strTable, item);

            return strTable;
        }

        /// <summary>
        /// Picks the account name to connect as: the name part of the user name, or the current
        /// Windows user when it is empty and default credentials are used. When it equals the name
        /// part of smtp, ignoring case, smtp is cleared so the account's own mailbox is opened.
        /// </summary>
        private string GetUserName(string username, bool bDefaultCredential, ref string smtp, bool keepDomainInUsername)
        {
            string name = ESWUtils.GetNameFromAddress(username, keepDomainInUsername);

            if (String.IsNullOrEmpty(name))
            {
                if (bDefaultCredential)
                {
                    name = ESWUtils.GetCurrentUsername();
                }
            }

            if (name.Equals(ESWUtils.GetNameFromAddress(smtp, keepDomainInUsername), StringComparison.OrdinalIgnoreCase))
            {
                smtp = null;
            }

            return name;
        }

        /// <summary>
        /// Display name of the mailbox node: the address with " (PF)" for public folders, or
        /// "user@host" when no address is given.
        /// </summary>
        private string GetMailboxName(string userName, string smtp, string domain, bool bIsPublicFolder)
        {
            String pfNamePart = bIsPublicFolder ? " (PF)" : "";
            if (String.IsNullOrEmpty(smtp))
            {
                return userName + "@" + domain + pfNamePart;
            }
            else
            {
                return smtp + pfNamePart;
            }
        }

        private string GetMailboxIdentifier(string userName, string smtp, string host, string domain, bool bIsPublicFolder)
        {
            String pfNamePart = bIsPublicFolder ? " (PF)" : "";
            userName = string.IsNullOrEmpty(domain) ? userName : domain + "\\" + userName;
            if (String.IsNullOrEmpty(smtp))
            {
                return userName + "@" + host + pfNamePart;
            }
            else
            {
                return smtp + pfNamePart;
            }
        }

        /// <summary>
        /// Only the "dumpxml" key is recognised, case-sensitively, and its value is ignored; other
        /// keys are skipped.
        /// </summary>
        public void ParseInitParams(List<InitParam> listParams)
        {
            foreach (InitParam param in listParams)
            {
                if (param.Key == "dumpxml")
                {
                    bDumpXML = true;
                }
            }
        }

        public event ItemPageDelegate OnReadedItemsPage;
    }

}
