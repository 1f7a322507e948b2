// Stand-in for the project's Cloud Functions (server side): the callable functions that the app's
// FirebaseFunctionsManager invokes by name, doing their work on the Firestore and Auth stand-ins' data.
// Each handler takes the call's data (a map) and returns the result's data (a map); a thrown exception fails the call.
// Emails that the server would send are printed, with their link. The HTTPS endpoint that redeems a sign-in link's
// token (its deployment host in BranchManagerBase) is served in-process through UnityWebRequest.Servers.
// A created INVITATION document is emailed (a Firestore trigger) with a Branch link whose token the invitation keeps;
// the redeem-invitation endpoint exchanges that token, once, for a custom token that the invitation then keeps as its Token.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Firebase.Auth;
using Firebase.Firestore;
using UnityEngine;

namespace Firebase.Functions
{
    public static class ProjectFunctions
    {
        // The Branch link of the app that the login email carries (action=login, token, remember).
        public const string LoginLinkBase = "https://enterprise.app.link/login";
        const string LoginLinks = "LOGINLINK";
        // The Branch link of the app that the invitation email carries (token, use_jwt).
        public const string InviteLinkBase = "https://enterprise.app.link/invite";
        static readonly TimeSpan LoginLinkLifetime = TimeSpan.FromMinutes(15);

        static readonly Dictionary<string, Func<IDictionary<string, object>, Task<object>>> Functions =
            new Dictionary<string, Func<IDictionary<string, object>, Task<object>>>
            {
                ["archiveUserData"] = data => SetUserArchived((string)data["userId"], true),
                ["restoreUserData"] = data => SetUserArchived((string)data["userId"], false),
                ["archiveCompanyData"] = ArchiveCompanyData,
                ["updateAssociatedUser"] = UpdateAssociatedUser,
                ["sendPasswordResetLink"] = SendPasswordResetLink,
                ["requestDeepLinkLogin"] = RequestDeepLinkLogin,
                ["getPendingSignatureProjectId"] = GetPendingSignatureProjectId,
            };

        // Deployed (registered with the Functions stand-in) when the stand-ins are loaded.
        [ModuleInitializer]
        internal static void Deploy()
        {
            foreach (var function in Functions)
                FirebaseFunctions.Handlers[function.Key] = data => function.Value((IDictionary<string, object>)data);
            UnityEngine.Networking.UnityWebRequest.Servers["redeemdeeplinklogin.backend.example"] = RedeemDeepLinkLogin;
            FirebaseFunctions.OnDocumentCreated["INVITATION"] = SendInvitation;
            UnityEngine.Networking.UnityWebRequest.Servers["redeeminvitation.backend.example"] = RedeemInvitation;
        }

        static FirebaseFirestore Db => FirebaseFirestore.DefaultInstance;

        static async Task<DocumentSnapshot> GetUser(string userId)
        {
            var user = await Db.Collection("USER").Document(userId).GetSnapshotAsync();
            if (!user.Exists) throw new FirebaseException((int)FunctionsErrorCode.NotFound, "User " + userId + " not found.");
            return user;
        }

        // The user's document is archived or restored.
        static async Task<object> SetUserArchived(string userId, bool archived)
        {
            var user = await GetUser(userId);
            await user.Reference.UpdateAsync("IsArchived", archived);
            return new Dictionary<string, object> { ["success"] = true };
        }

        // The company and every user of it are archived.
        static async Task<object> ArchiveCompanyData(IDictionary<string, object> data)
        {
            var companyId = (string)data["companyId"];
            var company = await Db.Collection("COMPANY").Document(companyId).GetSnapshotAsync();
            if (company.Exists) await company.Reference.UpdateAsync("IsArchived", true);
            foreach (var user in await Db.Collection("USER").WhereEqualTo("CompanyId", companyId).GetSnapshotAsync())
                await user.Reference.UpdateAsync("IsArchived", true);
            return new Dictionary<string, object> { ["success"] = true };
        }

        // The customer is handed to another salesperson: its profile entries and its projects follow.
        static async Task<object> UpdateAssociatedUser(IDictionary<string, object> data)
        {
            var customerId = (string)data["userId"];
            var salespersonId = (string)data["associatedUserId"];
            var customer = await GetUser(customerId);
            var oldSalespersonId = customer.TryGetValue("AssociatedUserId", out string old) ? old : null;
            await customer.Reference.UpdateAsync("AssociatedUserId", salespersonId);

            if (customer.TryGetValue("FirebaseUserId", out string mainId) && !string.IsNullOrEmpty(mainId))
            {
                var main = await Db.Collection("USER").Document(mainId).GetSnapshotAsync();
                if (main.Exists && main.TryGetValue("UserProfiles", out Dictionary<string, object> profiles))
                    foreach (var profile in profiles.Where(p => p.Value is IDictionary<string, object> v && Equals(v["ProfileId"], customerId)))
                        await main.Reference.UpdateAsync("UserProfiles." + profile.Key + ".AssociatedUserId", salespersonId);
            }

            foreach (var project in await Db.Collection("PROJECT").WhereEqualTo("CustomerId", customerId).GetSnapshotAsync())
            {
                var contributors = project.TryGetValue("Contributors", out List<string> list) ? list : new List<string>();
                contributors.Remove(oldSalespersonId);
                if (!contributors.Contains(salespersonId)) contributors.Add(salespersonId);
                await project.Reference.UpdateAsync("Contributors", contributors);
            }
            return new Dictionary<string, object> { ["success"] = true };
        }

