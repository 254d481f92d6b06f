/*
 * Converts between an XML description of a mailbox item and the web-service ItemType objects, in
 * both directions. On the read side, a constructor loads the XML and, if parsing fails, retries
 * once after NormalizeXmlString strips bad characters and stray '<'. GetItem then hands the Item
 * node to a type-specific parser from XmlParserFactory. Next it may swap the item type for some
 * classes and server versions, and finally it adds CommonProps, ItemClass, extended properties and
 * attachments. On the write side, GetXml builds an Item element from CommonProps plus the
 * type-specific section. The Exchange version, together with the mailbox manager held in
 * BaseXmlParser.m_MailBox, decides which properties are kept, rewritten or dropped.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using injector.ExchangeWebServices;
using injector.eswrapper.LZFU;

#endregion

namespace injector.eswrapper.xmlparser
{
  /// <summary>
  /// Parser for the generic Item element: it dispatches to the factory's type-specific parser and
  /// adds everything shared by all item types; m_itemType, set during GetItem, later filters
  /// extended properties.
  /// </summary>
  internal class XmlItemParser : XmlParser
  {
    /// <summary>
    /// Create parser for XML with Item  
    /// </summary>
    /// <param name="xmlData"> XML as string  </param>
    /// <param name="esm">Mailbox manager </param>
    /// <param name="ver"> version of Exchange server </param>
    public XmlItemParser(string xmlData, ESMailboxManager esm = null, ExchangeVersion ver = ExchangeVersion.ES2016)
    {
      // Any failure while loading, including a second failed parse after normalization, surfaces
      // as EswBadXMLException carrying the original message and exception.
      try
      {
        ESWUtils.DebugXML(ref xmlData);
        // Load xml with Item
        m_XmlDoc = new XmlDocument();
        // With no resolver, loading does not fetch external DTDs or entities referenced by the
        // document.
        m_XmlDoc.XmlResolver = null;
        // The flag starts false so LoadXmlDoc may normalize and retry exactly once.
        bool wasNormalized = false;
        LoadXmlDoc(xmlData, ref wasNormalized);
        // Create node Item
        SetNode(m_XmlDoc.SelectSingleNode("//Item"));
        // Set parser`s type and tag
        m_parserType = ItemTypesEnum.Item;
        m_parserTag = "Item";
        // Set Exchange server
        BaseXmlParser.m_MailBox = esm;
        verES = ver;
      }
      catch (Exception e)
      {
        throw new EswBadXMLException(e.Message, e);
      }
    }

    /// <summary>
    /// Loads m_XmlDoc from markup or a location; on XmlException it normalizes the text and calls
    /// itself again with normalized set, and if that second load also fails the flag is reset and
    /// the exception propagates.
    /// </summary>
    private void LoadXmlDoc(string xmlData, ref bool normalized)
    {
      try 
      {
        // wordaround for path usage
        if (xmlData[0] == '<')
        {
          // Text starting with '<' is treated as the XML itself; anything else goes to Load as a
          // file path or URI.
          m_XmlDoc.LoadXml(xmlData);
        } 
        else 
        {            
          m_XmlDoc.Load(xmlData);
        }
      } 
      catch(XmlException)
      {
        // A true flag means this call is already the retry, so it must not normalize again.
        if (normalized)
        {
          // don't allow recursive normalization
          normalized = false;
          throw;
        }
        // Only XmlException triggers the retry; other exceptions, such as a missing file, pass
        // straight up to the constructor.
        xmlData = NormalizeXmlString(xmlData);
        normalized = true;
        LoadXmlDoc(xmlData, ref normalized);
      }
    }


    /// <summary>
    /// Remove all invalid characters and normalized tags from XML as string
    /// </summary>
    /// <param name="text">XML as string</param>
    /// <returns>Normalized as XML as string</returns>
    public string NormalizeXmlString(string text)
    {
      // Null and empty input both become an empty string rather than null.
      if (String.IsNullOrEmpty(text))
      {
        return "";
      }
      // Removes unpaired UTF-16 surrogate halves (a low half with no high half before it, or a
      // high half with no low half after it), control characters other than tab, LF and CR, DEL
      // through U+009F, and U+FEFF, U+FFFE and U+FFFF.
      var rex = new Regex(
        @"(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]"
        + @"|[\uD800-\uDBFF](?![\uDC00-\uDFFF])"
        + @"|[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F\uFEFF\uFFFE\uFFFF]",
        RegexOptions.Compiled
      );
      // remove invalid chars
      string s = rex.Replace(text, "");
      // terminate two-digit hex character references with ';'
      
      Regex regex = new Regex(@"&#x([A-Za-z0-9][A-Za-z0-9])(?=[^;])(?![A-Za-z0-9]*;)");
      // Matches "&#x" plus two alphanumerics followed by some non-';' character and by no ';'
      // after further alphanumerics; e.g. "&#x41 " becomes "&#x41; " while "&#x41B;" stays. A
      // reference at the very end of the string has no following character and is left alone.
      s = regex.Replace(s, match =>
      {
        return "&#x" + match.Groups[1].Value + ";";
      });
      // normalize tags
      Regex reTag = new Regex(@"(<)(?=(\w+).*(&gt;))"); // find '<' which should be '&lt;'
      // A '<' matches only if a word follows it and "&gt;" appears later on the same line, since
      // '.' does not cross newlines; closing tags like "</b>" never match because '/' is not a
      // word character.
      MatchCollection matches = reTag.Matches(s);
      // Walking matches from last to first keeps the indices of earlier matches valid, because
      // each replacement lengthens the string only after them.
      for (int i = matches.Count - 1; i >= 0; i--)
      {
        Match m = matches[i];
        string tag = m.Groups[2].Value;
        // is '<' opening tag? Find closing pair
        int closeTag = s.IndexOf("</" + tag + ">", m.Groups[2].Index, StringComparison.OrdinalIgnoreCase);
        if (closeTag == -1)
        {
          // no pair, so we should replace '<' on '&lt;'  length of '<' is 1!
          s = reTag.Replace(s, "&lt;", m.Groups[1].Length, m.Groups[1].Index);
        }
      }
      return s;
    }

    /// <summary>
    /// Create parser for XML with Item  
    /// </summary>
    /// <param name="node"> XML node with Item </param>
    /// <param name="ver"> version of Exchange server </param>
    public XmlItemParser(XmlNode node = null, ExchangeVersion ver = ExchangeVersion.ES2016)
    {
      // Builds a parser over an existing node without loading a document or setting
      // BaseXmlParser.m_MailBox, so methods that read the server version rely on a manager
      // assigned earlier.
      SetNode(node);
      m_parserType = ItemTypesEnum.Item;
      m_parserTag = "Item";
      verES = ver;
    }

    /// <summary>
    /// Get ID of Mailbox, from which Item was extracted
    /// </summary>
    /// <returns>ID of Mailbox</returns>
    public string GetMailboxGUID()
    {
      return TryToGetNodeValue("MailboxGUID", m_node);
    }

    /// <summary>
    /// Get the version of Exchange, from which Item was imported
    /// </summary>
    /// <returns>DB version of Exchange</returns>
    public string GetDBVersion()
    {
      return TryToGetNodeValue("DBVersion", m_node);
    }

    /// <summary>
    /// Get path  to Item in exported folder
    /// </summary>
    /// <returns>Path to Item in exported folder</returns>
    public string GetItemPath()
    {
      return TryToGetNodeValue("ItemPath", m_node);
    }

    /// <summary>
    /// Check if destination folder is Publik
    /// </summary>
    /// <returns>True if publik</returns>
    public bool IsPublicFolderDestination()
    {
      string mailboxGuid = TryToGetNodeValue("MailboxGUID", m_node);
      // Public-folder destinations are marked by the literal "PublicFolder" in the MailboxGUID
      // node instead of a GUID.
      if (mailboxGuid == "PublicFolder")
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// Replaces the item built by the type-specific parser when its class cannot be stored as that
    /// type on the target version; the checks run in order, so later ones see an item already
    /// replaced by earlier ones.
    /// </summary>
    private void GetItemTypeOfItem(ref ItemType item, string strItemClass)
    {
      if (string.IsNullOrEmpty(strItemClass))
      {
        return;
      }

      //Note appointment:"IPM.Activity"
      if (strItemClass.Contains("IPM.Document") ||
          strItemClass.Contains("IPM.Activity") ||
          strItemClass.Contains("IPM.StickyNote") ||
          (strItemClass.Contains("IPM.Schedule") && verES < ExchangeVersion.ES2010 
            && BaseXmlParser.m_MailBox.GetServerVersionInfo().MajorBuildNumber != 436 
            && BaseXmlParser.m_MailBox.GetServerVersionInfo().MinorVersion == 1) ||
          (strItemClass.Contains("IPM.Sharing") && verES < ExchangeVersion.ES2010) ||
          (strItemClass.Contains("IPM.InkNotes") && verES < ExchangeVersion.ES2010) ||
          (strItemClass.Contains("IPM.InfoPath") && verES < ExchangeVersion.ES2010) ||
          (strItemClass.Contains("IPM.DistList") && verES == ExchangeVersion.ES2007SP1 && BaseXmlParser.m_MailBox.GetServerVersionInfo().MajorBuildNumber < 311) ||
          (strItemClass.ToLower().Contains("report") &&  verES < ExchangeVersion.ES2010) ||
          (strItemClass.Contains("Request") && verES < ExchangeVersion.ES2010 
            && BaseXmlParser.m_MailBox.GetServerVersionInfo().MajorBuildNumber != 436 
            && BaseXmlParser.m_MailBox.GetServerVersionInfo().MinorVersion == 1))
      {
        // Matching classes become a plain ItemType; if the original was a MessageType its extended
        // properties and sender fields are carried across, otherwise everything the specific
        // parser set is dropped. Example: "IPM.StickyNote" on any version, or "IPM.Sharing" below
        // ES2010.
        var mail = item as MessageType;

        item = new ItemType();
        item.ItemClass = strItemClass;

        if (mail != null)
        {
          GetExtProperties(ref item, mail);
        }
      }

      //
      // We have different Exchange 2013 buildnnumbers on EWS - 
      // one - 15.00.0775.034, where this trick doesn`t work
      // another - 15.00.0516.028, where  this trick works
      // majorVersion in both is the same - 8
      //
      if (strItemClass.Contains("IPM.DistList") && BaseXmlParser.m_MailBox.GetServerVersionInfo().MajorVersion == 8)
    {
      // On a server reporting major version 8, a distribution list becomes a MessageType when the
      // minor version is above 1, or is 1 with build 311 or later; only the class is kept.
      if (BaseXmlParser.m_MailBox.GetServerVersionInfo().MinorVersion > 1 || (BaseXmlParser.m_MailBox.GetServerVersionInfo().MinorVersion == 1 &&
          BaseXmlParser.m_MailBox.GetServerVersionInfo().MajorBuildNumber >= 311))
      {
        item = new MessageType { ItemClass = strItemClass };
        }
      }

      if (strItemClass.Contains("IPM.Post") && verES == ExchangeVersion.ES2007)
      {
        // On ES2007 posts become a plain ItemType in the same way, copying extended properties and
        // sender fields when the parsed item was a PostItemType.
        var post = item as PostItemType;

        item = new ItemType();
        item.ItemClass = strItemClass;

        if (post != null)
        {
         GetExtProperties(ref item, post);
        }
      }

      // For meeting responses on ES2010SP1 or earlier, two SystemTime named properties are added
      // from the local clock, now and one hour later, both formatted with a literal 'Z'; e.g.
      // 10:00 gives T10:00:00Z and T11:00:00Z.
      if (strItemClass.Contains("Meeting.Resp") && verES <= ExchangeVersion.ES2010SP1)
      {
        var listExtProps = new List<ExtendedPropertyType>
                               {
                                 CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 0x820D, MapiPropertyTypeType.SystemTime, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                                 CreateExtendedProperty("00062002-0000-0000-C000-000000000046", 0x820E, MapiPropertyTypeType.SystemTime, DateTime.Now.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ"))
                               };
        AddExtendedPropsToItem(ref item, listExtProps);
      }
    }

    /// <summary>
    /// Overload method of base class. 
    /// This method create DataType for xml structure of Item 
    /// </summary>
    /// <returns>DataType fro Item</returns>
    public override ItemType GetItem()
    {
        // Order matters: the class-based swap runs before GetProperties because it may create a
        // new object, which would discard anything set earlier; ItemClass is then overwritten,
        // extended properties added, and attachments attached last.
        ItemType item = null;
        // Get item type  
        m_itemType = GetItemType(m_node.SelectSingleNode("ItemType"));
        // Create parser for specific item type
        XmlParser parser = XmlParserFactory.CreateXmlParser(m_itemType, m_node, verES);
        if (parser == null)
        {
          throw new EswException("Can`t create xml parser for item");
        }
        // Get item from specific parser 
        item = parser.GetItem();

        // Try to get ItemClass of XML item 
        var strItemClass = TryToGetNodeValue("ItemClassType", m_node);

        //Need for fix of Items,which should exported as message and can`t do it with
        //old (before ES2010) informations
        GetItemTypeOfItem(ref item, strItemClass);

        // Get item global properties, which are common all item types 
        GetProperties(ref item);

        // Items nested inside an Attachment element follow different ItemClass rules in
        // IsNeedToChangeItemClass.
        bool isAttachment = m_node.ParentNode != null && m_node.ParentNode.Name == "Attachment";

        if (IsNeedToChangeItemClass(strItemClass, isAttachment))
        {
          // When allowed, the class text from the XML wins over whatever class the specific parser
          // or the swap set.
          item.ItemClass = strItemClass;
        }

        // Get item extended properties 
        GetExtProperties(ref item);

        item.Attachments = GetAttachments();
        return item;
    }

    /// <summary>
    /// Get item attachment XML
    /// </summary>
    /// <returns>Attachmen XML node</returns>
    public AttachmentType[] GetAttachments()
    {
      // Returns null both when there are no Attachment nodes and when none of them parse, so
      // callers never see an empty array.
      XmlNodeList nodes = m_node.SelectNodes("CommonProps/Attachments/Attachment");
      if (nodes.Count == 0)
      {
        return null;
      }


      var attachments = new List<AttachmentType>();
      for (int i = 0; i < nodes.Count; i++)
      {
        // Attachments whose parser returns null are skipped and the rest kept in document order.
        AttachmentType attachment = GetAttachment(nodes[i]);
        if (attachment != null)
        {
            attachments.Add(attachment);
        }
      }

      if (attachments.Count == 0)
      {
        return null;
      }
      return attachments.ToArray();
    }

    /// <summary>
    /// Get item common properties 
    /// </summary>
    /// <param name="item">type of base class - ItemType fro basic item</param>
    /// <returns>Error code from enam ParserError</returns>
    public override ParserError GetProperties(ref ItemType item)
    {
        // Collects the RTF, date and icon values as extended properties in this list and adds them
        // to the item in one call at the end.
        var listExtProps = new List<ExtendedPropertyType>();

        // Returns NoNode with the item untouched when there is no node or no CommonProps section.
        if (m_node == null)
        {
            return ParserError.NoNode;
        }

        XmlNode commonProps = m_node.SelectSingleNode("CommonProps");

        if (commonProps == null)
        {
            return ParserError.NoNode;
        }
        // create container for value
        string val = "";

        // Item body
        XmlNode body = commonProps.SelectSingleNode("Body");
       
        // HtmlBody wins when non-empty, otherwise PlainBody; with both empty Body is set to null,
        // while a missing Body node leaves item.Body as it was.
        if (body != null)
        {
          XmlNode htmlBody = body.SelectSingleNode("HtmlBody");
          XmlNode plainBody = body.SelectSingleNode("PlainBody");
          BodyType bodyT = new BodyType();
          if (htmlBody != null && htmlBody.InnerText.Length > 0)
          {
            var base64html = htmlBody.InnerText;
            if (verES <= ExchangeVersion.ES2010SP3)
            {
              // Up to ES2010SP3 every literal "&#8203;" entity is removed from the HTML text.
              RemoveEmptySymbolsFromHtml(ref base64html);
            }
            bodyT.Value = base64html;
            bodyT.BodyType1 = BodyTypeType.HTML;
          }
          else if (plainBody != null && plainBody.InnerText.Length > 0)
          {
            bodyT.Value = plainBody.InnerText;
            bodyT.BodyType1 = BodyTypeType.Text;
          }
          else
          {
            bodyT = null;
          }
          item.Body = bodyT;
        }

        // Item categories
        XmlNodeList categories = commonProps.SelectNodes("Categories/Category");
        if (categories != null && categories.Count > 0)
        {
            var listcat = new string[categories.Count];
            for (int i = 0; i < categories.Count; i++)
            {
                listcat[i] = categories[i].InnerText;
            }
            item.Categories = listcat;
        }

        // Item culture
        if (TryToGetNodeValue(ref val, "Culture", commonProps))
        {
            item.Culture = val;
        }

        // Item importance
        if (TryToGetNodeValue(ref val, "Importance", commonProps))
        {
            item.Importance = GetEnumByName<ImportanceChoicesType>(val);
            item.ImportanceSpecified = true;
        }

        // Set if reminder is set
        if (TryToGetNodeValue(ref val, "ReminderIsSet", commonProps))
        {
            // Only the exact text "1" counts as set; "true" or "0" both give false.
            item.ReminderIsSet = ((val == "1") ? true : false);
            item.ReminderIsSetSpecified = true;
        }

        // Set reminder time
        if (TryToGetNodeValue(ref val, "ReminderMinutesBeforStart", commonProps))
        {
            // The element name "ReminderMinutesBeforStart" is spelled the same way in
            // GetCommonXml, so reader and writer must change together.
            item.ReminderMinutesBeforeStart = val;
        }

        // Reminder due by
        XmlNode rdb = commonProps.SelectSingleNode("ReminderDueBy");
        if (rdb != null)
        {
            // Parsed with German culture conventions (day before month), matching how GetCommonXml
            // writes the value.
            item.ReminderDueBy = DateTime.Parse(rdb.InnerText, new CultureInfo("de-DE", false));
            item.ReminderDueBySpecified = true;
        }
        else
        {
            // An absent ReminderDueBy explicitly clears the Specified flag, even if the specific
            // parser had set it.
            item.ReminderDueBySpecified = false;
        }

        // Item sensitivity
        if (TryToGetNodeValue(ref val, "Sensitivity", commonProps))
        {
            item.Sensitivity = GetEnumByName<SensitivityChoicesType>(val);
            item.SensitivitySpecified = true;
        }

        // Item subject
        if (TryToGetNodeValue(ref val, "Subject", commonProps))
        {
            item.Subject = val;
        }

        // Getting Rtf extended Property, which is must be restored with other logic
        // Try to get RTF property node from xml
        if (TryToGetNodeValue(ref val, "Body/RtfBody", commonProps) && val.Length>0)
        {
          // add RTF flag property
          listExtProps.Add(CreateExtendedProperty(
                0x0E1F,
                MapiPropertyTypeType.Boolean,
                (object)"true"));
          // RtfBody holds base64 of uncompressed RTF; it is decoded, compressed with LZFu,
          // re-encoded as base64 and stored under tag 0x1009 next to a boolean 0x0E1F set to true.
          // GetCommonXml reverses this with LZFu.decode.
          byte[] rtfBodyOriginal = System.Convert.FromBase64String(val);
          byte[] b = LZFu.encode(rtfBodyOriginal);
          listExtProps.Add(CreateExtendedProperty(
              0x1009,
              MapiPropertyTypeType.Binary, 
              (object)System.Convert.ToBase64String(b)));
        }

        // Date and time of creatin
        if (TryToGetNodeValue(ref val, "DateTimeCreated", commonProps))
        {
          // Each date node is parsed with German culture, adjusted to UTC and written as
          // "yyyy-MM-ddTHH:mm:ssZ" into a SystemTime property under the tag given here.
          listExtProps.Add(CreateExtendedProperty(
              0x3007,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }

        // Date and time Item sent
        if (TryToGetNodeValue(ref val, "DateTimeSent", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x0039,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }

        // Date and time Item receved
        if (TryToGetNodeValue(ref val, "DateTimeReceived", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x0E06,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }

        // Date and Lost time of delivery
        if (TryToGetNodeValue(ref val, "DateTimeDelivery", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x0010,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }

        if (TryToGetNodeValue(ref val, "DateTimeReport", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x0032,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }

        // Date and time of provider submit
        if (TryToGetNodeValue(ref val, "DateTimeProviderSubmit", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x0048,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }

        if (TryToGetNodeValue(ref val, "DateTimeOriginalSubmit", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x004E,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }

        if (TryToGetNodeValue(ref val, "DateTimeOriginalDelivery", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x0055,
              MapiPropertyTypeType.SystemTime,
              (object)DateTime.Parse(val, new CultureInfo("de-DE", false), DateTimeStyles.AdjustToUniversal).ToString("yyyy-MM-ddTHH:mm:ssZ")));
        }
        // IconIdx is passed as text for an Integer property; no numeric check happens here.
        if (TryToGetNodeValue(ref val, "IconIdx", commonProps))
        {
          listExtProps.Add(CreateExtendedProperty(
              0x1080,
              MapiPropertyTypeType.Integer,
              (object)val.ToString()));
        }
        AddExtendedPropsToItem(ref item, listExtProps);
        return ParserError.OK;
     }

    private void RemoveEmptySymbolsFromHtml(ref string html)
    {
      html = html.Replace("&#8203;", string.Empty);
    }

    /// <summary>
    /// Turns a hex string into bytes two digits at a time and returns base64; e.g. "0A1B" gives
    /// bytes 0x0A, 0x1B and "Chs=". An odd trailing digit is ignored and a non-hex pair throws
    /// FormatException.
    /// </summary>
    private static string GetObjectIdStringFromUid(string id)
    {
      var bytes = new byte[id.Length / 2];
      for (var i = 0; i < id.Length / 2; i++)
      {
        byte b = byte.Parse(id.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier);
        bytes[i] = b;
      }
      return Convert.ToBase64String(bytes);
    }


    /// <summary>
    /// Get item external global properties 
    /// </summary>
    /// <param name="item">type of base class - ItemType fro basic item</param>
    /// <returns>Error code from enam ParserError</returns>
    public ParserError GetExtProperties(ref ItemType item)
    {
        // When there are no ExtendedProp nodes it returns NoNode early, so no meeting global id is
        // added either.
        XmlNodeList nodeExtProps = m_node.SelectNodes("ExtendedProps/ExtendedProp");
        if (nodeExtProps.Count == 0)
        {
            return ParserError.NoNode;
        }

        var listExtProps = new List<ExtendedPropertyType>();

        string tagStringId, valStr, typeStr;

        foreach (XmlNode node in nodeExtProps)
        {
            tagStringId = "";
            valStr = "";
            typeStr = "";
            // A property needs Value, Tag and Type child nodes; otherwise it falls through to the
            // warning below.
            if (TryToGetNodeValue(ref valStr, "Value", node)
                && TryToGetNodeValue(ref tagStringId, "Tag", node)
                && TryToGetNodeValue(ref typeStr, "Type", node))
            {
                // && binds tighter than ||, so the property is kept when both value and tag are
                // non-empty, or when IsRequiredProperty accepts the tag even with an empty value.
                if (!String.IsNullOrEmpty(valStr) && !String.IsNullOrEmpty(tagStringId) || IsRequiredProperty(tagStringId))
                {
                // Convert strings to this same specific types
                MapiPropertyTypeType propType = GetEnumByName<MapiPropertyTypeType>(typeStr);
                uint tagIntId;
                try
                {
                    // The tag is read as hexadecimal, e.g. "0037001F" gives 0x0037001F; text that
                    // is not hex lands in the catch.
                    tagIntId = (uint)(Convert.ToInt32(tagStringId, 16));
                }
                catch (Exception)
                {
                    // tag can`t parse as integer
                    // This suit a pattern Type="Float" Tag="Custum property"
                    // We should get GUID from pattern then
                    var strId = "";
                    // Non-numeric tags are treated as string-named properties and need a GUID
                    // node; without one they are dropped without a warning.
                    if (TryToGetNodeValue(ref strId, "GUID", node))
                    {
                      listExtProps.Add(
                            CreateExtendedProperty(strId, tagStringId, propType, valStr));
                    }
                    continue;
                }
              // Take tag id old PropId 
              var propId = (int)(tagIntId > 0xffff ? tagIntId >> 16 : tagIntId);
              // Reject properties
              if (!CheckPropertyForCurrentExchangeVersion(propId))
              {
                continue;
              }

              // May rewrite valStr for specific ids before the property is built.
              NeedToChangeTagValue(propId, ref valStr);

              // Check form zero to 2^15 - tag id
              if (propId < 0x8000)
              {
                // Ids below 0x8000 become tagged properties; higher ids become named properties
                // and need a GUID node, or a warning is traced and the property skipped.
                listExtProps.Add(CreateExtendedProperty(propId, propType, valStr));
              }
              else
              {
                var strId = "";
                // Get GUID of tag from ExtProp node
                if (TryToGetNodeValue(ref strId, "GUID", node))
                {
                  listExtProps.Add(CreateExtendedProperty(strId, propId, propType, valStr));
                }
                else
                {
                  Trace.WriteLine("[WARNING] Bad xml: no GUID for prop ");
                }
              }
              // This continue skips the bad-xml warning for every property that reached this
              // point.
              continue;
                }
            }
            // Reached when a required child node is missing, or when value or tag is empty and the
            // tag is not required.
            Trace.WriteLine("[WARNING] Bad xml: bad ExtProps ");
        }
        // Set ExtProps of item
        AddGlobalObjectIdForMeetingResponse(ref item, ref listExtProps);
        AddExtendedPropsToItem(ref item, listExtProps);
        return ParserError.OK;
    }

     /// <summary>
     /// Copies a message's extended properties to the replacement item, adds the sender's display
     /// name and address as string properties 0x0C1A and 0x0C1F, and takes over the message's
     /// ItemClass. When From is present, its Item must be present too.
     /// </summary>
     public ParserError GetExtProperties(ref ItemType item, MessageType email)
     {
       var listExtProps = new List<ExtendedPropertyType>();
       AddExtendedPropsToItem(ref item, email.ExtendedProperty);
       if (email.From != null)
       {
         listExtProps.Add(CreateExtendedProperty(
             0x0C1A,
             MapiPropertyTypeType.String,
             (object)email.From.Item.Name));
         listExtProps.Add(CreateExtendedProperty(
             0x0C1F,
             MapiPropertyTypeType.String,
             (object)email.From.Item.EmailAddress));
       }
       AddExtendedPropsToItem(ref item, listExtProps);
       item.ItemClass = email.ItemClass;
       return ParserError.OK;
     }

     /// <summary>
     /// Same as the message overload but also writes the sender name under 0x0042; the ItemClass
     /// stays as the caller set it.
     /// </summary>
     public ParserError GetExtProperties(ref ItemType item, PostItemType post)
     {
       var listExtProps = new List<ExtendedPropertyType>();
       AddExtendedPropsToItem(ref item, post.ExtendedProperty);
       if (post.From != null)
       {
         listExtProps.Add(CreateExtendedProperty(
             0x0C1A,
             MapiPropertyTypeType.String,
             (object)post.From.Item.Name));
         listExtProps.Add(CreateExtendedProperty(
             0x0C1F,
             MapiPropertyTypeType.String,
             (object)post.From.Item.EmailAddress));
         listExtProps.Add(CreateExtendedProperty(
             0x0042,
             MapiPropertyTypeType.String,
             (object)post.From.Item.Name));
       }
       AddExtendedPropsToItem(ref item, listExtProps);
       return ParserError.OK;
     }

     /// <summary>
     /// For classes containing "Schedule.Meeting", builds a global object id from a fixed hex
     /// prefix plus the 32 hex digits of a fresh GUID, converts it with GetObjectIdStringFromUid,
     /// and stores it as named Binary property id 3 under the fixed property-set GUID. Each call
     /// yields a different id, and ItemClass must be non-null.
     /// </summary>
     private void AddGlobalObjectIdForMeetingResponse(ref ItemType item,
        ref List<ExtendedPropertyType> listExtProps)
    {
        if (item.ItemClass.Contains("Schedule.Meeting"))
        {
            var uid = "040000008200E00074C5B7101A82E008000000000000000000000000000000000000000010000000";
            var guid = Guid.NewGuid();
            uid += guid.ToString().ToUpper().Replace("-", "");
            var globalId = GetObjectIdStringFromUid(uid);
            listExtProps.Add(CreateExtendedProperty(
                "6ED8DA90-450B-101B-98DA-00AA003F1305", 3, MapiPropertyTypeType.Binary, globalId));
        }
    }

    /// <summary>
    /// Create Item basic node structure
    /// </summary>
    /// <param name="item">Item for Item XML node</param>
    /// <returns>Created XML node</returns>
    public  override XmlNode GetXml(ItemType item)
    {
      // Writes the reverse direction: an Item element whose ItemType text comes from
      // GetTypeOfItem, then CommonProps, then the type-specific section. The specific parser is
      // always created for ES2007 regardless of verES, and if the factory returns null only
      // CommonProps are written.
      XmlNode newNode = m_XmlDoc.CreateElement("Item");
      XmlNode nType = newNode.AppendChild(m_XmlDoc.CreateElement("ItemType"));
      nType.InnerText = GetTypeOfItem(item);
      XmlParser parser = XmlParserFactory.CreateXmlParser(
        GetItemType(nType), newNode, ExchangeVersion.ES2007);
      newNode.AppendChild(GetCommonXml(item));
      if (parser != null)
      {
        // разные данные для Post и для Contact и т.д.
        XmlNode typeNode = parser.GetXml(item);
        newNode.AppendChild(typeNode);
      }
      return newNode;
    }

    /// <summary>
    /// Create commonprops XML section for XML of Item
    /// </summary>
    /// <param name="item">item for XML commonprops</param>
    /// <returns>XML node</returns>
    private XmlNode GetCommonXml(ItemType item)
    {
        // Elements are appended in a fixed order, with names matching those GetProperties reads,
        // so renaming one side breaks the round trip.
        XmlNode commonProps = m_XmlDoc.CreateElement("CommonProps");

        //Attachments


        if (item.Attachments != null && item.Attachments.Length > 0)
        {
            // Attachment XML comes from a fresh XmlAttachmentParser for ES2016 and covers all of
            // the item's attachments.
            var attParser = new XmlAttachmentParser(null,  ExchangeVersion.ES2016);
            commonProps.AppendChild(attParser.GetXml(item));
        }

        // Body
        if (item.Body != null)
        {
            XmlNode body = commonProps.AppendChild(m_XmlDoc.CreateElement("Body"));
            XmlNode htmlBody = null;
            // Text bodies go to PlainBody and every other body type to HtmlBody; the variable
            // htmlBody holds either one.
            if (item.Body.BodyType1 == BodyTypeType.Text)
            {
                htmlBody = body.AppendChild(m_XmlDoc.CreateElement("PlainBody"));
            }
            else
            {
                htmlBody = body.AppendChild(m_XmlDoc.CreateElement("HtmlBody"));
            }
            //
            // Need to fit formatting and whitespace in text body
            //
            htmlBody.InnerText = item.Body.Value;
            // RTF stored under 0x1009 is decompressed with LZFu.decode and written as base64 in a
            // CDATA section, the inverse of GetProperties; leading and trailing NUL characters are
            // trimmed from the resulting string.
            var rtfProp = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x1009);
            if (rtfProp != null)
            {
              XmlNode rtfBody = body.AppendChild(m_XmlDoc.CreateElement("RtfBody"));
              byte[] rtfBodyOriginal = System.Convert.FromBase64String((string)rtfProp.Item);
              string rtf = Convert.ToBase64String(LZFu.decode(rtfBodyOriginal)).Trim(new [] {'\0'});
              XmlCDataSection nRtfbody = m_XmlDoc.CreateCDataSection(rtf);
              rtfBody.AppendChild(nRtfbody);
            }
        }

        // Categories
        if (item.Categories != null && item.Categories.Length > 0)
        {
            XmlNode xCategories = commonProps.AppendChild(m_XmlDoc.CreateElement("Categories"));
            foreach (string s in item.Categories)
            {
                XmlNode xCategory = xCategories.AppendChild(m_XmlDoc.CreateElement("Category"));
                xCategory.InnerText = s;
            }
        }

        // Culture
        if (item.Culture != null)
        {
            XmlNode xCulture = commonProps.AppendChild(m_XmlDoc.CreateElement("Culture"));
            xCulture.InnerText = item.Culture;
        }

        // DateTimeCreated
        if (item.DateTimeCreated != null)
        {
            XmlNode xDate = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeCreated"));
            // Dates are written with German culture formatting so that GetProperties can parse
            // them back with the same culture.
            xDate.InnerText = item.DateTimeCreated.ToString(new CultureInfo("de-DE", false));
        }

        // DateTimeReceived
        if (item.DateTimeReceived != null)
        {
            XmlNode xDate = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeReceived"));
            xDate.InnerText = item.DateTimeReceived.ToString(new CultureInfo("de-DE", false));
        }

        // DateTimeSent
        if (item.DateTimeSent != null)
        {
            XmlNode xDate = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeSent"));
            xDate.InnerText = item.DateTimeSent.ToString(new CultureInfo("de-DE", false));
        }

        // Importance
        if (item.ImportanceSpecified)
        {
            XmlNode xImp = commonProps.AppendChild(m_XmlDoc.CreateElement("Importance"));
            xImp.InnerText = item.Importance.ToString();
        }

        // IsDraft
        if (item.IsDraftSpecified)
        {
            XmlNode xDraft = commonProps.AppendChild(m_XmlDoc.CreateElement("IsDraft"));
            // Booleans are written as 0 or 1, matching the "1" test in GetProperties.
            xDraft.InnerText = Convert.ToInt32(item.IsDraft).ToString();
        }

        // ReminderIsSet
        if (item.ReminderIsSetSpecified)
        {
            XmlNode xRemSet = commonProps.AppendChild(m_XmlDoc.CreateElement("ReminderIsSet"));
            xRemSet.InnerText = Convert.ToInt32(item.ReminderIsSet).ToString();
            // The minutes element is written only together with ReminderIsSet.
            XmlNode xRemMin = commonProps.AppendChild(m_XmlDoc.CreateElement("ReminderMinutesBeforStart"));
            xRemMin.InnerText = item.ReminderMinutesBeforeStart;
        }

        // ReminderDueBy
        if (item.ReminderDueBySpecified)
        {
            XmlNode xRemDue = commonProps.AppendChild(m_XmlDoc.CreateElement("ReminderDueBy"));
            xRemDue.InnerText = item.ReminderDueBy.ToString(new CultureInfo("de-DE", false));
        }

        // Sensitivity
        if (item.SensitivitySpecified)
        {
            XmlNode xSens = commonProps.AppendChild(m_XmlDoc.CreateElement("Sensitivity"));
            xSens.InnerText = item.Sensitivity.ToString();
        }

        // Subject
        if (item.Subject != null)
        {
            XmlNode xSub = commonProps.AppendChild(m_XmlDoc.CreateElement("Subject"));
            xSub.InnerText = item.Subject;
        }

        // These dates come from the extended properties' stored string values, not from item
        // fields; for items built by GetProperties that is the UTC "yyyy-MM-ddTHH:mm:ssZ" form.
        ExtendedPropertyType prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x0010);
        if(prop != null)
        {
            XmlNode xReport = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeDelivery"));
            xReport.InnerText = (string)prop.Item;
        }
        prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x0032);
        if(prop != null)
        {
            XmlNode xReport = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeReport"));
            xReport.InnerText = (string)prop.Item;
        }
        prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x0048);
        if(prop != null)
        {
            XmlNode xSubmit = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeProviderSubmit"));
            xSubmit.InnerText = (string)prop.Item;
        }
        prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x004E);
        if(prop != null)
        {
            XmlNode xOpSubmit = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeOriginalSubmit"));
            xOpSubmit.InnerText = (string)prop.Item;
        }
        prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x0055);
        if(prop != null)
        {
            XmlNode xOpDel = commonProps.AppendChild(m_XmlDoc.CreateElement("DateTimeOriginalDelivery"));
            xOpDel.InnerText = (string)prop.Item;
        }
        return commonProps;
    }

    /// <summary>
    /// Set by GetItem from the ItemType node; until then it holds the enum's default, which affects
    /// CheckPropertyForCurrentExchangeVersion and IsRequiredProperty.
    /// </summary>
    private ItemTypesEnum m_itemType { get; set; }

    /// <summary>
    /// Create attachment DataType for one attachment node
    /// </summary>
    /// <param name="node">XmlNode for one attachment</param>
    /// <returns>DataType for on attachment</returns>
    public AttachmentType GetAttachment(XmlNode node)
    {
        // Each attachment node gets its own XmlAttachmentParser with this parser's Exchange
        // version; a null result is skipped by GetAttachments.
        var attParser = new XmlAttachmentParser(node, verES);
        AttachmentType att = attParser.GetAttachment();
        return att;
    }

    /// <summary>
    /// Returns false for property ids not sent to the target version: 0x1a except on ES2007, 0xc1e
    /// below ES2010SP1, 0x41 below ES2013, 0x3FDE on ES2013 or later and for posts, 0x8218 from
    /// ES2014 or on ES2013+ servers with build above 1178, and 0x5d09 on sharing items from ES2014.
    /// </summary>
    private bool CheckPropertyForCurrentExchangeVersion(int tag)
    {
      if (verES != ExchangeVersion.ES2007 && tag == 0x1a)
      {
        return false;
      }
      if (verES < ExchangeVersion.ES2010SP1 && tag == 0xc1e)
      {
        return false;
      }

      if (verES < ExchangeVersion.ES2013 && tag == 0x41)
      {
        return false;
      }

      if (verES >= ExchangeVersion.ES2013)
      {
        // Reads the server build from the shared mailbox manager, which must therefore be set for
        // ES2013 or later.
        if (BaseXmlParser.m_MailBox.GetServerVersionInfo().MajorBuildNumber > 1178 && tag == 0x8218)
        {
          return false;
        }

        //This MAPI proprties makes problem in import stage with attachment like .mht and .msg
        if (tag == 0x3FDE)
        {
          return false;
        }
      }

      if (verES >= ExchangeVersion.ES2014)
      {
        if (tag == 0x8218)
        {
          return false;
        }

        if (m_itemType == ItemTypesEnum.Sharing && tag == 0x5d09)
        {
          return false;
        }
      }

      if (m_itemType == ItemTypesEnum.Post && tag == 0x3FDE)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Decides whether the XML ItemClass overrides the parsed item's class; rules are checked in
    /// order and the first match wins. Examples: "IPM.Note" at top level gives true, "IPM.DistList"
    /// at top level gives false, and "IPM.Schedule.Meeting.Request" inside an attachment gives
    /// true.
    /// </summary>
    private bool IsNeedToChangeItemClass(string itemClass, bool isAttach)
    {
      if (String.IsNullOrEmpty(itemClass))
      {
        return false;
      }

      if (!itemClass.Contains("Schedule") && !itemClass.Contains("DistList") && !isAttach )
      {
        return true;
      }

      // The "REPORT" test is case-sensitive, unlike the lower-cased "report" test in
      // GetItemTypeOfItem.
      if (itemClass.Contains("REPORT"))
      {
        return true;
      }

      if (itemClass.Contains("Meeting.Resp") && verES < ExchangeVersion.ES2010SP1)
      {
        return true;
      }

      if (itemClass.Contains("Schedule.Meeting") && verES > ExchangeVersion.ES2010SP3)
      {
        return true;
      }

      if (itemClass.Contains("Meeting.Request"))
      {
        if(isAttach)
        {
          return true;
        }
      }
      return false;
    }

    private void NeedToChangeTagValue(int tag, ref string value)
    {
      switch (tag)
      {
        // Only tag 33304, which is 0x8218, is rewritten; GetMailboxManager is asked for the
        // product name each time it appears.
        case 33304:
          var exchangeVersionName = GetMailboxManager().GetExchangeProductName();
          if ((exchangeVersionName.Contains("CU7") ||
               exchangeVersionName.Contains("CU8") ||
               exchangeVersionName.Contains("CU9") ||
               exchangeVersionName.Contains("CU10") ||
               exchangeVersionName.Contains("CU11") ||
               exchangeVersionName.Contains("CU12")) || verES == ExchangeVersion.ES2016)
          {
            // The numeric value indexes this array, so "3" becomes "Accept" and "0" becomes
            // "Unknown"; numbers of 6 or more stay as they are, and non-numeric text makes
            // int.Parse throw.
            var responseTypes = new[] {"Unknown", "Organizer", "Tentative", "Accept", "Decline", "NoResponseReceived"};
            var num = int.Parse(value);
            if (num < responseTypes.Length)
            {
              value = responseTypes[num];
            }
          }
          break;
      }
    }

    private bool IsRequiredProperty(string tag)
    {
      // For contacts, tags written exactly as "8082" or "8083" are kept even with an empty value;
      // the compare is on the raw tag string, so "0x8082" does not match.
      if (m_itemType == ItemTypesEnum.Contact)
      {
        if (tag == "8082" || tag == "8083")
        {
          return true;
        }
      }

      return false;
    }
  }
}
