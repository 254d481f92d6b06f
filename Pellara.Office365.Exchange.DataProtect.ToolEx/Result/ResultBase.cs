/*
 * Common shape of every command result: a Status and a Message. It also has static helpers that
 * serialize any derived result to XML. Each helper builds an XmlSerializer from the object's
 * runtime type, so the properties of derived results are included. The helpers differ only in
 * which StringWriter they use and in whether they return the text or its bytes.
 */
using Pellara.Office365.Exchange.Util;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Result
{
    public abstract class ResultBase
    {
        public ResultStatus Status { get; set; }

        public string Message { get; set; }

        protected ResultBase() { }

        /// <summary>
        /// Error results always get Failure as their status.
        /// </summary>
        protected ResultBase(string errorMsg)
        {
            Status = ResultStatus.Failure;
            Message = errorMsg;
        }

        public static string Serialize(ResultBase obj)
        {
            // Using the runtime type rather than ResultBase lets derived properties be written
            // without declaring the derived types. A null obj throws here.
            XmlSerializer ser = new XmlSerializer(obj.GetType());

            StringBuilder sBuilder = new StringBuilder();
            using (StringWriter writer = new UTF8StringWriter(sBuilder))
            {
                ser.Serialize(writer, obj);
            }

            return sBuilder.ToString();
        }
        public static string Serialize(ResultBase obj, bool isUTF8)
        {
            XmlSerializer ser = new XmlSerializer(obj.GetType());

            StringBuilder sBuilder = new StringBuilder();
            // The flag picks the writer subclass, and the writer's Encoding is what the serializer
            // writes into the XML declaration.
            if (isUTF8)
            {
                using (StringWriter writer = new UTF8StringWriter(sBuilder))
                {
                    ser.Serialize(writer, obj);
                }
            }
            else
            {
                using (StringWriter writer = new UnicodeStringWriter(sBuilder))
                {
                    ser.Serialize(writer, obj);
                }
            }

            return sBuilder.ToString();
        }

        public static byte[] SerializeToByte(ResultBase obj, Encoding encodeType, out string resultStr)
        {
            XmlSerializer ser = new XmlSerializer(obj.GetType());

            StringBuilder sBuilder = new StringBuilder();
            // An out parameter must be assigned on every path, so it starts as the empty text and
            // is replaced after serialization.
            resultStr = sBuilder.ToString();
            // Encodings are compared with ==, so only the Encoding.UTF8 and Encoding.Unicode
            // instances select the two special writers. Any other encoding uses a plain
            // StringWriter, while the bytes are still produced with encodeType.
            if (encodeType == Encoding.UTF8)
            {
                using (StringWriter writer = new UTF8StringWriter(sBuilder))
                {
                    ser.Serialize(writer, obj);
                }
                resultStr = sBuilder.ToString();
                return encodeType.GetBytes(resultStr);
            }
            else if (encodeType == Encoding.Unicode)
            {
                using (StringWriter writer = new UnicodeStringWriter(sBuilder))
                {
                    ser.Serialize(writer, obj);
                }
                resultStr = sBuilder.ToString();
                return encodeType.GetBytes(resultStr);
            }
            else
            {
                using (StringWriter writer = new StringWriter(sBuilder))
                {
                    ser.Serialize(writer, obj);
                }
                resultStr = sBuilder.ToString();
                return encodeType.GetBytes(resultStr);
            }
        }     

    }
}