        static async Task<object> SendPasswordResetLink(IDictionary<string, object> data)
        {
            try
            {
                await FirebaseAuth.DefaultInstance.SendPasswordResetEmailAsync((string)data["email"]);
                return new Dictionary<string, object> { ["userFound"] = true };
            }
            catch (FirebaseException e) when (e.ErrorCode == (int)AuthError.UserNotFound)
            {
                return new Dictionary<string, object> { ["userFound"] = false };
            }
        }

        // Emails a sign-in link whose token, good once for 15 minutes, the redeem endpoint exchanges for a custom token.
        static async Task<object> RequestDeepLinkLogin(IDictionary<string, object> data)
        {
            var email = ((string)data["email"]).Trim();
            var users = await Db.Collection("USER").WhereEqualTo("Email", email).GetSnapshotAsync();
            var user = users.Documents.FirstOrDefault();
            if (user == null)
                return new Dictionary<string, object> { ["userExists"] = false };

            var uid = user.TryGetValue("FirebaseUserId", out string firebaseUserId) && !string.IsNullOrEmpty(firebaseUserId) ? firebaseUserId : user.Id;
            var token = Guid.NewGuid().ToString("N");
            await Db.Collection(LoginLinks).Document(token).SetAsync(new Dictionary<string, object>
            {
                ["Uid"] = uid, ["Expires"] = Timestamp.FromDateTime(DateTime.UtcNow + LoginLinkLifetime), ["Used"] = false,
            });
            var link = LoginLinkBase + "?action=login&token=" + token + "&remember=" + ((bool)data["remember"] ? "true" : "false");
            Debug.Log("[Cloud Functions email] To: " + email + "\nSubject: Your sign-in link\nFollow this link to sign in (valid for 15 minutes):\n  " + link);
            return new Dictionary<string, object> { ["userExists"] = true };
        }

        // POST {"token"} -> 200 {"customToken", "uid"}, or 400 {"error": "invalid" | "used" | "expired"}.
        static async Task<(long, string)> RedeemDeepLinkLogin(string method, byte[] body)
        {
            var token = (string)Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(body ?? new byte[0]))["token"];
            var link = string.IsNullOrEmpty(token) ? null : await Db.Collection(LoginLinks).Document(token).GetSnapshotAsync();
            string Error(string error) => "{\"error\":\"" + error + "\"}";
            if (link == null || !link.Exists) return (400, Error("invalid"));
            if (link.GetValue<bool>("Used")) return (400, Error("used"));
            if (link.GetValue<Timestamp>("Expires").ToDateTime() < DateTime.UtcNow) return (400, Error("expired"));
            await link.Reference.UpdateAsync("Used", true);
            var uid = link.GetValue<string>("Uid");
            return (200, Newtonsoft.Json.JsonConvert.SerializeObject(new { customToken = FirebaseAuth.CreateCustomToken(uid), uid }));
        }

        // Emails the invitee a link whose token, good until the invitation expires, the redeem endpoint exchanges.
        static async Task SendInvitation(DocumentReference invitation)
        {
            var token = Guid.NewGuid().ToString("N");
            await invitation.UpdateAsync("Token", token);
            var email = (await invitation.GetSnapshotAsync()).GetValue<string>("InviteeEmail");
            var link = InviteLinkBase + "?token=" + token + "&use_jwt=true";
            Debug.Log("[Cloud Functions email] To: " + email + "\nSubject: You have been invited\nFollow this link to accept the invitation:\n  " + link);
        }

        // POST {"token"} -> 200 {"customToken"} for a new account (with the invitee's email unless an account has it already),
        // or 400 {"error": "invalid" | "expired"}.
        static async Task<(long, string)> RedeemInvitation(string method, byte[] body)
        {
            var token = (string)Newtonsoft.Json.Linq.JObject.Parse(System.Text.Encoding.UTF8.GetString(body ?? new byte[0]))["token"];
            var invitation = string.IsNullOrEmpty(token) ? null : (await Db.Collection("INVITATION").WhereEqualTo("Token", token).GetSnapshotAsync()).Documents.FirstOrDefault();
            string Error(string error) => "{\"error\":\"" + error + "\"}";
            if (invitation == null) return (400, Error("invalid"));
            var expires = invitation.GetValue<Timestamp>("Timestamp").ToDateTime().AddMinutes(invitation.GetValue<long>("ExpireAfterMinutes"));
            if (expires < DateTime.UtcNow) return (400, Error("expired"));
            var email = invitation.GetValue<string>("InviteeEmail");
            var known = (await FirebaseAuth.DefaultInstance.FetchProvidersForEmailAsync(email)).Any();
            var customToken = FirebaseAuth.CreateCustomToken(Guid.NewGuid().ToString("N").Substring(0, 28), TimeSpan.FromHours(1), known ? null : email);
            await invitation.Reference.UpdateAsync(new Dictionary<string, object> { ["Token"] = customToken, ["LastRedeemedAt"] = Timestamp.GetCurrentTimestamp() });
            return (200, Newtonsoft.Json.JsonConvert.SerializeObject(new { customToken }));
        }

        // The project of a shared file that waits for the user's signature, or "" when there is none.
        static async Task<object> GetPendingSignatureProjectId(IDictionary<string, object> data)
        {
            var user = await GetUser((string)data["userId"]);
            var email = user.TryGetValue("Email", out string e) ? e : null;
            var files = await Db.Collection("SHAREDFILE").WhereEqualTo("Status", "InProgress").GetSnapshotAsync();
            var pending = files.Documents.FirstOrDefault(file =>
                file.TryGetValue("Signers", out Dictionary<string, string> signers) && email != null &&
                signers.TryGetValue(email, out var status) && status == "Pending");
            var projectId = pending != null && pending.TryGetValue("ProjectId", out string id) ? id : "";
            return new Dictionary<string, object> { ["projectId"] = projectId ?? "" };
        }
    }
}
