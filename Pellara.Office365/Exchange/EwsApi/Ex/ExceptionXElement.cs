/*
 * Builds an XML element that describes an exception. The root is named after the exception type
 * and holds the message, the stack trace split into Frame elements, one child per Data entry and,
 * recursively, the inner exception. The tree is built by a delegate invoked inside the
 * base-constructor call, so XElement's copy constructor receives the finished tree.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Pellara.Office365.Exchange.EwsApi.Ex
{
    public class ExceptionXElement : XElement
    {
        public ExceptionXElement(Exception exception)
            : this(exception, false)
        { }
        public ExceptionXElement(Exception exception, bool omitStackTrace)
            : base(new Func<XElement>(() =>
            {
                if (exception == null) throw new ArgumentNullException("exception");
                XElement root = new XElement(exception.GetType().ToString());
                if (exception.Message != null) root.Add(new XElement("Message", exception.Message));
                // Substring(6) strips each frame's leading six characters, so "   at Foo.Bar()"
                // becomes "Foo.Bar()". The whole trace is left out when omitStackTrace is true.
                if (!omitStackTrace && exception.StackTrace != null)
                    root.Add(new XElement("StackTrace", exception.StackTrace.Split(new char[]{ '\n' }).Select(frame => new
                    {
                        frame,
                        prettierFrame = frame.Substring(6).Trim()
                    }).Select(d => new XElement("Frame", d.prettierFrame))));
                // Each Data key becomes an element name, and a null value is written as the text
                // "null".
                if (exception.Data.Count > 0)
                    root.Add(new XElement("Data", System.Linq.Enumerable.Cast<System.Collections.DictionaryEntry>(exception.Data).Select(entry => new { entry, key = entry.Key.ToString() }).Select(d => new { d, value = d.entry.Value == null ? "null" : d.entry.Value.ToString() }).Select(d => new XElement(d.d.key, d.value))));
                // The inner exception is nested with the same omitStackTrace setting, so the whole
                // chain is included.
                if (exception.InnerException != null) root.Add(new ExceptionXElement(exception.InnerException, omitStackTrace));
                return root;
            })())
        { }          
    }
}
