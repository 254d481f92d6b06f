/*
 * COM-visible record of one changed file, carrying ObjectInfo's fields under camel-case names such
 * as iNodeNumber. ClassInterfaceType.None exposes no class interface, so COM clients reach these
 * values only through ICFileObject.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin.helpers
{
    [Guid("d0e73b80-2d91-39db-a302-4edbf47fe78e")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class CFileObject : ICFileObject
    {
        public ulong size { get; set; }
        public string changeTimeStamp { get; set; }
        public ulong iNodeNumber { get; set; }
        public string accessTimeStamp { get; set; }
        public string operationType { get; set; }
        public string path { get; set; }
        public string objectType { get; set; }
        public string creationTimeStamp { get; set; }
        public string modificationTimeStamp { get; set; }
        public string oldPath { get; set; }
    }
}
