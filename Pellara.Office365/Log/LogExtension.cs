/*
 * Turns an exception chain into text, one line per exception with its type, message, eight-digit
 * hex HResult and stack trace.
 */
namespace Pellara.Office365.Log
{
    using System;
    using System.Text;
    public static class LogExtension
    {
        public static string GetExceptionDetail(this Exception ex)
        {
            return GetExceptionString(ex);
        }

        public static string GetExceptionString(Exception exception)
        {
            StringBuilder sb = new StringBuilder();
            var ex = exception;
            while (ex != null)
            {
                // An AggregateException ends the walk, and its flattened inner exceptions are each
                // rendered recursively instead.
                if (ex is AggregateException)
                {
                    sb.AppendLine(GetAggrateException(ex as AggregateException));
                    break;
                }
                else
                {
                    sb.AppendLine(string.Join("  ", ex.GetType().FullName, ex.Message, ex.HResult.ToString("X8"),
                        ex.StackTrace));
                    ex = ex.InnerException;
                }
            }
            // Each call ends with a blank line, and nested calls add their own, so aggregate
            // output holds extra blank lines.
            sb.AppendLine();
            return sb.ToString();
        }

        internal static string GetAggrateException(AggregateException ex)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join("  ", ex.GetType().FullName, ex.Message, ex.HResult.ToString("X8"),
                ex.StackTrace));
            // Flatten unwraps nested aggregates so that each leaf exception gets its own block.
            foreach (var item in ex.Flatten().InnerExceptions)
            {
                sb.AppendLine(GetExceptionString(item));
            }
            return sb.ToString();
        }
    }
}
