using System.IO;
using System.Text;

namespace Pellara.Office365.Exchange.Util
{
    /// <summary>
    /// A StringWriter whose text declares itself UTF-8 (the encoding an XmlWriter writes in its declaration).
    /// </summary>
    public class UTF8StringWriter : StringWriter
    {
        public UTF8StringWriter(StringBuilder sb) : base(sb) { }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
