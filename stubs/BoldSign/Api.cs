// Stand-in for BoldSign.Api (BoldSign API client for .NET): ApiClient/Configuration, DocumentClient and
// SenderIdentityClient, working on the stand-in service's store (Store.cs). Any API key is accepted. Errors are
// ApiException with BoldSign's status codes. Sender identities: the approval email is printed and the sender
// approves it at once, so a created (or re-requested) identity is Verified.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BoldSign.Api.Models;
using BoldSign.Model;

namespace BoldSign.Api
{
    /// <summary>
    /// ErrorContent holds the same text as the exception message, not a response body from the
    /// service.
    /// </summary>
    public class ApiException : Exception
    {
        public int ErrorCode { get; }
        public object ErrorContent { get; }
        public ApiException(int errorCode, string message) : base(message) { ErrorCode = errorCode; ErrorContent = message; }
    }

    public class Configuration
    {
        public string BasePath { get; set; } = "https://api.boldsign.com";
        public string ApiKey { get; private set; }
        public void SetApiKey(string apiKey) => ApiKey = apiKey;
    }

    public class ApiClient
    {
        public Configuration Configuration { get; }
        public ApiClient() : this(new Configuration()) { }
        public ApiClient(Configuration configuration) { Configuration = configuration; }
        public ApiClient(string basePath, string apiKey) : this(new Configuration { BasePath = basePath }) { Configuration.SetApiKey(apiKey); }
    }

    public class DocumentClient
    {
        public ApiClient ApiClient { get; }
        public DocumentClient(ApiClient apiClient) { ApiClient = apiClient; }
        public DocumentClient(Configuration configuration) : this(new ApiClient(configuration)) { }

        /// <summary>
        /// The call runs to its end on the caller's thread before the task is returned. Each Async
        /// method has therefore finished when it returns, and its failures come back as faulted
        /// tasks. The SDK does the work over the network asynchronously.
        /// </summary>
        static Task<T> Async<T>(Func<T> call)
        {
            try { return Task.FromResult(call()); } catch (Exception e) { return Task.FromException<T>(e); }
        }

        static StoredDocument Create(SendForSign request, DocumentStatus status)
        {
            if (request.Signers == null || request.Signers.Count == 0) throw new ApiException(400, "At least one signer is required");
            if (request.Files == null || request.Files.Count == 0) throw new ApiException(400, "At least one file is required");
            string senderName = null, senderEmail = request.OnBehalfOf;
            if (!string.IsNullOrEmpty(request.OnBehalfOf))
            {
                var sender = BoldSignStore.LoadSenders().FirstOrDefault(s => string.Equals(s.Email, request.OnBehalfOf, StringComparison.OrdinalIgnoreCase));
                if (sender == null || sender.Status != "Verified") throw new ApiException(400, "The OnBehalfOf email is not an approved sender identity");
                senderName = sender.Name;
            }
            var doc = new StoredDocument
            {
                Id = Guid.NewGuid().ToString(), Title = request.Title, Message = request.Message, Status = status, Created = DateTime.UtcNow,
                ExpiryDays = request.ExpiryDays, SenderName = senderName, SenderEmail = senderEmail ?? "", DisableEmails = request.DisableEmails,
                Labels = request.Labels, MetaData = request.MetaData,
                Signers = request.Signers.Select(s => new StoredSigner { Name = s.Name, Email = s.EmailAddress, Type = s.SignerType, Order = s.SignerOrder }).ToList(),
            };
            byte[] bytes;
            // Only the first file is stored and any further files in the request are dropped.
            // BoldSign combines all uploaded files into one document.
            var file = request.Files[0];
            if (file is DocumentFileBytes b) { bytes = b.FileData; doc.FileName = b.FileName; }
            else { var p = ((DocumentFilePath)file).FilePath; bytes = File.ReadAllBytes(p); doc.FileName = Path.GetFileName(p); }
            File.WriteAllBytes(BoldSignStore.FilePath(doc), bytes);
            doc.Log("Created the document", doc.SenderEmail);
            BoldSignStore.Save(doc);
            return doc;
        }



        public EmbeddedSendCreated CreateEmbeddedRequestUrl(EmbeddedDocumentRequest sendForSign)
        {
            var doc = Create(sendForSign, DocumentStatus.Draft);
            return new EmbeddedSendCreated { DocumentId = doc.Id, SendUrl = new Uri(BoldSignStore.SendLink(doc.Id)) };
        }

