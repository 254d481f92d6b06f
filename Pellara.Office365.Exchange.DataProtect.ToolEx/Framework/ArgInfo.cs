namespace Pellara.Office365.Exchange.Tool.Framework
{
    /// <summary>
    /// The value of an argument given on the command line.
    /// </summary>
    public class ArgInfo
    {
        public string Value { get; set; }
    }
}
