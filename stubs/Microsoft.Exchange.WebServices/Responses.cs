// Stand-in for the EWS Managed API: a service response and the exceptions the service throws.
// - ServiceResponseException: the server answered a request with an error (ErrorCode, Response);
//   ServerBusyException is the one for ErrorServerBusy, with the back-off time the server asks for.
// - ServiceRequestException: the request failed on its way (HTTP status, connection); its message carries the
//   HTTP status, e.g. "The request failed. The remote server returned an error: (401) Unauthorized."
// - ServiceObjectPropertyException: a property was read that was not loaded.
// The constructors are public so that the stand-in service and tests can produce them (the real library builds
// most of them internally from the server's answer).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ServiceResult
    {
        Success,
        Warning,
        Error,
    }

    public class ServiceResponse
    {
        private readonly Dictionary<string, string> _errorDetails = new Dictionary<string, string>();
        private readonly Collection<PropertyDefinitionBase> _errorProperties = new Collection<PropertyDefinitionBase>();

        public ServiceResponse(ServiceError errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            Result = errorCode == ServiceError.NoError ? ServiceResult.Success : ServiceResult.Error;
        }

        public ServiceResult Result { get; private set; }

        public ServiceError ErrorCode { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>Further details of the error (for ErrorServerBusy: "BackOffMilliseconds").</summary>
        public IDictionary<string, string> ErrorDetails
        {
            get { return _errorDetails; }
        }

        /// <summary>The properties the error is about.</summary>
        public Collection<PropertyDefinitionBase> ErrorProperties
        {
            get { return _errorProperties; }
        }
    }

    public class ServiceLocalException : Exception
    {
        public ServiceLocalException(string message) : base(message)
        {
        }

        public ServiceLocalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ServiceObjectPropertyException : ServiceLocalException
    {
        internal ServiceObjectPropertyException(string message, PropertyDefinitionBase propertyDefinition) : base(message)
        {
            PropertyDefinition = propertyDefinition;
        }

        public PropertyDefinitionBase PropertyDefinition { get; private set; }
    }

    public class ServiceRemoteException : Exception
    {
        public ServiceRemoteException(string message) : base(message)
        {
        }

        public ServiceRemoteException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ServiceRequestException : ServiceRemoteException
    {
        public ServiceRequestException(string message) : base(message)
        {
        }

        public ServiceRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class ServiceResponseException : ServiceRemoteException
    {
        public ServiceResponseException(ServiceResponse response) : base(response == null ? null : response.ErrorMessage)
        {
            Response = response;
        }

        public ServiceResponse Response { get; private set; }

        public ServiceError ErrorCode
        {
            get { return Response == null ? ServiceError.NoError : Response.ErrorCode; }
        }
    }

    public class ServerBusyException : ServiceResponseException
    {
        public ServerBusyException(ServiceResponse response) : base(response)
        {
            string value;
            int backOff;
            if (response != null && response.ErrorDetails.TryGetValue("BackOffMilliseconds", out value) && int.TryParse(value, out backOff))
            {
                BackOffMilliseconds = backOff;
            }
        }

        /// <summary>How long the server asks the client to wait, in milliseconds (0 when it did not say).</summary>
        public int BackOffMilliseconds { get; private set; }
    }
}