        public Task<EmbeddedSendCreated> CreateEmbeddedRequestUrlAsync(EmbeddedDocumentRequest sendForSign) => Async(() => CreateEmbeddedRequestUrl(sendForSign));

        /// <summary>
        /// signLinkValidTill and redirectUrl are ignored, so the link has no expiry and signing
        /// leads to no redirect.
        /// </summary>
        public EmbeddedSigningLink GetEmbeddedSignLink(string documentId, string signerEmail, DateTime? signLinkValidTill = null, string redirectUrl = null)
        {
            var doc = BoldSignStore.Load(documentId);
            if (doc.Status != DocumentStatus.InProgress) throw new ApiException(400, $"The document is {doc.Status}; it cannot be signed");
            var signer = doc.Signers.FirstOrDefault(s => string.Equals(s.Email, signerEmail, StringComparison.OrdinalIgnoreCase));
            if (signer == null) throw new ApiException(400, "Invalid signer email");
            if (signer.Status == SignerStatus.Completed) throw new ApiException(400, "The signer has already signed the document");
            return new EmbeddedSigningLink { SignLink = BoldSignStore.SignLink(doc.Id, signer.Email) };
        }

        public Task<EmbeddedSigningLink> GetEmbeddedSignLinkAsync(string documentId, string signerEmail, DateTime? signLinkValidTill = null, string redirectUrl = null) =>
            Async(() => GetEmbeddedSignLink(documentId, signerEmail, signLinkValidTill, redirectUrl));

        public DocumentProperties GetProperties(string documentId)
        {
            var doc = BoldSignStore.Load(documentId);
            var created = new DateTimeOffset(doc.Created, TimeSpan.Zero);
            return new DocumentProperties
            {
                DocumentId = doc.Id, MessageTitle = doc.Title, DocumentDescription = doc.Message, Status = doc.Status,
                CreatedDate = created.ToUnixTimeSeconds(), ExpiryDate = created.AddDays(doc.ExpiryDays).ToUnixTimeSeconds(),
                SenderDetail = new DocumentSenderDetail { Name = doc.SenderName, EmailAddress = doc.SenderEmail },
                SignerDetails = doc.Signers.Select(s => new DocumentSignerDetails
                    { SignerName = s.Name, SignerEmail = s.Email, SignerType = s.Type, Status = s.Status, SignerOrder = s.Order }).ToList(),
                Labels = doc.Labels, MetaData = doc.MetaData,
            };
        }

        public Task<DocumentProperties> GetPropertiesAsync(string documentId) => Async(() => GetProperties(documentId));

        public void RevokeDocument(string documentId, string message, string onBehalfOf = null)
        {
            var doc = BoldSignStore.Load(documentId);
            if (doc.Status != DocumentStatus.InProgress && doc.Status != DocumentStatus.Draft)
                throw new ApiException(400, $"The document is {doc.Status}; it cannot be revoked");
            doc.Status = DocumentStatus.Revoked;
            foreach (var s in doc.Signers.Where(s => s.Status == SignerStatus.NotCompleted)) s.Status = SignerStatus.Revoked;
            doc.Log("Revoked the document" + (string.IsNullOrEmpty(message) ? "" : ": " + message), onBehalfOf ?? doc.SenderEmail);
            BoldSignStore.Save(doc);
            if (!doc.DisableEmails)
                foreach (var s in doc.Signers) BoldSignStore.Email(s.Email, $"\"{doc.Title}\" has been revoked" + (string.IsNullOrEmpty(message) ? "" : ": " + message), null);
        }

        public Task RevokeDocumentAsync(string documentId, string message, string onBehalfOf = null) =>
            Async(() => { RevokeDocument(documentId, message, onBehalfOf); return true; });

        /// <summary>
        /// The uploaded file comes back byte for byte, with no signatures applied. onBehalfOf is
        /// not checked.
        /// </summary>
        public Stream DownloadDocument(string documentId, string onBehalfOf = null)
        {
            var doc = BoldSignStore.Load(documentId);
            return new MemoryStream(File.ReadAllBytes(BoldSignStore.FilePath(doc)));
        }

        public Task<Stream> DownloadDocumentAsync(string documentId, string onBehalfOf = null) => Async(() => DownloadDocument(documentId, onBehalfOf));

        public Stream DownloadAuditLog(string documentId, string onBehalfOf = null) =>
            new MemoryStream(BoldSignStore.AuditTrailPdf(BoldSignStore.Load(documentId)));

