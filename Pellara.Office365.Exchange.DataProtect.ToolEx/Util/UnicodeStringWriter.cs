using System.IO;
using System.Text;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// A StringWriter whose text declares itself UTF-16.
    /// </summary>
    public class UnicodeStringWriter : StringWriter
    {
        public UnicodeStringWriter(StringBuilder sb) : base(sb) { }

        public override Encoding Encoding
        {
            get { return Encoding.Unicode; }
        }
    }
}
