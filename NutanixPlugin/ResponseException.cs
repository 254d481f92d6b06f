/*
 * An exception carrying an API error code and message, which NutanixAPIExport copies into its
 * CErrorValue.
 */
using System;

namespace NutanixPlugin
{
    public class ResponseException : System.Exception
    {
        public int errorCode { get; set; }
        public string errorMsg { get; set; }
        /// <summary>
        /// Neither constructor passes text to the base class, so Message holds the default text and
        /// the detail is in errorMsg.
        /// </summary>
        public ResponseException()
        {
            errorCode = 0;
            errorMsg = "Ok";
        }
        public ResponseException(int errorCode, string errorMsg)
        {
            this.errorCode = errorCode;
            this.errorMsg = errorMsg;
        }
    }
}