        public Task<Stream> DownloadAuditLogAsync(string documentId, string onBehalfOf = null) => Async(() => DownloadAuditLog(documentId, onBehalfOf));
    }

    public class SenderIdentityClient
    {
        public ApiClient ApiClient { get; }
        public SenderIdentityClient(ApiClient apiClient) { ApiClient = apiClient; }
        public SenderIdentityClient(Configuration configuration) : this(new ApiClient(configuration)) { }

        static Task<T> Async<T>(Func<T> call)
        {
            try { return Task.FromResult(call()); } catch (Exception e) { return Task.FromException<T>(e); }
        }

        static SenderIdentityViewModel Find(List<SenderIdentityViewModel> senders, string email) =>
            senders.FirstOrDefault(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase))
            ?? throw new ApiException(400, "The sender identity does not exist");

        static void Approve(SenderIdentityViewModel sender)
        {
            BoldSignStore.Email(sender.Email, "Approve sending documents on your behalf (approved)", null);
            sender.Status = "Verified";
        }

        public SenderIdentityCreated CreateSenderIdentities(SenderIdentityRequest senderIdentityRequest)
        {
            var senders = BoldSignStore.LoadSenders();
            if (string.IsNullOrEmpty(senderIdentityRequest.Email)) throw new ApiException(400, "Email is required");
            if (senders.Any(s => string.Equals(s.Email, senderIdentityRequest.Email, StringComparison.OrdinalIgnoreCase)))
                throw new ApiException(400, "The sender identity already exists");
            var sender = new SenderIdentityViewModel { Name = senderIdentityRequest.Name, Email = senderIdentityRequest.Email, Status = "Pending" };
            senders.Add(sender);
            Approve(sender);
            BoldSignStore.SaveSenders(senders);
            return new SenderIdentityCreated { Id = Guid.NewGuid().ToString() };
        }

        public Task<SenderIdentityCreated> CreateSenderIdentitiesAsync(SenderIdentityRequest senderIdentityRequest) =>
            Async(() => CreateSenderIdentities(senderIdentityRequest));

        public void UpdateSenderIdentities(SenderIdentityRequest senderIdentityRequest)
        {
            var senders = BoldSignStore.LoadSenders();
            Find(senders, senderIdentityRequest.Email).Name = senderIdentityRequest.Name;
            BoldSignStore.SaveSenders(senders);
        }

        public Task UpdateSenderIdentitiesAsync(SenderIdentityRequest senderIdentityRequest) =>
            Async(() => { UpdateSenderIdentities(senderIdentityRequest); return true; });

        public void DeleteSenderIdentities(string email)
        {
            var senders = BoldSignStore.LoadSenders();
            senders.Remove(Find(senders, email));
            BoldSignStore.SaveSenders(senders);
        }

        public Task DeleteSenderIdentitiesAsync(string email) => Async(() => { DeleteSenderIdentities(email); return true; });

        public void RerequestSenderIdentities(string email)
        {
            var senders = BoldSignStore.LoadSenders();
            var sender = Find(senders, email);
            if (sender.Status != "Revoked" && sender.Status != "Denied") throw new ApiException(400, "Only a revoked or denied sender identity can be requested again");
            Approve(sender);
            BoldSignStore.SaveSenders(senders);
        }

        public Task RerequestSenderIdentitiesAsync(string email) => Async(() => { RerequestSenderIdentities(email); return true; });

        public void ResendInvitationSenderIdentities(string email)
        {
            var senders = BoldSignStore.LoadSenders();
            var sender = Find(senders, email);
            if (sender.Status != "Pending") throw new ApiException(400, "Only a pending sender identity can be sent the invitation again");
            Approve(sender);
            BoldSignStore.SaveSenders(senders);
        }

        public Task ResendInvitationSenderIdentitiesAsync(string email) => Async(() => { ResendInvitationSenderIdentities(email); return true; });

        public SenderIdentityList ListSenderIdentities(int page, int? pageSize = null, string search = null)
        {
            var found = BoldSignStore.LoadSenders().Where(s => string.IsNullOrEmpty(search)
                || (s.Email ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (s.Name ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            int size = pageSize ?? 10;
            return new SenderIdentityList { Result = found.Skip((page - 1) * size).Take(size).ToList() };
        }

        public Task<SenderIdentityList> ListSenderIdentitiesAsync(int page, int? pageSize = null, string search = null) =>
            Async(() => ListSenderIdentities(page, pageSize, search));
    }
}
