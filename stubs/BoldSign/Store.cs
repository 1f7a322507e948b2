// Stand-in for the BoldSign service behind BoldSign.Api (BoldSign e-signature): documents, their signers, status and
// audit trail are kept as JSON in <data>/boldsign/ beside the Firebase data (env FIREBASE_DATA, default
// <persistentDataPath>/firebase), the uploaded files beside them, and sender identities in senders.json, so the other
// app sees them. Links: https://boldsign.invalid/send/<documentId> (the sender's embedded send page) and
// https://boldsign.invalid/sign/<documentId>/<signerEmail> (a signer's page). Following a link in a web view (loaded, or
// set into the page by a script) or with Application.OpenURL does what the person does on that page: the send page
// sends the document (Draft -> InProgress, the signers' emails are printed), the sign page signs it (all signed ->
// Completed); in a web view the page then posts what BoldSign's page posts ("onCreateSuccess", or
// {"action":"onDocumentSigned",...}).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BoldSign.Api.Models.Response;
using BoldSign.Model;
using Newtonsoft.Json;
using UnityEngine;
using Vuplex.WebView;

namespace BoldSign.Api.Models.Response
{
    public class AuditLogEntry
    {
        public DateTime Time { get; set; }
        public string Action { get; set; }
        public string By { get; set; }
    }
}

