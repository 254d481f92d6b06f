namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// Base of the factories that load an implementation from an assembly of the library folder.
    /// </summary>
    public abstract class FactoryBase
    {
        /// <summary>
        /// The folder that holds the library's assemblies.
        /// </summary>
        public static string LibPath
        {
            get { return AssemblyPathUtil.GetOffice365BinFolder(false); }
        }
    }
}
