/*
 * Defines the XML shape of a restore request for use with XmlSerializer. The root element holds a
 * header carrying a version string and a destination block. The destination gives the account,
 * password, target server, server version and the collection of items to restore.
 */
using Pellara.Office365.Exchange.Resource;
using System;
using System.Xml.Serialization;

namespace Pellara.Office365.Exchange.Com.Impl
{
    /// <summary>
    /// IsNullable = false means a null root is written with no xsi:nil marker.
    /// </summary>
    [XmlRoot(ElementName = "ExGrtRestore", IsNullable = false)]
    public class ExGrtRestore
    {
        [XmlElement(ElementName = "header")]
        public RestoreHeader Head { set; get; }

        [XmlElement(ElementName = "Destination")]
        public RestoreDestination Destination { set; get; }
    }

    [XmlRoot(ElementName = "header")]
    public class RestoreHeader
    {
        [XmlElement(ElementName = "version")]
        public string Version { set; get; }
    }

    [XmlRoot(ElementName = "Destination")]
    public class RestoreDestination
    {
        [XmlElement(ElementName = "restoreaccount")]
        public string RestoreAccount { set; get; }

        [XmlElement(ElementName = "password")]
        public string Password { set; get; }

        [XmlElement(ElementName = "TargetServer")]
        public string TargetServer { set; get; }

        [XmlElement(ElementName = "ServerVersion")]
        public string ServerVersion { set; get; }

        /// <summary>
        /// The XML element is named RestoredItems, which differs from the property name, so both
        /// must be kept in step with the files this class reads and writes.
        /// </summary>
        [XmlElement(ElementName = "RestoredItems")]
        public RestoreItemCollection RestoreItems { set; get; }
    }
}
