// Stand-in for the EWS Managed API: the id formats and ExchangeService.ConvertId, which turns an id from one
// format into another (here: a public folder's entry id, as Get-PublicFolder shows it in hexadecimal, into its EWS
// id). The conversion needs no mailbox data, so it is made here without a request, in the EWS id layout: a
// compression byte (0, none), the id's storage type (1, public folder), the entry id's length (two bytes, little
// endian) and the entry id, in base 64. Ids that are not hexadecimal are refused as the service refuses them
// (ErrorInvalidIdMalformed); the service's URL and credentials must be set, as for any request.
using System;
using System.IO;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum IdFormat
    {
        EwsLegacyId,
        EwsId,
        EntryId,
        HexEntryId,
        StoreId,
        OwaId,
    }

    public abstract class AlternateIdBase
    {
        internal AlternateIdBase(IdFormat format)
        {
            Format = format;
        }

        public IdFormat Format { get; set; }
    }

    public class AlternatePublicFolderId : AlternateIdBase
    {
        public AlternatePublicFolderId(IdFormat format, string folderId) : base(format)
        {
            FolderId = folderId;
        }

        public string FolderId { get; set; }
    }

    public sealed partial class ExchangeService
    {
        private const byte PublicFolderStorageType = 1;

        public AlternateIdBase ConvertId(AlternateIdBase id, IdFormat destinationFormat)
        {
            if (id == null) throw new ArgumentNullException("id");
            if (Url == null) throw new ServiceLocalException("The Url property on the ExchangeService object must be set.");
            if (Credentials == null) throw new ServiceLocalException("Credentials are required to make a service request.");
            var folderId = id as AlternatePublicFolderId;
            if (folderId == null) throw new NotSupportedException("Only public folder ids are converted by this stand-in.");
            byte[] entryId = ToEntryId(folderId);
            return new AlternatePublicFolderId(destinationFormat, FromEntryId(entryId, destinationFormat));
        }

        private static byte[] ToEntryId(AlternatePublicFolderId id)
        {
            string text = id.FolderId ?? string.Empty;
            try
            {
                switch (id.Format)
                {
                    case IdFormat.HexEntryId:
                        if (text.Length == 0 || text.Length % 2 != 0) throw new FormatException();
                        var bytes = new byte[text.Length / 2];
                        for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
                        return bytes;
                    case IdFormat.EntryId:
                        return Convert.FromBase64String(text);
                    case IdFormat.EwsId:
                        byte[] ews = Convert.FromBase64String(text);
                        if (ews.Length < 4 || ews[0] != 0 || ews[1] != PublicFolderStorageType) throw new FormatException();
                        int length = ews[2] | (ews[3] << 8);
                        if (ews.Length != 4 + length) throw new FormatException();
                        var entry = new byte[length];
                        Array.Copy(ews, 4, entry, 0, length);
                        return entry;
                }
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorInvalidIdMalformed, "Id is malformed."));
        }

        private static string FromEntryId(byte[] entryId, IdFormat format)
        {
            switch (format)
            {
                case IdFormat.HexEntryId:
                    return BitConverter.ToString(entryId).Replace("-", string.Empty);
                case IdFormat.EntryId:
                    return Convert.ToBase64String(entryId);
                case IdFormat.EwsId:
                    using (var stream = new MemoryStream())
                    {
                        stream.WriteByte(0);
                        stream.WriteByte(PublicFolderStorageType);
                        stream.WriteByte((byte)(entryId.Length & 0xFF));
                        stream.WriteByte((byte)(entryId.Length >> 8));
                        stream.Write(entryId, 0, entryId.Length);
                        return Convert.ToBase64String(stream.ToArray());
                    }
                default:
                    throw new ServiceResponseException(new ServiceResponse(ServiceError.ErrorInvalidIdMalformed, "The id format is not supported for public folders."));
            }
        }
    }
}
