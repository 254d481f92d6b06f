namespace Pellara.Office365.Exchange.DataProtect.Tool.Result
{
    /// <summary>
    /// A certificate put in the user's store: its name, the password of its PFX, its thumbprint, the certificate in PEM
    /// and the PFX in base64.
    /// </summary>
    public class GenerateCertificateResult : ResultBase
    {
        /// <summary>
        /// The sign-in was refused.
        /// </summary>
        public GenerateCertificateResult() : base(Resource.Message.Account_UserName_Or_Password_Invalid) { }

        public GenerateCertificateResult(string errorMsg) : base(errorMsg) { }

        public GenerateCertificateResult(string certificateName, string certificatePassword, string thumbprint, string certificate, string certificateData)
        {
            Status = ResultStatus.Success;
            CertificateName = certificateName;
            CertificatePassword = certificatePassword;
            Thumbprint = thumbprint;
            Certificate = certificate;
            CertificateData = certificateData;
        }

        public string CertificateName { get; set; }

        public string CertificatePassword { get; set; }

        public string Thumbprint { get; set; }

        public string Certificate { get; set; }

        public string CertificateData { get; set; }
    }
}
