using System;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.EwsApi.Ex;
using Pellara.Office365.Exchange.Resource;
using Xunit;

namespace Backend.Tests.Exchange
{
    // ExceptionEx's table: which EWS, PowerShell and account errors are known, whether they are retried, and the
    // activity log message they give; inner exceptions are looked through.
    [Collection("Office365")]
    public class ExceptionExTests
    {
        /// <summary>
        /// A busy server is a known error that is retried, unlike the account errors below;
        /// ServerBusyException reads its back-off from this detail.
        /// </summary>
        [Fact]
        public void EwsErrors_AreClassifiedByTheirKindAndCode()
        {
            var busy = new ServiceResponse(ServiceError.ErrorServerBusy, "The server cannot service this request right now.");
            busy.ErrorDetails["BackOffMilliseconds"] = "30000";
            AssertHandled(new ServerBusyException(busy), Message.Job_Failed_With_ServerBusy_Exception, retry: true);

            AssertHandled(new ServiceResponseException(new ServiceResponse(ServiceError.ErrorImpersonateUserDenied, "denied")),
                Message.Account_Not_Impersonate, retry: false);
            // The 401 and 404 failures differ only in the status text of the message, and they map
            // to different account messages.
            AssertHandled(new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized."),
                Message.Account_Password_Incorrect, retry: false);
            AssertHandled(new ServiceRequestException("The request failed. The remote server returned an error: (404) Not Found."),
                Message.Account_Username_Incorrect, retry: false);

            // An EWS error code outside the table is not treated as a specific exception.
            var other = new ServiceResponseException(new ServiceResponse(ServiceError.ErrorItemNotFound, "not found")).IsNeedRetry();
            Assert.False(other.IsSpecificException);
        }

        [Fact]
        public void PowerShellAndAccountErrors_AreClassified_ThroughInnerExceptions()
        {
            // The Exchange Online remote endpoint refuses a wrong password.
            var password = new SecureString();
            foreach (char c in "wrong") password.AppendChar(c);
            var connection = new WSManConnectionInfo(new Uri("https://outlook.office365.com/powershell-liveid/"),
                "http://schemas.microsoft.com/powershell/Microsoft.Exchange", new PSCredential(Office365StandIn.Admin, password));
            Exception transport;
            using (Runspace runspace = RunspaceFactory.CreateRunspace(connection))
            {
                // Any failure to open the remote runspace gives a RuntimeException, which is all
                // that is needed here.
                transport = Assert.ThrowsAny<RuntimeException>(() => runspace.Open());
            }
            // The transport error is wrapped so that the check shows the classification looks
            // through InnerException.
            AssertHandled(new Exception("outer", transport), Message.GetAllMailbox_Cannot_Connect_Mailbox, retry: true);
            AssertHandled(new AccountErrorException(), Message.Account_UserName_Or_Password_Invalid, retry: false);

            // Cancellation is not checked through AssertHandled: it is flagged as canceled and is
            // never retried.
            var canceled = new OperationCanceledException().IsNeedRetry();
            Assert.True(canceled.IsCanceled);
            Assert.False(canceled.IsRetry);
        }

        /// <summary>
        /// Every known error must be specific, carry its message and retry flag, and never suspend
        /// the job.
        /// </summary>
        private static void AssertHandled(Exception e, string message, bool retry)
        {
            ExceptionHandleData data = e.IsNeedRetry();
            Assert.True(data.IsSpecificException);
            Assert.Equal(message, data.Message);
            Assert.Equal(retry, data.IsRetry);
            Assert.False(data.IsSuspend);
        }
    }
}
