// Stand-in for BoldSign.Model (BoldSign API client for .NET): the request and response models of the documents and
// sender identities calls, with the SDK's names.
using System;
using System.Collections.Generic;

namespace BoldSign.Model
{
    public enum DocumentStatus { NotStarted, InProgress, Completed, Declined, Expired, Revoked, Draft, Scheduled }
    public enum SignerStatus { None, NotCompleted, Completed, Declined, Revoked, Expired }
    public enum SignerType { Signer, Reviewer, InPersonSigner }

    public interface IDocumentFile
    {
        string ContentType { get; set; }
    }

    public class DocumentFileBytes : IDocumentFile
    {
        public string ContentType { get; set; }
        public byte[] FileData { get; set; }
        public string FileName { get; set; }
    }

    public class DocumentFilePath : IDocumentFile
    {
        public string ContentType { get; set; }
        public string FilePath { get; set; }
    }

    public class DocumentSigner
    {
        public DocumentSigner() { }
        public DocumentSigner(string signerName = null, SignerType signerType = SignerType.Signer, string signerEmail = null)
        {
            Name = signerName;
            SignerType = signerType;
            EmailAddress = signerEmail;
        }

        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public SignerType SignerType { get; set; }
        public int? SignerOrder { get; set; }
    }

    public class SendForSign
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public List<DocumentSigner> Signers { get; set; } = new List<DocumentSigner>();
        public List<IDocumentFile> Files { get; set; } = new List<IDocumentFile>();
        public string OnBehalfOf { get; set; }
        public bool DisableEmails { get; set; }
        public int ExpiryDays { get; set; } = 60;
        public List<string> Labels { get; set; }
        public Dictionary<string, string> MetaData { get; set; }
    }

    public enum PageViewOption { PreparePage, FillingPage }

    public class EmbeddedDocumentRequest : SendForSign
    {
        public Uri RedirectUrl { get; set; }
        public bool ShowSendButton { get; set; } = true;
    }

    public class DocumentCreated
    {
        public string DocumentId { get; set; }
    }

    public class EmbeddedSendCreated
    {
        public string DocumentId { get; set; }
        public Uri SendUrl { get; set; }
    }

    public class EmbeddedSigningLink
    {
        public string SignLink { get; set; }
    }

    public class DocumentSenderDetail
    {
        public string Name { get; set; }
        public string EmailAddress { get; set; }
    }

    public class DocumentSignerDetails
    {
        public string SignerName { get; set; }
        public string SignerEmail { get; set; }
        public SignerType SignerType { get; set; }
        public SignerStatus Status { get; set; }
        public int? SignerOrder { get; set; }
    }

    public class DocumentProperties
    {
        public string DocumentId { get; set; }
        public string MessageTitle { get; set; }
        public string DocumentDescription { get; set; }
        public DocumentStatus Status { get; set; }
        public long CreatedDate { get; set; }
        public long ExpiryDate { get; set; }
        public DocumentSenderDetail SenderDetail { get; set; }
        public List<DocumentSignerDetails> SignerDetails { get; set; }
        public List<string> Labels { get; set; }
        public Dictionary<string, string> MetaData { get; set; }
    }

    public class SenderIdentityRequest
    {
        public SenderIdentityRequest() { }
        public SenderIdentityRequest(string name = null, string email = null) { Name = name; Email = email; }

        public string Name { get; set; }
        public string Email { get; set; }
        public Uri RedirectUrl { get; set; }
    }

    public class SenderIdentityCreated
    {
        public string Id { get; set; }
    }

    public class SenderIdentityViewModel
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Status { get; set; }
    }

    public class SenderIdentityList
    {
        public List<SenderIdentityViewModel> Result { get; set; } = new List<SenderIdentityViewModel>();
    }
}
