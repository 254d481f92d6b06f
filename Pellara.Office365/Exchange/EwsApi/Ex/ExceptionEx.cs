/*
 * Classifies exceptions raised during Exchange and Office 365 work into handling decisions
 * (ExceptionHandleData) and writes readable dumps of them for logs. JudgeException with callbacks
 * first asks ThrowIfExceptionNeedTerminateProgram whether the chain holds a cancel, exit,
 * disk-full or dismounted-volume error, then hands the classification from IsChildExceptionHandled
 * to the caller's callbacks. IsChildExceptionHandled walks the InnerException chain from the
 * outermost exception inward. At each level IsCurrentExceptionHandled tries hard-coded type rules
 * first, then retry rules read from CloudConfig, which are matched by reflection on type name,
 * HResult, ErrorCode, one other property and a message substring. The only shared state is the
 * static resource manager used for localized messages, plus the singleton log and config objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pellara.Office365.Log;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.EwsApi.Ex;

namespace Pellara.Office365.Exchange.EwsApi.Ex
{
    public static class ExceptionEx
    {
        #region output exception

        /// <summary>
        /// Writes one indented "Key:[..]  value:[..]" line per entry. On null it writes " is null"
        /// with no indent, so the text joins the caller's "ErrorDetails:" label on the same line.
        /// </summary>
        static void OutputDic(IDictionary<string, string> obj, StringBuilder sb, string indent)
        {
            if (obj != null)
            {
                foreach (var item in obj)
                {
                    sb.Append(indent)
                      .Append("Key:[")
                      .Append(item.Key)
                      .Append("]  value:[")
                      .Append(item.Value)
                      .Append("]")
                      .AppendLine();
                }
            }
            else
            {
                sb.Append(" is null")
                  .AppendLine();
            }
        }

        /// <summary>
        /// Dumps a response body as text into the builder. Reading or setting Position on a stream
        /// that cannot seek throws NotSupportedException, so network streams usually end up in the
        /// catch. There the message is written at the given indent instead of the body. Reading the
        /// body consumes the stream, so it can be read only once after this call.
        /// </summary>
        static void OutputStream(System.IO.Stream stream, StringBuilder sb, string indent)
        {
            try
            {
                // Rewinds only when the position is not already 0, so the whole body is captured
                // even if part of it was read earlier.
                if (stream.Position != 0)
                {
                    stream.Position = 0;
                }
                System.IO.StreamReader sr = new System.IO.StreamReader(stream);
                sb.Append(sr.ReadToEnd())
                  .AppendLine();
            }
            catch (Exception ex)
            {
                sb.Append(indent)
                  .Append("Read stream exception:")
                  .Append(ex.Message)
                  .AppendLine();
            }
        }

        /// <summary>
        /// Writes each item's ToString() in brackets on its own indented line. A null item would
        /// throw here because ToString is called directly. On a null list it writes " is null" with
        /// no indent, the same way OutputDic does.
        /// </summary>
        static void OutputList(IEnumerable<object> objs, StringBuilder sb, string indent)
        {
            if (objs != null)
            {
                foreach (var item in objs)
                {
                    sb.Append(indent)
                      .Append("[")
                      .Append(item.ToString())
                      .AppendLine("]");
                }
            }
            else
            {
                sb.Append(" is null")
                  .AppendLine();
            }
        }

        /// <summary>
        /// Appends a diagnostic description of one exception at the given indent, choosing the
        /// first matching branch. The EWS response, web response and service request branches stop
        /// there and do not descend. Any other exception with an InnerException recurses into it
        /// with the indent two spaces deeper. Only a leaf of an unrecognized type gets its type,
        /// message, stack trace and HResult. For example, an outer exception wrapping a
        /// WebException prints "inner exception:" and then the WebException details at indent "
        /// " when called with "  ".
        /// </summary>
        public static void JudgeException(this Exception e, StringBuilder sb, string indent)
        {
            // Child output is indented two spaces further than this level, so nested levels read
            // as a tree.
            var newIndent = $"  {indent}";
            if (e is ServiceResponseException)
            {
                ServiceResponseException ser = e as ServiceResponseException;
                sb.Append(indent)
                  .Append(" ex is ServiceResponseException, \r\n message:")
                  .Append(ser.Message)
                  .AppendLine()
                  .Append(indent)
                  .Append("ErrorCode:")
                  .Append(ser.ErrorCode)
                  .AppendLine();
                if (ser.Response != null)
                {
                    sb.Append(indent)
                      .Append(" exResponse not null, \r\n message:")
                      .Append(ser.Response.ErrorMessage)
                      .AppendLine()
                      .Append(indent)
                      .Append("ErrorCode:")
                      .Append(ser.Response.ErrorCode)
                      .AppendLine()
                      .Append(indent)
                      .Append("ErrorDetails:");

                    // ErrorProperties is written straight after the details with no label of its
                    // own.
                    OutputDic(ser.Response.ErrorDetails, sb, newIndent);

                    OutputList(ser.Response.ErrorProperties, sb, newIndent);
                }
                else
                {
                    sb.Append(indent)
                      .AppendLine("Response is null.");
                }
            }
            else if (e is System.Net.WebException)
            {
                System.Net.WebException ser = e as System.Net.WebException;
                sb.Append(indent)
                  .Append(" ex is WebException, \r\n message:")
                  .Append(ser.Message)
                  .AppendLine()
                  .Append(indent)
                  .Append("Status:")
                  .Append(ser.Status)
                  .AppendLine();
                if (ser.Response != null)
                {
                    sb.Append(indent)
                      .Append(" Response not null, \r\n ContentLength:")
                      .Append(ser.Response.ContentLength)
                      .AppendLine()
                      .Append(indent)
                      .Append("ContentType:")
                      .Append(ser.Response.ContentType)
                      .AppendLine()
                      .Append(indent)
                      .Append("ResponseUri:")
                      .Append(ser.Response.ResponseUri)
                      .AppendLine()
                      .Append(indent)
                      .Append("ResponseStream:");

                    // Calls GetResponseStream on the response, so logging a WebException through
                    // this method uses up its body.
                    OutputStream(ser.Response.GetResponseStream(), sb, newIndent);
                }
                else
                {
                    sb.Append(indent)
                      .AppendLine("Response is null.");
                }
            }
            else if (e is ServiceRequestException)
            {
                ServiceRequestException sre = e as ServiceRequestException;
                sb.Append(indent)
                  .Append(" ex is ServiceRequestException, \r\n message:")
                  .Append(e.Message)
                  .AppendLine();
            }

            else if (e.InnerException != null)
            {
                sb.Append(indent)
                  .Append("inner exception:");
                // Recursion happens only here, for exceptions of none of the three recognized
                // types.
                JudgeException(e.InnerException, sb, newIndent);
            }
            else
            {
                sb.Append(indent)
                  .Append(" type :")
                  .AppendLine(e.GetType().FullName)
                  .Append(indent)
                  .Append(" message:")
                  .AppendLine(e.Message)
                  .Append(indent)
                  .Append(" stack trace:")
                  .AppendLine(e.StackTrace)
                  .Append(indent)
                  .Append(" HResult:")
                  .Append(e.HResult)
                  .AppendLine();
            }
        }



        /// <summary>
        /// determine whether need to retry or suspend for current exception
        /// </summary>
        /// <param name="MustExcute">set current exception to need retry or need suspend.</param>
        /// <param name="writeToActivityLog"></param>
        /// <param name="cancelExistExceptionProcess">
        /// When the param is null, means current exception is cancel exception; 
        /// When the param is not null, means to cancel exist exception process and then throw a new Operationcanceledexception instead of this param.
        /// </param>
        public static void JudgeException(this Exception e, Action<Exception, ExceptionHandleData> MustExcute, Action<ExceptionHandleData, int> writeToActivityLog = null,
            Action<Exception, ExceptionHandleData> cancelExistExceptionProcess = null)
        {
            // Despite its name, the call returns the exception to raise rather than throwing it. A
            // non-null result means the whole program must stop or cancel.
            var terminateException = e.ThrowIfExceptionNeedTerminateProgram();
            if (terminateException != null)
            {
                Exception sp;
                // The chain is still classified on the terminate path, so MustExcute always
                // receives handle data before anything is thrown.
                var handleData = IsExceptionIsSpecificException(e, out sp);
                MustExcute(e, handleData);
                // Without a cancel callback the terminate exception is thrown after MustExcute has
                // run. With one, the callback receives it and nothing is thrown here.
                if (cancelExistExceptionProcess == null) throw terminateException;
                cancelExistExceptionProcess(terminateException, handleData);
            }
            else
            {
                Exception innerSpecifyException = null;
                var handleData = IsExceptionIsSpecificException(e, out innerSpecifyException);
                if (writeToActivityLog != null)
                {
                    // Only classified exceptions reach the activity log. The second argument is 1
                    // when the classification is a cancellation and 2 otherwise.
                    if(handleData.IsSpecificException)
                        writeToActivityLog(handleData, handleData.IsCanceled ? 1 : 2);
                }

                MustExcute(e, handleData);

                // The check runs after MustExcute, so the caller's handling has already happened
                // before the wrapping Office365Exception is thrown.
                if (innerSpecifyException is Office365MailboxExistException)
                {
                    //way trigger the CommandProcess.HandleException to throw a Office365Exception.
                    throw new Office365Exception(innerSpecifyException);
                }
            }
        }

        /// <summary>
        /// Classifies with NeedRetry as the default status. IsNeedSuspend differs only in
        /// defaulting to NeedSuspend. An Office365Exception anywhere in the chain overrides that
        /// default for itself and every level below it.
        /// </summary>
        public static ExceptionHandleData IsNeedRetry(this Exception e)
        {
            Exception siException;
            // Starts at child level 0, the outermost exception.
            var handleData = IsChildExceptionHandled(e, 0, RetryStatus.NeedRetry, out siException);
            if (handleData != null) return handleData;
            return ExceptionHandleData.NewNotHandled(RetryStatus.NeedRetry, e);
        }

        public static ExceptionHandleData IsNeedSuspend(this Exception e)
        {
            Exception siException;
            var handleData = IsExceptionIsSpecificException(e, out siException);
            if (handleData != null) return handleData;
            return ExceptionHandleData.NewNotHandled(RetryStatus.NeedSuspend, e);
        }

        /// <summary>
        /// Checks run in a fixed order, and the first match wins: cancellation, an existing
        /// Office365ExistException, disk full, then volume dismount. A chain holding both a
        /// cancellation and a full disk is therefore reported as cancelled.
        /// </summary>
        static Exception ThrowIfExceptionNeedTerminateProgram(this Exception e)
        {
            Exception innerSpException = null;
            if (e.IsExceptionContainSpecificInnerException(typeof(OperationCanceledException), out innerSpException))
            {
                // For an Office365Exception the new exception carries the inner exception's
                // message instead of the wrapper's. Otherwise it uses the outer message. Either
                // way the inner exception is kept as the cause.
                if(e is Office365Exception)//use for Office365RefreshTokenEventHandler. 
                    return new OperationCanceledException(e.InnerException.Message, e.InnerException);
                return new OperationCanceledException(e.Message, e.InnerException);
            }
            else if (e.IsExceptionContainSpecificInnerException(typeof(Office365ExistException), out innerSpException))
            {
                // A fresh Office365ExistException is built from the one found in the chain, not
                // from the outer exception.
                return new Office365ExistException((Office365ExistException)innerSpException);
            }
            else if (e.IsDiskFull(out innerSpException))
            {
                return new Office365ExistException(innerSpException, ExistReason.DiskIsFull);
            }
            else if (e.IsVolumeDismount(out innerSpException))
            {
                return new Office365ExistException(innerSpException, ExistReason.VolumeDismount);
            }
            else
                return null;
        }

        /// <summary>
        /// Searches the exception and then its InnerException chain for a type whose full name
        /// equals the requested one. Because the names are compared as strings, derived types such
        /// as TaskCanceledException do not match OperationCanceledException. The first match,
        /// outermost first, is returned through innerException.
        /// </summary>
        public static bool IsExceptionContainSpecificInnerException(this Exception ex, Type innerExceptionType, out Exception innerException)
        {
            if (ex.GetType().FullName == innerExceptionType.FullName)
            {
                innerException = ex;
                return true;
            }
            else if (ex.InnerException != null)
                return ex.InnerException.IsExceptionContainSpecificInnerException(innerExceptionType, out innerException);
            else
            {
                innerException = null;
                return false;
            }
        }

        /// <summary>
        /// determine whether current specific exception need to retry in list off 'office365ExceptionData'.
        /// </summary>
        static bool IsExceptionIsSpecificExceptionElement(this Exception ex, Util.Setting.RetryExceptionElement element, int level = 0)
        {
            // Tests the current level first and descends only on a miss, so the outermost matching
            // level decides.
            var result = IsExceptionIsSpecificException(ex, element);
            if (result)
                return result;
            else if (ex.InnerException != null)
            {
                return IsExceptionIsSpecificExceptionElement(ex.InnerException, element, level + 1);
            }
            return false;
        }

        /// <summary>
        /// determine whether current exception need to retry or not.
        /// </summary>
        static bool IsExceptionIsSpecificException(this Exception ex, Util.Setting.RetryExceptionElement element)
        {
            // Log text is collected here and written once in the finally block, so a trace is
            // logged even when the type cannot be resolved and an exception is thrown.
            var tempLogStringBuilder = new StringBuilder();
            try
            {
                // An exact full-name match is the entry condition. Without it none of the other
                // rules are looked at.
                if (ex.GetType().FullName != element.ExceptionTypeFullName)
                {
                    tempLogStringBuilder.AppendLine($"IsExceptionIsSpecificException: type is not same. [{ex.GetType().FullName}] [{element.ExceptionTypeFullName}].Result:False.");
                    return false;
                }
                else
                {
                    tempLogStringBuilder.AppendLine($"Start Checking whether Exception {ex.GetType().FullName} is in config");
                    // The type is needed to find properties by reflection. Type.GetType without an
                    // assembly name only finds types in the calling assembly or core library, so
                    // other types need ExceptionTypeAssembly.
                    var type = Type.GetType(element.ExceptionTypeFullName);
                    if (type == null)
                    {
                        // A config entry whose type cannot be resolved is treated as broken and
                        // raises an exception instead of counting as a non-match.
                        if (string.IsNullOrEmpty(element.ExceptionTypeAssembly)) throw new NullReferenceException($"{element.ExceptionTypeFullName} office365 retry exception config is not right.");
                        var assembly = System.Reflection.Assembly.Load(element.ExceptionTypeAssembly);
                        type = assembly.GetType(element.ExceptionTypeFullName);
                        if (type == null) throw new NullReferenceException($"{element.ExceptionTypeFullName} office365 retry exception config is not right. can't create type.");
                    }


                    //compare hresult.
                    var exceptionHResult = element.ExceptionHResult;
                    tempLogStringBuilder.AppendLine($"  IsExceptionIsSpecificException: ExceptionHResult. [{exceptionHResult}].");
                    bool isHResultSame = false;
                    if (!string.IsNullOrEmpty(exceptionHResult))
                    {
                        // HResult is compared as a decimal string. A config value of "5" matches
                        // only HResult 5, and a hex form such as "0x5" never matches.
                        if (exceptionHResult == ex.HResult.ToString())
                        {
                            isHResultSame = true;
                        }
                        else
                        {
                            tempLogStringBuilder.AppendLine($"  IsExceptionIsSpecificException: ExceptionHResult is not same. [{exceptionHResult}] [{ex.HResult}].");
                            isHResultSame = false;
                        }
                    }
                    else
                    {
                        // An empty HResult in the config means any HResult is accepted.
                        isHResultSame = true;
                    }
                    tempLogStringBuilder.AppendLine($"  IsExceptionIsSpecificException: isHResultSame. [{isHResultSame}].");

                    //compare error code
                    var isErrorCodeSame = false;
                    var exceptionErrorCode = element.ErrorCode;
                    string errorCodeInEx = string.Empty;
                    isErrorCodeSame = ComparePropertyValue(ex, type, "ErrorCode", exceptionErrorCode, out errorCodeInEx, tempLogStringBuilder);

                    //compare other property except error code
                    var isOtherPropertySame = false;
                    var otherPropertyName = element.OtherPropertyName;
                    var otherPropertyValue = element.OtherPropertyValue;
                    string otherPropertyInEx = string.Empty;
                    isOtherPropertySame = ComparePropertyValue(ex, type, otherPropertyName, otherPropertyValue, out otherPropertyInEx, tempLogStringBuilder);

                    //compare message
                    var isErrorMessageSame = false;
                    var subErrorMessage = element.SubErrorMessage;
                    string messageInEx = string.Empty;
                    // Only the message is matched by substring. ErrorCode and the other property
                    // must be equal as whole strings.
                    isErrorMessageSame = ComparePropertyValue(ex, type, "Message", subErrorMessage, out messageInEx, tempLogStringBuilder, true);

                    // All four checks must pass. Each check passes when its config value is empty,
                    // so an entry with only a type name matches every exception of that type.
                    var result = isHResultSame && isErrorCodeSame && isOtherPropertySame && isErrorMessageSame;
                    tempLogStringBuilder.AppendLine($"End Checking whether Exception {ex.GetType().FullName} is in config, IsExceptionInConfig: [{result}].");
                    return result;
                }
            }
            finally
            {
                Log.LogFactory.LogInstance.WriteLog(LogLevel.Verbose, tempLogStringBuilder.ToString());
            }
        }

        /// <summary>
        /// Reads a property from the exception by reflection and compares its string form with the
        /// config value. If the property name or the config value is empty, the check passes. If
        /// the config type has no such public property, it fails. A null property value becomes "",
        /// which never equals a non-empty config value and never contains one. For example, Message
        /// "The specified folder could not be found." passes with SubErrorMessage "folder" in
        /// substring mode but fails exact comparison.
        /// </summary>
        private static bool ComparePropertyValue(Exception ex, Type exceptionTypeInConfig, string propertyName, string propertyValueInConfig,
            out string propertyValueInException, StringBuilder sb, bool findSubString = false)
        {
            bool result = false;
            propertyValueInException = string.Empty;

            //errorCode not in config and errorCode's value is empty.
            if (!string.IsNullOrEmpty(propertyName))
            {
                //compare error code
                if (!string.IsNullOrEmpty(propertyValueInConfig))
                {
                    var errorCodeProperty = exceptionTypeInConfig.GetProperty(propertyName);
                    if (errorCodeProperty != null)
                    {
                        var value = errorCodeProperty.GetValue(ex);
                        if (value != null) propertyValueInException = value.ToString();

                        if (!findSubString)
                        {
                            if (propertyValueInException == propertyValueInConfig)
                            {
                                result = true;
                            }
                            else
                            {
                                result = false;
                            }
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(propertyValueInException))
                            {
                                // IndexOf(string) is a case-sensitive, culture-sensitive search,
                                // so "Folder" would not match "folder".
                                if (propertyValueInException.IndexOf(propertyValueInConfig) >= 0)
                                {
                                    result = true;
                                }
                                else
                                {
                                    result = false;
                                }
                            }
                            else
                            {
                                result = false;
                            }
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
                else
                {
                    result = true;
                }
            }
            else
            {
                result = true;
            }

            // The comparison result goes into the shared trace whatever branch was taken.
            sb.AppendLine($"  Compare the property: {propertyName} between exception(value:{propertyValueInException}) and config(value:{propertyValueInConfig}): result: {result.ToString()}.");
            return result;
        }


        /// <summary>
        /// The default status for suspend-oriented callers. Any Office365Exception in the chain can
        /// change it.
        /// </summary>
        static ExceptionHandleData IsExceptionIsSpecificException(this Exception ex, out Exception innerSpecifyException)
        {
            return IsChildExceptionHandled(ex, 0, RetryStatus.NeedSuspend, out innerSpecifyException);
        }

        /// <summary>
        /// Returns the classification of the first level, outermost first, that
        /// IsCurrentExceptionHandled treats as specific. If none is found, it returns a not-handled
        /// result for the innermost exception. The status passed to deeper levels is the one in
        /// effect at this level, after any override.
        /// </summary>
        static ExceptionHandleData IsChildExceptionHandled(Exception ex, int childLevel, RetryStatus status, out Exception innerSpecifyException)
        {
            LogFactory.LogInstance.WriteLog(LogLevel.Verbose, $"Start checking whether exception [{ex.GetType().FullName}] [{childLevel}] [{status}] is a handled exception.");
            ExceptionHandleData exceptionRetryHandleOtherStatus = null;
            if (ex is Office365Exception)
            {
                // An Office365Exception replaces the incoming status with its own NeedRetry value.
                // That value is also used for all inner levels checked after it.
                status = ((Office365Exception)ex).NeedRetry;

                exceptionRetryHandleOtherStatus = ex.IsCurrentExceptionHandled(childLevel, status, out innerSpecifyException);
            }
            else
            {
                exceptionRetryHandleOtherStatus = ex.IsCurrentExceptionHandled(childLevel, status, out innerSpecifyException);
            }

            // A hit at this level stops the walk, so inner exceptions are never looked at once an
            // outer level is recognized.
            if (exceptionRetryHandleOtherStatus.IsSpecificException)
                return exceptionRetryHandleOtherStatus;
            else if (ex.InnerException != null)
                return IsChildExceptionHandled(ex.InnerException, childLevel + 1, status, out innerSpecifyException);
            return ExceptionHandleData.NewNotHandled(status, ex);
        }

        /// <summary>
        /// Classifies one exception without looking at its inner exceptions. It has two chains of
        /// checks. The first covers account, server-busy, remoting and EWS request or response
        /// errors. The second covers cancellation, exit, mailbox and web errors. An exception that
        /// matches a type in the first chain but fails that type's sub-checks still goes through
        /// the second chain. If nothing matches, it falls back to the retry rules in the config
        /// file.
        /// </summary>
        static ExceptionHandleData IsCurrentExceptionHandled(this Exception ex, int childLevel, RetryStatus retryStatus, out Exception innerSpecifyException)
        {
            // Set to the exception that decided the result. Callers use it to react to particular
            // types, for example the mailbox check in JudgeException.
            innerSpecifyException = null;
            if (ex is AccountImpersonateException)
            {
                innerSpecifyException = ex;
                return ExceptionHandleData.NewHandledData(Resource.Message.Account_Not_Impersonate, true, false, false, "Account_Not_Impersonate");
            }
            else if (ex is AccountErrorException)
            {
                innerSpecifyException = ex;
                return ExceptionHandleData.NewHandledData(Resource.Message.Account_UserName_Or_Password_Invalid, true, false, false, "Account_UserName_Or_Password_Invalid");
            }
            //server busy exception
            else if (ex is MyServerBusyException)
            {
                innerSpecifyException = ex;
                // The server's back-off time is passed along so the retry can wait that long.
                return ExceptionHandleData.NewHandledData(Resource.Message.Job_Failed_With_ServerBusy_Exception, true, true, false, "Job_Failed_With_ServerBusy_Exception", ((MyServerBusyException)ex).BackOffMilliseconds);
            }
            else if (ex is ServerBusyException)
            {
                innerSpecifyException = ex;
                return ExceptionHandleData.NewHandledData(Resource.Message.Job_Failed_With_ServerBusy_Exception, true, true, false, "Job_Failed_With_ServerBusy_Exception", ((ServerBusyException)ex).BackOffMilliseconds);
            }
            else if (ex is System.Management.Automation.Remoting.PSRemotingTransportException)
            {
                innerSpecifyException = ex;
                return ExceptionHandleData.NewHandledData(Resource.Message.GetAllMailbox_Cannot_Connect_Mailbox, true, true, false, "GetAllMailbox_Cannot_Connect_Mailbox");
            }
            //service
            else if (ex is ServiceRequestException)
            {
                ServiceRequestException ssrre = ex as ServiceRequestException;
                // Only service request errors carrying this exact HResult are inspected further.
                // The HTTP status is then found by searching the message text for "(401)" or
                // "(404)".
                if (ssrre.HResult == -2146233088)
                {
                    if (ssrre.Message.IndexOf("(401)") >= 0)
                    {
                        innerSpecifyException = ex;
                        return ExceptionHandleData.NewHandledData(Resource.Message.Account_Password_Incorrect, true, false, false, "Account_Password_Incorrect");
                    }
                    if (ssrre.Message.IndexOf("(404)") >= 0)
                    {
                        innerSpecifyException = ex;
                        return ExceptionHandleData.NewHandledData(Resource.Message.Account_Username_Incorrect, true, false, false, "Account_Username_Incorrect");
                    }
                }
            }
            else if (ex is ServiceResponseException)
            {
                ServiceResponseException ssrre = ex as ServiceResponseException;
                if (ssrre.HResult == -2146233088)
                {
                    if (ssrre.ErrorCode == ServiceError.ErrorImpersonateUserDenied)
                    {
                        innerSpecifyException = ex;
                        return ExceptionHandleData.NewHandledData(Resource.Message.Account_Not_Impersonate, true, false, false, "Account_Not_Impersonate");
                    }
                }
            }

            // This check is a separate if rather than part of the chain above. An exception that
            // passed through the first chain without returning is still tested here.
            if (ex is OperationCanceledException)
            {
                innerSpecifyException = ex;
                var tempExceptionData = ExceptionHandleData.NewHandledData(Resource.Message.Job_Canceled, true, false, false, "Job_Canceled");
                tempExceptionData.IsCanceled = true;
                return tempExceptionData;
            }
            else if (ex is Office365ExistException)
            {
                innerSpecifyException = ex;
                Office365ExistException office365ExistException = ex as Office365ExistException;

                switch (office365ExistException.ExistReason)
                {
                    case ExistReason.DiskIsFull:
                        {
                            return ExceptionHandleData.NewHandledData(Resource.Message.Disk_is_full, true, false, false, "Disk_is_full");
                        }
                    case ExistReason.VolumeDismount:
                        {
                            return ExceptionHandleData.NewHandledData(Resource.Message.Disk_Volume_Dismount, true, false, false, "Disk_Volume_Dismount");
                        }
                    // An ExistReason with no case here raises NotSupportedException instead of
                    // returning a classification.
                    default: throw new NotSupportedException();
                }
            }
            else if (ex is Office365MailboxExistException)
            {
                innerSpecifyException = ex;

                // This branch is reached only when the exception is also an
                // Office365MailboxExistException. It gets its own name and the flags false, true,
                // true instead of the mailbox-quota result.
                if (ex is Office365TooMany500ErrorException)
                {
                    return ExceptionHandleData.NewHandledData(Office365TooMany500ErrorException.TooManyInternalServerErrorName
                        , false, true, true, Office365TooMany500ErrorException.TooManyInternalServerErrorName);
                }

                return ExceptionHandleData.NewHandledData(Resource.Message.Mailbox_Exceed_Quota, true, false, false, "Mailbox_Exceed_Quota");
            }
            else if (ex is System.Net.WebException)
            {
                System.Net.WebException webEx = ex as System.Net.WebException;
                // Only HTTP responses are examined. A WebException without one, such as a
                // connection failure, is logged and then passed to the config rules.
                System.Net.HttpWebResponse webResponse = webEx.Response as System.Net.HttpWebResponse;
                if (webResponse != null)
                {
                    MyServerBusyException serverBusyE;
                    Exception parseException;
                    // A response that parses into a server-busy exception is classified from that
                    // parsed exception, with its back-off time. In that case innerSpecifyException
                    // is the new parsed object, not the WebException.
                    if (MyServerBusyException.TryNewException(webResponse, out serverBusyE, out parseException))
                    {
                        innerSpecifyException = serverBusyE;
                        LogFactory.LogInstance.WriteWarning($"Parse web exception success, will retry after {serverBusyE.BackOffMilliseconds} ms");
                        return ExceptionHandleData.NewHandledData(Resource.Message.Job_Failed_With_ServerBusy_Exception, true, true, false, "Job_Failed_With_ServerBusy_Exception", serverBusyE.BackOffMilliseconds);
                    }
                    else
                    {
                        if (parseException != null)
                        {
                            Log.LogFactory.LogInstance.WriteException(LogLevel.Warn, parseException.Message, parseException, true, false);
                        }
                        else
                        {
                            Log.LogFactory.LogInstance.WriteError("Parse web exception error");
                        }
                    }

                    LogFactory.LogInstance.WriteError($"Exception with web, statucode is {webResponse.StatusCode}, message is {ex.Message}.");
                    var webExceptionDetail = new StringBuilder();
                    // Writes the full WebException details to the error log. The helper reads the
                    // response stream along the way.
                    JudgeException(ex, webExceptionDetail, "  ");
                    LogFactory.LogInstance.WriteError(webExceptionDetail.ToString());

                    // Status codes 500, 429 and 503 share one classification under
                    // InternalServerErrorName with flags false, true, true. Other status codes go
                    // on to the config rules.
                    if (webResponse.StatusCode == System.Net.HttpStatusCode.InternalServerError || webResponse.StatusCode == (System.Net.HttpStatusCode)429
                        || webResponse.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                    {
                        innerSpecifyException = ex;
                        return ExceptionHandleData.NewHandledData(Office365TooMany500ErrorException.InternalServerErrorName, false, true, true
                            , Office365TooMany500ErrorException.InternalServerErrorName);
                    }
                }
                else
                {
                    LogFactory.LogInstance.WriteError("Exception with web, but not find http web response.");
                }
            }

            var handleData = IfExceptionInConfigFile(ex, retryStatus);
            if (handleData != null) return handleData;
            return ExceptionHandleData.NewNotHandled(retryStatus, ex);
        }

        /// <summary>
        /// if exception's subelements not have any retry config element, but exception's type is same with retry config element, then retuan that retry config element.
        /// </summary>
        private static Util.Setting.RetryExceptionElement GetExceptionElement(this Exception ex)
        {

            // Config entries for this exception are tested in the order the config returns them,
            // and the first full match is used.
            var ex_Datas = Util.Setting.CloudConfig.Instance.Office365Config.GetAllExceptionDatas(ex);
            if (ex_Datas != null && ex_Datas.Count() > 0)
            {
                foreach (var item in ex_Datas)
                {
                    if (ex.IsExceptionIsSpecificException(item))
                        return item;
                }
            }
            else
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Verbose,
                    $"{ex.GetType().FullName} is not in config exception element.");
            }

            return null;
        }

        /// <summary>
        /// Turns a matching config entry into handled data. Its three flags come straight from the
        /// entry's IsToActivityLogBool, IsRetryBool and IsSuspendAllRequestBool, and the entry
        /// itself is kept in the result.
        /// </summary>
        static ExceptionHandleData IfExceptionInConfigFile(Exception ex, RetryStatus retryStatus)
        {
            var exElement = GetExceptionElement(ex);
            if (exElement == null)
            {
                return ExceptionHandleData.NewNotHandled(retryStatus, ex);
            }

            //if not have resouce, then return exception's message.
            string message = string.Empty;
            if (!string.IsNullOrEmpty(exElement.ResMessageKey))
                message = _resManager.GetString(exElement.ResMessageKey, System.Threading.Thread.CurrentThread.CurrentCulture);
            if (string.IsNullOrEmpty(message))
            {
                message = ex.Message;
            }
            return ExceptionHandleData.NewHandledData(message, exElement.IsToActivityLogBool, exElement.IsRetryBool,
                exElement.IsSuspendAllRequestBool, exElement);
        }

        /// <summary>
        /// Writes every exception in the chain, outermost first, each tagged with its depth: 0 for
        /// the outer exception, 1 for its InnerException, and so on. A blank line separates the
        /// levels.
        /// </summary>
        public static void SerializeException(this Exception ex, StringBuilder exInformation)
        {
            DoSerializeEachException(ex, 0, exInformation);
        }

        static void DoSerializeEachException(Exception e, int childLevel, StringBuilder exInformation)
        {
            SerializeCurrentException(e, childLevel, exInformation);
            exInformation.AppendLine();
            if (e.InnerException != null)
            {
                DoSerializeEachException(e.InnerException, childLevel + 1, exInformation);
            }
        }

        static void SerializeCurrentException(Exception e, int childLevel, StringBuilder exInformation)
        {
            // HResult is written both in decimal and as 8-digit hex, so either form can be
            // searched in the logs.
            exInformation.AppendFormat("ChildLevel:[{0}], Type:[{1}], HResult:[{2}][{3}], Message:[{4}], Source:[{5}], HelpLink:[{6}].",
                childLevel, e.GetType().ToString(), e.HResult, e.HResult.ToString("X8"), e.Message, e.Source, e.HelpLink);
            exInformation.AppendLine();
            exInformation.AppendFormat("StackTrace:[{0}].", e.StackTrace)
                         .AppendLine();

            if (e.Data != null)
            {
                exInformation.AppendLine("Data:");
                // Exception.Data is a non-generic IDictionary, whose entries enumerate as
                // DictionaryEntry. A null key or value is written as an empty string.
                var entries = e.Data.Cast<System.Collections.DictionaryEntry>();
                if (entries != null)
                {
                    foreach (var entry in entries)
                    {
                        var key = entry.Key != null ? entry.Key.ToString() : string.Empty;
                        var value = entry.Value != null ? entry.Value.ToString() : string.Empty;
                        exInformation.AppendFormat("Key:[{0}], Value:[{1}].", key, value)
                                     .AppendLine();
                    }
                }
            }

            // Only the first matching type adds its extra fields. A type that fits none of these
            // gets just the common fields above.
            if (e is System.Net.WebException)
            {
                var webEx = e as System.Net.WebException;
                exInformation.AppendFormat("WebExceptionStatus:[{0}].", webEx.Status)
                             .AppendLine();
            }
            else if (e is System.Net.Sockets.SocketException)
            {
                var socketEx = e as System.Net.Sockets.SocketException;
                exInformation.AppendFormat("ErrorCode:[{0}][{1}], NativeErrorCode:[{2}][{3}], SocketErrorCode:[{4}].",
                    socketEx.ErrorCode, socketEx.ErrorCode.ToString("X8"), socketEx.NativeErrorCode, socketEx.NativeErrorCode.ToString("X8"), socketEx.SocketErrorCode)
                             .AppendLine();
            }
            else if (e is System.Xml.XmlException)
            {
                var xmlEx = e as System.Xml.XmlException;
                exInformation.AppendFormat("LineNumber:[{0}], LinePosition:[{1}], SourceUri:[{2}].", xmlEx.LineNumber, xmlEx.LinePosition, xmlEx.SourceUri)
                             .AppendLine();
            }
            else if (e is ServerBusyException)
            {
                var busyEx = e as ServerBusyException;
                exInformation.AppendFormat("BackOffMilliseconds:[{0}], ErrorCode:[{1}].", busyEx.BackOffMilliseconds, busyEx.ErrorCode)
                             .AppendLine();
            }
            else if (e is ServiceResponseException)
            {
                var responseEx = e as ServiceResponseException;
                exInformation.AppendFormat("ErrorCode:[{0}].", responseEx.ErrorCode)
                             .AppendLine();
            }
        }

        /// <summary>
        /// Tests the exception and then each inner exception in turn, returning the first whose
        /// HRESULT carries one of the two disk-full codes.
        /// </summary>
        static bool IsDiskFull(this Exception ex, out Exception innerException)
        {
            // Keeps the low 16 bits, where an HRESULT built from a Win32 error carries that error
            // code.
            var win32Error = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
            // ERROR_HANDLE_DISK_FULL or ERROR_DISK_FULL
            if (win32Error == 39 || win32Error == 112)
            {
                innerException = ex;
                return true;
            }
            if (ex.InnerException != null)
                return ex.InnerException.IsDiskFull(out innerException);
            innerException = null;
            return false;
        }

        /// <summary>
        /// Works the same way as IsDiskFull, but for the volume-not-ready and path-not-found codes.
        /// Outer exceptions are checked first.
        /// </summary>
        static bool IsVolumeDismount(this Exception ex, out Exception innerException)
        {
            var win32Error = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & 0xFFFF;
            // ERROR_NOT_READY or ERROR_PATH_NOT_FOUND
            if (win32Error == 21 || win32Error == 3)
            {
                innerException = ex;
                return true;
            }
            if (ex.InnerException != null)
                return ex.InnerException.IsVolumeDismount(out innerException);
            innerException = null;
            return false;
        }

        /// <summary>
        /// Only classifications that came from a config entry can match, because the error code is
        /// read from the entry attached to ExceptionInConfig. Hard-coded classifications always
        /// return false here.
        /// </summary>
        public static bool IsFolderNotFoundException(ExceptionHandleData handleData)
        {
            var exceptionInConfig = handleData as ExceptionInConfig;
            if (exceptionInConfig != null && exceptionInConfig.XElement != null)
            {
                var errorCode = exceptionInConfig.XElement.ErrorCode;
                // The stored error code is compared with the enum member names, so the config must
                // spell it exactly as the ServiceError name, such as "ErrorFolderNotFound".
                if (errorCode == ServiceError.ErrorFolderNotFound.ToString()
                    || errorCode == ServiceError.ErrorParentFolderNotFound.ToString()
                    || errorCode == ServiceError.ErrorItemNotFound.ToString())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shared by all calls and created once per process. It reads the localized strings named
        /// by config entries' ResMessageKey from the assembly that holds the Resource.Message
        /// class.
        /// </summary>
        static System.Resources.ResourceManager _resManager = new System.Resources.ResourceManager("Pellara.Office365.Exchange.Resource.Message", typeof(Pellara.Office365.Exchange.Resource.Message).Assembly);
        #endregion
    }
}