namespace BoldSign.Api.Models
{
    public class StoredSigner
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public SignerType Type { get; set; }
        public SignerStatus Status { get; set; }
        public int? Order { get; set; }
    }

    public class StoredDocument
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public DocumentStatus Status { get; set; }
        public DateTime Created { get; set; }
        public int ExpiryDays { get; set; }
        public string SenderName { get; set; }
        public string SenderEmail { get; set; }
        public bool DisableEmails { get; set; }
        public string FileName { get; set; }
        public List<StoredSigner> Signers { get; set; } = new List<StoredSigner>();
        public List<string> Labels { get; set; }
        public Dictionary<string, string> MetaData { get; set; }
        public List<AuditLogEntry> Events { get; set; } = new List<AuditLogEntry>();

        public void Log(string action, string by) => Events.Add(new AuditLogEntry { Time = DateTime.UtcNow, Action = action, By = by });
    }

    public static class BoldSignStore
    {
        public const string LinkBase = "https://boldsign.invalid/";
        static readonly Regex linkPattern = new Regex(@"https://boldsign\.invalid/(send|sign)/[^'""\s)]+");

        static BoldSignStore()
        {
            Application.UrlOpened += url => Follow(url, null);
            WebViewStandIn.UrlLoaded += (view, url) => Follow(url, view);
            WebViewStandIn.ScriptExecuted += (view, script) =>
            {
                foreach (Match m in linkPattern.Matches(script)) Follow(m.Value, view);
            };
        }

        [RuntimeInitializeOnLoadMethod]
        static void Hook() { }

        static string Folder
        {
            get
            {
                var folder = Path.Combine(Firebase.FirebaseApp.DataFolder, "boldsign");
                Directory.CreateDirectory(Path.Combine(folder, "documents"));
                return folder;
            }
        }

        static string DocumentPath(string id) => Path.Combine(Folder, "documents", id + ".json");
        public static string FilePath(StoredDocument doc) => Path.Combine(Folder, "documents", doc.Id + Path.GetExtension(doc.FileName ?? ""));

        public static StoredDocument Load(string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(DocumentPath(id)))
                throw new ApiException(400, "Invalid Document ID");
            return JsonConvert.DeserializeObject<StoredDocument>(File.ReadAllText(DocumentPath(id)));
        }

        public static void Save(StoredDocument doc) => File.WriteAllText(DocumentPath(doc.Id), JsonConvert.SerializeObject(doc, Formatting.Indented));

        public static List<SenderIdentityViewModel> LoadSenders()
        {
            var path = Path.Combine(Folder, "senders.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<List<SenderIdentityViewModel>>(File.ReadAllText(path)) : new List<SenderIdentityViewModel>();
        }

        public static void SaveSenders(List<SenderIdentityViewModel> senders) =>
            File.WriteAllText(Path.Combine(Folder, "senders.json"), JsonConvert.SerializeObject(senders, Formatting.Indented));

        public static void Email(string to, string subject, string link) =>
            Debug.Log($"[BoldSign] email to {to}: {subject}" + (link == null ? "" : " - " + link));

        public static string SendLink(string id) => LinkBase + "send/" + id;
        public static string SignLink(string id, string email) => LinkBase + "sign/" + id + "/" + Uri.EscapeDataString(email);

        // Does what the person on the linked page does: the sender sends, a signer signs.
        public static void Follow(string url, WebViewStandIn view)
        {
            if (url == null || !url.StartsWith(LinkBase)) return;
            var parts = url.Substring(LinkBase.Length).Split('/');
            StoredDocument doc;
            try { doc = Load(parts[1]); }
            catch (ApiException) { Debug.Log("[BoldSign] page not found: " + url); return; }
            if (parts[0] == "send")
            {
                bool ok = doc.Status == DocumentStatus.Draft;
                if (ok) Send(doc);
                view?.Emit(ok ? "onCreateSuccess" : "onCreateFailed");
                return;
            }
            var email = parts.Length > 2 ? Uri.UnescapeDataString(parts[2]) : "";
            var signer = doc.Signers.FirstOrDefault(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase));
            // Order is never consulted, so signers can sign in any sequence. BoldSign, with a
            // signing order, waits for earlier signers first.
            bool signed = doc.Status == DocumentStatus.InProgress && signer != null && signer.Status == SignerStatus.NotCompleted;
            if (signed)
            {
                signer.Status = SignerStatus.Completed;
                doc.Log("Signed the document", signer.Email);
                Debug.Log($"[BoldSign] {signer.Email} signed \"{doc.Title}\"");
                if (doc.Signers.All(s => s.Status == SignerStatus.Completed || s.Type == SignerType.Reviewer))
                {
                    doc.Status = DocumentStatus.Completed;
                    doc.Log("Completed the document", "BoldSign");
                    foreach (var to in doc.Signers.Select(s => s.Email).Append(doc.SenderEmail).Distinct())
                        if (!doc.DisableEmails) Email(to, $"\"{doc.Title}\" has been completed", null);
                }
                Save(doc);
            }
            view?.Emit(JsonConvert.SerializeObject(new { action = signed ? "onDocumentSigned" : "onDocumentSigningFailed", documentId = doc.Id, signerEmail = email }));
        }

        public static void Send(StoredDocument doc)
        {
            doc.Status = DocumentStatus.InProgress;
            foreach (var s in doc.Signers) s.Status = SignerStatus.NotCompleted;
            doc.Log("Sent the document", doc.SenderEmail);
            Save(doc);
            if (doc.DisableEmails) return;
            // Every signer is emailed at once, whatever their Order.
            foreach (var s in doc.Signers)
                Email(s.Email, $"{doc.SenderName ?? doc.SenderEmail} sent you \"{doc.Title}\" to sign", SignLink(doc.Id, s.Email));
        }

        // A one-page PDF listing the document's details and events.
        public static byte[] AuditTrailPdf(StoredDocument doc)
        {
            var lines = new List<string> { "Audit Trail", "", "Title: " + doc.Title, "Document ID: " + doc.Id, "Status: " + doc.Status,
                "Sender: " + doc.SenderName + " <" + doc.SenderEmail + ">", "" };
            lines.AddRange(doc.Signers.Select(s => $"Signer: {s.Name} <{s.Email}> - {s.Status}"));
            lines.Add("");
            lines.AddRange(doc.Events.Select(e => $"{e.Time:yyyy-MM-dd HH:mm:ss} UTC  {e.Action}  ({e.By})"));
            string Escape(string s) => string.Concat(s.Select(c => c > 126 ? "?" : c == '(' || c == ')' || c == '\\' ? "\\" + c : c.ToString()));
            var text = "BT /F1 11 Tf 50 750 Td 15 TL " + string.Concat(lines.Select(l => "(" + Escape(l) + ") Tj T* ")) + "ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
