/*
 * Wraps the BoldSign API in a Unity singleton whose Awake builds one ApiClient from the serialized
 * key for a document client and a sender-identity client. Every public method returns a coroutine
 * from Run, which starts the SDK task, polls it each frame, then calls onSuccess with the result
 * or reports the error on the main thread. Tasks that yield no value pass through Done first. No
 * BoldSign call is made until the caller starts the enumerator. TryParseAction reads what the
 * embedded page posts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BoldSign.Api;
using BoldSign.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace App
{
    public class BoldSignManager : MonoBehaviour
    {
        #region Variables

        /// <summary>
        /// Set by the first manager to wake; any later one destroys its own GameObject in Awake.
        /// </summary>
        public static BoldSignManager instance;

        [SerializeField] private string apiKey;

        private DocumentClient _documentClient;
        private SenderIdentityClient _senderIdentityClient;

        /// <summary>
        /// Picks the desktop or the app state machine's user by isDesktop, read each time it is
        /// used.
        /// </summary>
        private User CurrentUser => AppManager.instance.isDesktop ? Desktop.DesktopStateMachine.Instance.AuthManager.User : AppStateMachine.Instance.AuthManager.User;

        #endregion

        #region Unity Callback

        private void Awake()
        {
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }

            instance = this;

            var configuration = new Configuration();
            configuration.SetApiKey(apiKey);
            var apiClient = new ApiClient(configuration);
            _documentClient = new DocumentClient(apiClient);
            _senderIdentityClient = new SenderIdentityClient(apiClient);
        }

        #endregion

        #region Sender Identities

        // The sender identity of that email, or null when there is none
        public IEnumerator GetSenderIdentity(string email, Action<SenderIdentityViewModel> onSuccess, Action<string> onFailure = null, bool showLoadingScreen = false)
        {
            // Only page 1 of the email-filtered listing is read; the case-insensitive exact match
            // keeps any other listed identity from being returned.
            return Run(() => _senderIdentityClient.ListSenderIdentitiesAsync(1, null, email),
                list => onSuccess?.Invoke(list.Result.FirstOrDefault(sender => string.Equals(sender.Email, email, StringComparison.OrdinalIgnoreCase))),
                onFailure, showLoadingScreen);
        }

        public IEnumerator CreateSenderIdentity(string email, string name, Action<SenderIdentityCreated> onSuccess, Action<string> onFailure = null, bool showLoadingScreen = false)
        {
            return Run(() => _senderIdentityClient.CreateSenderIdentitiesAsync(new SenderIdentityRequest(name, email)), onSuccess, onFailure, showLoadingScreen);
        }

        public IEnumerator UpdateSenderIdentity(string email, string name, Action onSuccess, Action<string> onFailure = null, bool showLoadingScreen = false)
        {
            // Done turns the valueless update task into a Task<bool> for Run; the bool is dropped.
            return Run(() => Done(_senderIdentityClient.UpdateSenderIdentitiesAsync(new SenderIdentityRequest(name, email))), _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        /// <summary>
        /// The listing runs first and &amp;&amp; short-circuits, so the delete call is made only
        /// for a matching identity; either way onSuccess follows.
        /// </summary>
        public IEnumerator DeleteSenderIdentity(string email, Action onSuccess, Action<string> onFailure = null, bool showLoadingScreen = false)
        {
            // No identity for that email (a customer's, a salesperson who never sent a document) is nothing to delete: the email change goes on
            return Run(async () => (await _senderIdentityClient.ListSenderIdentitiesAsync(1, null, email)).Result.Any(sender => string.Equals(sender.Email, email, StringComparison.OrdinalIgnoreCase))
                && await Done(_senderIdentityClient.DeleteSenderIdentitiesAsync(email)), _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        public IEnumerator RerequestSenderIdentity(string email, Action onSuccess, Action<string> onFailure = null, bool showLoadingScreen = false)
        {
            return Run(() => Done(_senderIdentityClient.RerequestSenderIdentitiesAsync(email)), _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        public IEnumerator ResendSenderIdentityInvitation(string email, Action onSuccess, Action<string> onFailure = null, bool showLoadingScreen = false)
        {
            return Run(() => Done(_senderIdentityClient.ResendInvitationSenderIdentitiesAsync(email)), _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        #endregion

        #region Documents

        // The embedded page where the sender places the fields and sends the document to the signers
        public IEnumerator CreateEmbeddedSignatureRequests(string title, byte[] file, List<User> signers, SenderIdentityViewModel sender, string projectId, Action<EmbeddedSendCreated> onSuccess, Action<string> onFailure = null)
        {
            // Each signer is a plain SignerType.Signer named by FullNameOrEmail; the bytes go as
            // one PDF named after the title, on behalf of the sender's email.
            var request = new EmbeddedDocumentRequest
            {
                Title = title,
                OnBehalfOf = sender.Email,
                Signers = signers.Select(signer => new DocumentSigner(signer.FullNameOrEmail, SignerType.Signer, signer.Email)).ToList(),
                Files = new List<IDocumentFile> { new DocumentFileBytes { ContentType = "application/pdf", FileData = file, FileName = title } },
                MetaData = new Dictionary<string, string> { { "ProjectId", projectId } }
            };

            // No loading screen here; without onFailure a failed call ends in the error popup.
            return Run(() => _documentClient.CreateEmbeddedRequestUrlAsync(request), onSuccess, onFailure, false);
        }

        public IEnumerator CreateEmbeddedSignatureRequest(string title, byte[] file, User signer, SenderIdentityViewModel sender, string projectId, Action<EmbeddedSendCreated> onSuccess, Action<string> onFailure = null)
        {
            return CreateEmbeddedSignatureRequests(title, file, new List<User> { signer }, sender, projectId, onSuccess, onFailure);
        }

        // The signed-in user's link to sign the document
        public IEnumerator CreateEmbeddedSignatureLink(string documentId, Action<EmbeddedSigningLink> onSuccess, Action<string> onFailure = null)
        {
            // The link is for CurrentUser's email as read when the call starts, not when the
            // enumerator is created.
            return Run(() => _documentClient.GetEmbeddedSignLinkAsync(documentId, CurrentUser.Email), onSuccess, onFailure, false);
        }

        public IEnumerator GetDocumentProperties(string documentId, Action<DocumentProperties> onSuccess, Action<string> onFailure = null)
        {
            return Run(() => _documentClient.GetPropertiesAsync(documentId), onSuccess, onFailure, false);
        }

        public IEnumerator RevokeDocument(string documentId, string message, string onBehalfOf = null, Action onSuccess = null, Action<string> onFailure = null, bool showLoadingScreen = false)
        {
            return Run(() => Done(_documentClient.RevokeDocumentAsync(documentId, message, onBehalfOf)), _ => onSuccess?.Invoke(), onFailure, showLoadingScreen);
        }

        // A document that can't be downloaded comes as no file (null), as the quote viewers expect, unless onFailure is given
        public IEnumerator DownloadDocument(string documentId, Action<byte[]> onSuccess, Action<string> onFailure = null, string onBehalfOf = null, bool showLoadingScreen = false)
        {
            // With no onFailure, the fallback lambda counts as a failure handler, so Run logs the
            // error instead of showing the popup.
            return Run(() => _documentClient.DownloadDocumentAsync(documentId, onBehalfOf), stream => onSuccess?.Invoke(ReadAll(stream)), onFailure ?? (_ => onSuccess?.Invoke(null)), showLoadingScreen);
        }

        public IEnumerator DownloadAuditTrail(string documentId, Action<byte[]> onSuccess, Action<string> onFailure = null, string onBehalfOf = null, bool showLoadingScreen = false)
        {
            // Unlike DownloadDocument there is no fallback: a failure without onFailure shows the
            // error popup and onSuccess never runs.
            return Run(() => _documentClient.DownloadAuditLogAsync(documentId, onBehalfOf), stream => onSuccess?.Invoke(ReadAll(stream)), onFailure, showLoadingScreen);
        }

        #endregion

        #region Web Actions

        // What the embedded BoldSign page posted: a JSON message with its "action", or a plain action name
        public bool TryParseAction(string callback, out string action, out WebActionMessage message)
        {
            // action starts as the raw callback, so a plain name comes back unchanged: "done"
            // gives action "done", a null message and true.
            action = callback;
            message = null;

            // Null, empty or whitespace input returns false, with action left as that input.
            if (string.IsNullOrWhiteSpace(callback))
                return false;

            // Parse failures are swallowed so that a non-JSON callback keeps the raw string as its
            // action.
            try
            {
                var json = JObject.Parse(callback);
                // A JSON object without an action field sets action to null, so the method returns
                // false even though message is filled.
                action = (string)json["action"];
                message = json.ToObject<WebActionMessage>();
            }
            catch (JsonException)
            {
            }

            return !string.IsNullOrEmpty(action);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The loading screen is hidden only on the failure path that has an onFailure; the success
        /// and popup paths leave it as it is.
        /// </summary>
        private IEnumerator Run<T>(Func<Task<T>> call, Action<T> onSuccess, Action<string> onFailure, bool showLoadingScreen)
        {
            if (showLoadingScreen)
                AppManager.SetLoadingScreen(true);

            // call runs only when the coroutine first advances; WaitUntil then checks the task
            // once per frame.
            Task<T> task = call();
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.IsFaulted || task.IsCanceled)
            {
                // GetBaseException unwraps the AggregateException; a cancelled task has no
                // exception and gives "BoldSign: cancelled".
                var error = "BoldSign: " + (task.Exception?.GetBaseException().Message ?? "cancelled");

                if (onFailure == null)
                {
                    AppManager.instance.LogErrorPopup(error);
                    yield break;
                }

                if (showLoadingScreen)
                    AppManager.SetLoadingScreen(false);

                Debug.LogError(error);
                onFailure(error);
                yield break;
            }

            onSuccess?.Invoke(task.Result);
        }

        /// <summary>
        /// Awaiting passes the task's exception or cancellation on to Run; true only gives Run a
        /// result type.
        /// </summary>
        private static async Task<bool> Done(Task task)
        {
            await task;
            return true;
        }

        /// <summary>
        /// Disposes the given stream as well, after copying its whole content into memory.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using (stream)
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        #endregion
    }
}
