// Stand-in for the EWS Managed API: the error codes an Exchange Web Services response carries
// (only those the project names, and ErrorServerBusy, the code of a ServerBusyException).
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ServiceError
    {
        NoError,
        ErrorFolderNotFound,
        ErrorImpersonateUserDenied,
        ErrorInvalidName,
        ErrorItemNotFound,
        ErrorParentFolderNotFound,
        ErrorServerBusy,
        ErrorInvalidIdMalformed,
        ErrorNonExistentMailbox,
        ErrorFolderExists,
        ErrorMimeContentInvalid,
    }
}
