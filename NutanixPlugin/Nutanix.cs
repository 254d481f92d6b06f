/*
 * Carries an error code and message across the COM boundary, with code 0 and "Ok" as the success
 * state; ErrorResponse pairs such a value with a typed result.
 */
using System;
using System.Runtime.InteropServices;

namespace NutanixPlugin
{
    [ComVisible(true), Guid("E824F6D7-E022-4885-A8CD-BF198F3BBCF5"), ClassInterface(ClassInterfaceType.None)]
    public class CErrorValue : ICErrorValue
    {
        public int errorID { get; set; }
        public string errorMsg { get; set; }
        public CErrorValue()
        {
            errorID = 0;
            errorMsg = "Ok";
        }
        /// <summary>
        /// Puts the success state back so one object can be reused across calls.
        /// </summary>
        public void markOK()
        {
            errorID = 0;
            errorMsg = "Ok";
        }
    }
    /// <summary>
    /// The error value is created up front, so errorVal is non-null until something assigns over
    /// it.
    /// </summary>
    public class ErrorResponse<T>
    {
        public T result { get; set; }
        public CErrorValue errorVal { get; set; }
        public ErrorResponse()
        {
            errorVal = new CErrorValue();
        }
        public void markOK()
        {
            errorVal.markOK();
        }
    }
}
