/*
 * Runs the Office 365 prerequisite check through EwsServiceExtension and, if that call returns
 * without throwing, reports success as a GetAccessTokenResult whose five strings are all empty.
 * Any exception from the check propagates out of DoExcute unchanged. GetErrorResultBase wraps an
 * exception in the same result type.
 */
using Pellara.Office365.Exchange.DataProtect.Tool.Result;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Tool.Framework;
using System;
namespace Pellara.Office365.Exchange.DataProtect.Tool.Command
{
    public class CheckPrerequisitesCommand : PellaRaCommand
    {
        public const string CommandName = "CheckPrerequisites";

        [CommandArgument("ApplicationId", "Please specify the application/client id. like: -ApplicationId:<appid>.", false)]
        public ArgInfo ApplicationId { get; set; }

        [CommandArgument("UserId", "Please specify the user id. like: -UserId:<userid>.", false)]
        public ArgInfo UserId { get; set; }

        [CommandArgument("CertificateData", "Please specify the Certificate path. like: -CertificateData:<CertificateData>.", false)]
        public ArgInfo CertificateData { get; set; }

        [CommandArgument("CertificatePassword", "Please specify the Certificate password. like: -CertificatePassword:<password>.", false)]
        public ArgInfo CertificatePassword { get; set; }

        [CommandArgument("ApiScope", "Please specify the ApiScope. like: -ApiScope:<scope>.", false)]
        public ArgInfo ApiScope { get; set; }

        public CheckPrerequisitesCommand(CommandArgs args) : base(args)
        { }

        protected override ResultBase DoExcute()
        {
            try
            {
                EwsServiceExtension.CheckOffice365Prerequisites(false, true);
            }
            catch (Exception e)
            {
                throw e;
            }
            // The five empty strings fill the positions that GetAccessTokenCommand uses for the
            // token, the seconds left, the expiry, the extra extended seconds and the issue time.
            return new GetAccessTokenResult("", "", "", "", "");
        }

        protected override ResultBase GetErrorResultBase(Exception e)
        {
            // The whole exception is handed to the result, not just its message as in the other
            // commands.
            return new GetAccessTokenResult(e);
        }

        protected override ResultBase GetInvalidUserPsw()
        {
            // Parameterless result used when the user name or password is invalid.
            return new GetAccessTokenResult();
        }
    }
}
