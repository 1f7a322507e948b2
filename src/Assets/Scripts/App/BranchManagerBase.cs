/*
 * Routes incoming Branch deep links either to an invitation-acceptance flow or to a one-time login
 * flow, signing the user in through Firebase. DispatchDeepLink drops repeated clicks by their
 * click timestamp, then reads the token, action, use_jwt and remember values from the link's
 * control params or, failing that, from the BUO metadata. Login links are posted to a backend that
 * returns a Firebase custom token, which is then used to sign in. Invitation links first wait for
 * autologin. Then they either sign in with the token, directly or after redeeming an invite JWT,
 * or they check the logged-in user against the invitation, and finally mark the invitation
 * accepted and update the user record. The values in _token, UseJwt and _rememberCredentials are
 * written at dispatch time and read later by coroutines; subclasses supply the auth, database,
 * popup and navigation hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Firebase.Auth;
using UnityEngine;
using UnityEngine.Networking;

namespace App
{
    /// <summary>
    /// Shape of the invitation-redeem response; JsonUtility maps the JSON key to the field of the
    /// same name, so the field must be named customToken.
    /// </summary>
    [Serializable]
    public class CustomTokenResponse
    {
        public string customToken;
    }


    /// <summary>
    /// Pulls only the metadata entry out of the BUO JSON. JsonUtility fills it only when that value
    /// is a JSON string, and the helpers then parse that string a second time.
    /// </summary>
    [Serializable]
    public class BUOWrapper
    {
        public string metadata;
    }

    /// <summary>
    /// Holds the deep-link routing logic. Coroutines started with StartCoroutine run on this
    /// component, while Firebase and database coroutines are handed to
    /// StartCoroutineOnStateMachine.
    /// </summary>
    public abstract class BranchManagerBase : AppComponent
    {
        /// <summary>
        /// Gates most log output. The Branch init error, the redeem failures and the test-token
        /// warning log regardless of this flag.
        /// </summary>
        [SerializeField] protected bool showDebugs;

        /// <summary>
        /// Tokens used by TestInvitationToken and TestLoginToken to drive the two flows without a
        /// real link.
        /// </summary>
        [SerializeField] protected string invitationTokenTest;
        [SerializeField] protected string loginTokenTest;

        /// <summary>
        /// Token handed to CreateAndSignInWithToken. It is either the raw link token (when UseJwt
        /// is false) or the customToken returned by the invitation redeem endpoint.
        /// </summary>
        protected string FirebaseToken;
        /// <summary>
        /// True means the link token is an invite JWT that must be redeemed first. Only non-login
        /// links set it, and GetUseJwt defaults it to true.
        /// </summary>
        protected bool UseJwt;

        /// <summary>
        /// Token from the last dispatched link, read later by WaitTillAutologinCompleted and
        /// HandleNotLoggedCase.
        /// </summary>
        private string _token;
        /// <summary>
        /// Click timestamp of the last dispatched link; -1 means none was found.
        /// </summary>
        private long _lastClickTimestamp = -1;
        /// <summary>
        /// Remember flag read from the last login link and applied only after a successful sign-in
        /// in SignInWithLoginToken.
        /// </summary>
        private bool _rememberCredentials;
        
        /// <summary>
        /// Used when an invitation link arrives while a different user, whose email does not match
        /// the invitee, is logged in; it receives the raw link token.
        /// </summary>
        protected abstract IEnumerator LogOutAndCreateUserCor(string token);

        /// <summary>
        /// Runs Firebase and database coroutines outside this component; the invitation and login
        /// chains below all go through it.
        /// </summary>
        protected abstract void StartCoroutineOnStateMachine(IEnumerator routine);
        
        /// <summary>
        /// Polled once per frame by WaitTillAutologinCompleted; the invitation flow does not
        /// continue until it is true.
        /// </summary>
        protected abstract bool AutologinFinished { get; }
        protected abstract User CurrentUser { get; }
        protected abstract FirebaseUser CurrentFirebaseUser { get; }
        protected abstract void SetRememberCredentials(bool remember);
        /// <summary>
        /// Called with a null error callback from CreateAndSignInWithToken, so only the success
        /// callback drives the flow from there.
        /// </summary>
        protected abstract IEnumerator LoginAndRegisterWithToken(string token, Action<User> onComplete, Action<string> onError);
        protected abstract IEnumerator LoginWithCustomToken(string token, Action<User> onComplete, Action<string> onError, bool showLoadingScreen);
        protected abstract void CreateUserWithInvitation(Invitation inv, Action<User> onComplete, Action<string> onError, bool useCurrentUserId);
        protected abstract IEnumerator DeleteAccount(Action onComplete, Action<string> onError, bool showLoadingScreen);
        protected abstract void SignOutAuth();
        protected abstract void ShowErrorPopup(string message);
        protected abstract void ShowSuccessPopup(string message);
        protected abstract void ResetHomeStates();
        protected abstract void GoToHomeState(bool checkIfEmailIsVerified = true, bool checkIfPasswordWasSet = true);
        protected abstract void GoToLoggedOutHomeState();

        // ==========================================
        // 1. BRANCH INITIALIZATION & CALLBACK
        // ==========================================

        private void OnDeepLinkReceived(BranchUniversalObject buo, BranchLinkProperties linkProps, string error)
        {
            // Branch init failures are logged even without showDebugs, and the link is dropped
            // without any UI feedback.
            if (!string.IsNullOrEmpty(error))
            {
                Debug.Log("[BRANCH] Branch init error: " + error);
                return;
            }

            DispatchDeepLink(buo, linkProps);
        }

        /// <summary>
        /// Registers OnDeepLinkReceived with the Branch SDK; nothing is routed until a subclass
        /// calls this.
        /// </summary>
        protected void InitSession()
        {
            Branch.initSession(OnDeepLinkReceived);
        }
        
        /// <summary>
        /// Protected so subclasses can feed links they receive themselves. The order is dedupe,
        /// read the token and action, then branch: login links return early, and all other links
        /// need a token and continue after autologin.
        /// </summary>
        protected void DispatchDeepLink(BranchUniversalObject buo, BranchLinkProperties linkProps)
        {
            // metadataJson is null when the BUO JSON carries no string metadata, and
            // ExtractClickTimestamp then returns -1.
            string metadataJson = JsonUtility.FromJson<BUOWrapper>(buo.ToJsonString()).metadata;
            long incomingTimestamp = ExtractClickTimestamp(metadataJson);

            // A link is treated as a duplicate only when it has a timestamp equal to the stored
            // one. If the callback fires twice with click timestamp 12345, the second call stops
            // here; two links without timestamps (-1) are both processed.
            if (incomingTimestamp != -1 && incomingTimestamp == _lastClickTimestamp)
            {
                if (showDebugs) Debug.Log("[BRANCH] Duplicate deep link, ignoring.");
                return;
            }

            // Stored even when it is -1, so a following link that carries any timestamp is never
            // seen as a duplicate of this one.
            _lastClickTimestamp = incomingTimestamp;

            if (showDebugs) Debug.Log("[BRANCH] OnDeepLinkReceived CALLED");
            if (showDebugs) Debug.Log("[BRANCH] Full BUO JSON: " + buo.ToJsonString());
            if (showDebugs) Debug.Log("[BRANCH] Full LinkProps JSON: " + linkProps.ToJsonString());
            
            // Read before the action because both flows use it; login links pass it to
            // HandleLoginDeepLink, which checks it for emptiness there.
            _token = GetToken(buo, linkProps);

            var action = GetAction(buo, linkProps);

            // Compared exactly and case-sensitively with "login". Login links leave UseJwt
            // untouched and never wait for autologin.
            if (action == "login")
            {
                _rememberCredentials = GetRemember(buo, linkProps);
                HandleLoginDeepLink(_token);
                return;
            }

            // Only invitation links reach this line, so UseJwt keeps the value from the last
            // invitation link whenever a login link is handled.
            UseJwt = GetUseJwt(buo, linkProps);

            // No popup is shown for a missing invitation token; the link is only logged and
            // ignored.
            if (string.IsNullOrEmpty(_token))
            {
                Debug.Log("[BRANCH] No 'token' param found.");
                return;
            }

            // Everything after this point assumes Firebase credential / invitation-ticket flow.

            StartCoroutine(WaitTillAutologinCompleted());
        }

        // ==========================================
        // 2. MAIN ROUTING & VALIDATION
        // ==========================================

        private IEnumerator WaitTillAutologinCompleted()
        {
            // Waits a fixed second, then polls AutologinFinished every frame. There is no timeout,
            // so the coroutine keeps running until the flag becomes true.
            yield return new WaitForSeconds(1f);

            if (showDebugs) Debug.Log("[BRANCH] Wait till autologin finished");

            while (!AutologinFinished)
            {
                yield return null;
            }

            if (showDebugs) Debug.Log("[BRANCH] Autologin finished");

            // With no logged-in app user, the link token itself signs the user in; otherwise the
            // logged-in account is checked against the invitation.
            if (CurrentUser == null)
            {
                HandleNotLoggedCase();
                yield break;
            }

            // Reads _token now, so a link dispatched during the wait supplies its token here.
            CheckIfInviteeLoggedIn(_token);
        }

        private void HandleNotLoggedCase()
        {
            // When UseJwt is true, the JWT is first exchanged for a custom token; when it is
            // false, the raw token is used directly as the Firebase custom token.
            if (showDebugs) Debug.Log("[BRANCH] User is not logged in");

            if (UseJwt)
            {
                StartCoroutine(RedeemInviteTokenCor(_token));
                return;
            }

            // FirebaseToken stays set after this call.
            FirebaseToken = _token;
            CreateAndSignInWithToken(FirebaseToken);
        }

        private void CheckIfInviteeLoggedIn(string token)
        {
            // Looks up invitations whose Token field equals the link token and compares the
            // invitee email with the logged-in user's email. A match keeps the session
            // (ProcessInvitation gets logOut false); a mismatch hands over to
            // LogOutAndCreateUserCor.
            if (showDebugs) Debug.Log("[BRANCH] Check if invitee logged in");


            Invitation inv = new Invitation();

            StartCoroutineOnStateMachine(inv.GetAllWithTask<Invitation>(invitations =>
            {
                // Failures in this flow call CleanupAndHideLoading without a popup, so they only
                // log (under showDebugs) and hide the loading screen.
                if (invitations == null || invitations.Count < 1)
                {
                    CleanupAndHideLoading("Could not find the invitation");
                    return;
                }

                // Only the first returned invitation is used, and string.Equals here is ordinal
                // and case-sensitive.
                if (invitations[0].InviteeEmail.Equals(CurrentUser.Email))
                {
                    if (showDebugs) Debug.Log("[BRANCH] Invitee logged in");

                    // The final false is passed as useCurrentUserId. The resulting user goes to
                    // ProcessInvitation with logOut false, so success ends on the home state
                    // instead of deleting the account.
                    CreateUserWithInvitation(invitations[0], user =>
                    {
                        if (user == null)
                        {
                            CleanupAndHideLoading("Current User is null");
                            return;
                        }

                        ProcessInvitation(user, invitations[0], false);
                    }, error =>
                    {
                        CleanupAndHideLoading(error);
                    }, false);
                }
                else
                {
                    if (showDebugs) Debug.Log("[BRANCH] Other user is logged in. Has to log out.");
                    StartCoroutineOnStateMachine(LogOutAndCreateUserCor(token));
                }
            }, error =>
            {
                CleanupAndHideLoading("Invitation fetch failed: " + error);
            }, token, "Token"));
        }

        protected IEnumerator RedeemInviteTokenCor(string inviteJwt)
        {
            // Turns the loading screen on first; every failure path below turns it off again
            // through CleanupAndHideLoading, with a popup.
            AppManager.SetLoadingScreen(true);

            if (showDebugs) Debug.Log("[BRANCH] Start redeeming");

            const string url = "https://redeeminvitation.backend.example"; // deployment url
            UnityWebRequest req = new UnityWebRequest(url, "POST");

            // JsonUtility serialises RedeemRequest, so the body is a JSON object whose key is the
            // field name token.
            RedeemRequest payload = new RedeemRequest { token = inviteJwt };
            string json = JsonUtility.ToJson(payload);
            byte[] body = Encoding.UTF8.GetBytes(json);

            req.uploadHandler = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            if (showDebugs) Debug.Log("[BRANCH] Sent redeem request");
            yield return req.SendWebRequest();
            // Any non-success result, whether a connection error or an HTTP error status, shows
            // the same expired-or-invalid message. The response body is not inspected here.
            if (req.result != UnityWebRequest.Result.Success)
            {
                CleanupAndHideLoading("Your invitation is invalid or has expired", true);
                Debug.LogError("Redeem failed: " + req.error);
                yield break;
            }

            if (showDebugs) Debug.Log("[BRANCH] Received redeem response");

            CustomTokenResponse res = JsonUtility.FromJson<CustomTokenResponse>(req.downloadHandler.text);

            // A success response without customToken is treated the same as a failed request.
            if (string.IsNullOrEmpty(res.customToken))
            {
                CleanupAndHideLoading("Your invitation is invalid or has expired", true);
                Debug.Log("No customToken in response");
                yield break;
            }

            // The redeemed custom token then follows the same sign-in path as a raw, non-JWT link
            // token.
            FirebaseToken = res.customToken;
            CreateAndSignInWithToken(FirebaseToken);
        }

        // ==========================================
        // 3. PAYLOAD EXTRACTION HELPERS
        // ==========================================

        private string GetToken(BranchUniversalObject buo, BranchLinkProperties linkProps)
        {
            // Control params take precedence over BUO metadata, and the value found is
            // percent-decoded; for example "a%2Bb" becomes "a+b".
            if (linkProps?.controlParams != null && linkProps.controlParams.TryGetValue("token", out string tokenDirect))
            {
                if (showDebugs) Debug.Log("[BRANCH] Token from controlParams found");
                return Uri.UnescapeDataString(tokenDirect);
            }

            // Fallback used when the link has no token control param; the metadata string is
            // parsed as a second JSON document.
            string metadataJson = JsonUtility.FromJson<BUOWrapper>(buo.ToJsonString()).metadata;

            if (!string.IsNullOrEmpty(metadataJson))
            {
                try
                {
                    // Parse exceptions are swallowed, and the method then falls through to return
                    // null.
                    MetadataWrapper parsed = JsonUtility.FromJson<MetadataWrapper>(metadataJson);
                    if (!string.IsNullOrEmpty(parsed.token))
                    {
                        if (showDebugs) Debug.Log("[BRANCH] Token parsed from metadata");
                        return Uri.UnescapeDataString(parsed.token);
                    }
                }
                catch (Exception e)
                {
                    if (showDebugs) Debug.LogError("[BRANCH] Token-metadata parse failed: " + e.Message);
                }
            }

            // Null when neither source has a non-empty token; DispatchDeepLink and
            // HandleLoginDeepLink both stop on that.
            return null;
        }

        private bool GetUseJwt(BranchUniversalObject buo, BranchLinkProperties linkProps)
        {
            // bool.TryParse accepts "true" or "false" in any case. A value that does not parse is
            // not used as a default; the method moves on to the metadata instead.
            if (linkProps?.controlParams != null && linkProps.controlParams.TryGetValue("use_jwt", out string directValue))
            {
                if (bool.TryParse(Uri.UnescapeDataString(directValue), out bool useJwtDirect))
                {
                    if (showDebugs) Debug.Log("[BRANCH] use_jwt from controlParams: " + useJwtDirect);
                    return useJwtDirect;
                }
            }

            string metadataJson = JsonUtility.FromJson<BUOWrapper>(buo.ToJsonString()).metadata;

            if (!string.IsNullOrEmpty(metadataJson))
            {
                try
                {
                    MetadataWrapper parsed = JsonUtility.FromJson<MetadataWrapper>(metadataJson);
                    // The metadata value is not percent-decoded here, unlike the control-param
                    // value.
                    if (!string.IsNullOrEmpty(parsed.use_jwt) && bool.TryParse(parsed.use_jwt, out bool useJwtFromMetadata))
                    {
                        if (showDebugs) Debug.Log("[BRANCH] use_jwt parsed from metadata: " + useJwtFromMetadata);
                        return useJwtFromMetadata;
                    }
                }
                catch (Exception)
                {
                    // ignore and fallback
                }
            }

            // Default when neither source gives a parseable value, so a link without use_jwt is
            // treated as an invite JWT.
            return true;
        }

        private bool GetRemember(BranchUniversalObject buo, BranchLinkProperties linkProps)
        {
            // Same lookup order as GetUseJwt: a parseable control param wins, then parseable
            // metadata, then false.
            if (linkProps?.controlParams != null && linkProps.controlParams.TryGetValue("remember", out string directValue))
            {
                if (bool.TryParse(Uri.UnescapeDataString(directValue), out bool rememberDirect))
                {
                    if (showDebugs) Debug.Log("[BRANCH] remember from controlParams: " + rememberDirect);
                    return rememberDirect;
                }
            }

            string metadataJson = JsonUtility.FromJson<BUOWrapper>(buo.ToJsonString()).metadata;

            if (!string.IsNullOrEmpty(metadataJson))
            {
                try
                {
                    MetadataWrapper parsed = JsonUtility.FromJson<MetadataWrapper>(metadataJson);
                    if (!string.IsNullOrEmpty(parsed.remember) && bool.TryParse(parsed.remember, out bool rememberFromMetadata))
                    {
                        if (showDebugs) Debug.Log("[BRANCH] remember parsed from metadata: " + rememberFromMetadata);
                        return rememberFromMetadata;
                    }
                }
                catch (Exception)
                {
                    // ignore and fallback
                }
            }

            // With no usable value, credentials are not remembered after a login link.
            return false;
        }

        private long ExtractClickTimestamp(string metadataJson)
        {
            // Works on the raw metadata text with a regex rather than a JSON parse, so the key can
            // be found wherever it sits in the metadata.
            if (string.IsNullOrEmpty(metadataJson)) return -1;

            // Matches only a quoted digit string: "+click_timestamp":"1234" gives 1234, while an
            // unquoted number or a non-digit value gives -1.
            Match match = Regex.Match(metadataJson, "\"\\+click_timestamp\"\\s*:\\s*\"(\\d+)\"");
            // Digit strings too long for a long fail TryParse and also give -1.
            if (match.Success && long.TryParse(match.Groups[1].Value, out long ts))
            {
                return ts;
            }

            return -1;
        }

        private string GetAction(BranchUniversalObject buo, BranchLinkProperties linkProps)
        {
            // Same precedence as GetToken: the control param first, percent-decoded, then the
            // metadata field; null when neither is present.
            if (linkProps?.controlParams != null && linkProps.controlParams.TryGetValue("action", out string directValue))
            {
                if (showDebugs) Debug.Log("[BRANCH] Action from controlParams: " + directValue);
                return Uri.UnescapeDataString(directValue);
            }

            string metadataJson = JsonUtility.FromJson<BUOWrapper>(buo.ToJsonString()).metadata;

            // Returns early because no metadata means there is nothing left to look up.
            if (string.IsNullOrEmpty(metadataJson))
            {
                return null;
            }

            try
            {
                MetadataWrapper parsed = JsonUtility.FromJson<MetadataWrapper>(metadataJson);

                if (!string.IsNullOrEmpty(parsed.action))
                {
                    if (showDebugs) Debug.Log("[BRANCH] Action parsed from metadata: " + parsed.action);
                    return Uri.UnescapeDataString(parsed.action);
                }
            }
            catch (Exception e)
            {
                if (showDebugs) Debug.LogError("[BRANCH] Action-metadata parse failed: " + e.Message);
            }

            return null;
        }

        // ==========================================
        // 4. FIREBASE & USER ROUTING LOGIC
        // ==========================================

        public void CreateAndSignInWithToken(string token)
        {
            // Public entry point that also serves as the target of the redeem step. The loading
            // screen is shown before the empty-token check, and that check hides it again with an
            // error popup.
            AppManager.SetLoadingScreen(true);

            if (string.IsNullOrEmpty(token))
            {
                CleanupAndHideLoading("Could not find token", true);
                return;
            }

            // Passes null as the error callback, so a sign-in error produces no message from this
            // method.
            StartCoroutineOnStateMachine(LoginAndRegisterWithToken(token, user =>
            {
                if (user == null)
                {
                    CleanupAndHideLoading("Current User is null");
                    return;
                }

                // The same token is then used to find the invitation by its Token field.
                FetchInvitation(user, token);
            }, null));
        }

        private void FetchInvitation(User user, string token)
        {
            if (showDebugs) Debug.Log("[BRANCH] Fetching Invitation");

            Invitation inv = new Invitation();

            // Only the first matching invitation is used. logOut is true because this path signs
            // in an account created from the link token itself.
            StartCoroutineOnStateMachine(inv.GetAllWithTask<Invitation>(invitations =>
            {
                if (invitations == null || invitations.Count == 0)
                {
                    CleanupAndHideLoading("Could not find the invitation");
                    return;
                }

                ProcessInvitation(user, invitations[0], true);
            }, error =>
            {
                CleanupAndHideLoading("Invitation fetch failed: " + error);
            }, token, "Token"));
        }

        private void ProcessInvitation(User user, Invitation inv, bool logOut)
        {
            // Three cases, chosen by the user record: no Email means a brand-new user, a CompanyId
            // means a role was already accepted, and anything else means an existing user taking a
            // new role.
            if (showDebugs) Debug.Log("[BRANCH] Processing Invitation");
            if (string.IsNullOrEmpty(user.Email))
            {
                if (showDebugs) Debug.Log("[BRANCH] Completely new User");

                // For a brand-new user, the Firebase auth email must exist and must equal the
                // invitee email, ignoring case, before anything is written.
                if (string.IsNullOrEmpty(CurrentFirebaseUser.Email))
                {
                    CleanupAndHideLoading("Firebase user email is missing.");
                    return;
                }

                if (!string.Equals(CurrentFirebaseUser.Email, inv.InviteeEmail, StringComparison.OrdinalIgnoreCase))
                {
                    CleanupAndHideLoading("Firebase user email does not match the invitation email.");
                    return;
                }

                // The acceptance is stamped in UTC. FinalizeUser then receives false instead of
                // logOut, so a brand-new user always stays signed in.
                inv.Accepted = true;
                inv.AcceptedAt = DateTime.UtcNow;

                UpdateInvitation(inv, () =>
                {
                    FinalizeUser(user, inv, false);
                }, error =>
                {
                    CleanupAndHideLoading("Invitation update failed: " + error);
                });
            }
            else if (!string.IsNullOrEmpty(user.CompanyId))
            {
                // Nothing is written to the invitation in this branch; the success popup is shown
                // before any profile work starts.
                if (showDebugs) Debug.Log("[BRANCH] Same Invitation accepted");
                
                ShowSuccessPopup("Invitation is accepted already. Application tries to login to app.");

                // When Id differs from FirebaseUserId, this record is a profile belonging to the
                // main user record keyed by FirebaseUserId. That main record is loaded and given
                // this profile if it lacks it.
                if (!user.Id.Equals(user.FirebaseUserId))
                {
                    if (showDebugs) Debug.Log("[BRANCH] Different IDs: current " + user.Id + " , FB: " + user.FirebaseUserId);
                    
                    User mergedUser = new User(user.FirebaseUserId);
                    StartCoroutineOnStateMachine(mergedUser.GetWithTask<User>(mainUser =>
                    {
                        bool hasProfile = false;
                        // Linear scan of the main user's UserProfiles for an entry whose ProfileId
                        // equals this record's Id.
                        foreach (var pair in mainUser.UserProfiles)
                        {
                            if (pair.Value.ProfileId.Equals(user.Id))
                            {
                                hasProfile = true;
                                break;
                            }
                        }

                        if (!hasProfile)
                        {
                            if (showDebugs) Debug.Log("[BRANCH] Don't have such profile");
                            // The profile copies this record's company, association, type and
                            // role; only the UserProfiles key is written back.
                            mainUser.AddNewProfile(user.Id, user.CompanyId, user.AssociatedUserId, user.UserType, user.UserRole);

                            Dictionary<string, object> valuesToUpdate = new Dictionary<string, object>
                            {
                                { "UserProfiles", mainUser.UserProfiles }
                            };

                            // Both success and failure continue to OnUserUpdate, so a failed
                            // profile write does not stop the flow.
                            mainUser.UpdatePropertiesFromDb(valuesToUpdate, () =>
                            {
                                OnUserUpdate(logOut);
                            }, error =>
                            {
                                OnUserUpdate(logOut);
                            });
                        }
                        else
                        {
                            if (showDebugs) Debug.Log("[BRANCH] Profile already exists on main user");
                            OnUserUpdate(logOut);
                        }
                    }, null, false, false, true));
                }
                else
                {
                    // With matching ids there is nothing to merge. A logOut call deletes the
                    // temporary account; otherwise the user goes straight home.
                    if (logOut) DeleteHelpUserAndLogout();
                    else
                    {
                        ResetHomeStates();
                        GoToHomeState();
                        AppManager.SetLoadingScreen(false);
                    }
                }
            }
            else
            {
                if (showDebugs) Debug.Log("[BRANCH] New role accepted");
                
                // Existing user without a company: the invitation is marked accepted, then
                // FinalizeUser gets the caller's logOut flag.
                inv.Accepted = true;
                inv.AcceptedAt = DateTime.UtcNow;

                UpdateInvitation(inv, () =>
                {
                    FinalizeUser(user, inv, logOut);
                }, error =>
                {
                    CleanupAndHideLoading("Invitation update failed: " + error);
                });
            }
        }

        private void OnUserUpdate(bool logout)
        {
            // Ends the already-accepted branch: delete the temporary account and sign out, or go
            // home and confirm with a popup.
            if (logout) DeleteHelpUserAndLogout();
            else
            {
                ResetHomeStates();
                GoToHomeState();
                ShowSuccessPopup("Invitation has been accepted.");
                AppManager.SetLoadingScreen(false);
            }
        }

        // ==========================================
        // 5. DB OPERATIONS & CLEANUP
        // ==========================================
        
        private void DeleteHelpUserAndLogout()
        {
            // Deletes the account that is currently signed in, then clears remembered credentials,
            // signs out and lands on the logged-out home. The error callback is null, so only the
            // success callback hides the loading screen here.
            if (showDebugs) Debug.Log("[BRANCH] Invoked Delete");
            
            StartCoroutineOnStateMachine(DeleteAccount(() =>
            {
                SetRememberCredentials( false);
                SignOutAuth();
                GoToLoggedOutHomeState();
                ShowSuccessPopup( "Invitation has been accepted. Please, login to application.");
                AppManager.SetLoadingScreen(false);
            }, null, false));
        }

        private void UpdateInvitation(Invitation inv, Action onSuccess, Action<string> onFailure)
        {
            // Writes the invitation, passing the extra AddOrUpdateDb arguments null, true and
            // false, and forwards the result to the given callbacks.
            if (showDebugs) Debug.Log("[BRANCH] Updating Invitation");
            
            inv.AddOrUpdateDb(() =>
                {
                    onSuccess.Invoke();
                },
                (string error) =>
                {
                    onFailure.Invoke(error);
                }, null, true, false);
        }

        private void FinalizeUser(User user, Invitation inv, bool logOut)
        {
            if (showDebugs) Debug.Log("[BRANCH] Finalize user");
            
            // Role, type, association and company are always overwritten from the invitation,
            // while name, email and temporary password are filled only when empty.
            user.AssociatedUserId = inv.InviterId;
            user.UserRole = inv.InviteeUserRole;
            user.UserType = inv.InviteeUserType;
            user.CompanyId = inv.InviterCompanyId;

            if (string.IsNullOrEmpty(user.TemporaryPassword)) user.TemporaryPassword = inv.TemporaryPassword;
            if (string.IsNullOrEmpty(user.FirstName)) user.FirstName = inv.InviteeFirstName;
            if (string.IsNullOrEmpty(user.LastName)) user.LastName = inv.InviteeLastName;
            if (string.IsNullOrEmpty(user.Email)) user.Email = inv.InviteeEmail;
            // PhoneNumber is tested for null only, so an empty phone number is kept rather than
            // replaced.
            if (user.PhoneNumber == null) user.PhoneNumber = inv.InviteePhoneNumber;

            // A default schedule is requested only when the user has none, and it is passed
            // CurrentUser.
            if (user.AvailableSchedules.Count < 1)
            {
                user.SetDefaultScheduleIfSalesperson(CurrentUser);
            }

            // FinishInvitationProcess runs only after the user record has been written; a failed
            // write hides the loading screen without a popup.
            user.AddOrUpdateDb(() =>
            {
                FinishInvitationProcess(logOut);
            }, (string error) =>
            {
                CleanupAndHideLoading("Final user write failed: " + error);
            }, null, true, true);
        }

        private void FinishInvitationProcess(bool logOut)
        {
            // logOut true repeats the DeleteHelpUserAndLogout steps: delete the account, forget
            // the credentials, sign out and show the logged-out home.
            if (logOut)
            {
                StartCoroutineOnStateMachine(DeleteAccount(() =>
                {
                    SetRememberCredentials( false);
                    SignOutAuth();
                    GoToLoggedOutHomeState();
                    ShowSuccessPopup("Invitation has been accepted. Please, login to application.");
                    AppManager.SetLoadingScreen(false);
                }, null, false));
            }
            else
            {
                ResetHomeStates();
                ShowSuccessPopup("Welcome " + CurrentUser.FirstName + "!");
                SetRememberCredentials(true);
                AppManager.SetLoadingScreen(false);
                // Email verification is checked only for Salesperson users, and the password check
                // is always skipped; for example, a Salesperson calls GoToHomeState(true, false).
                GoToHomeState(CurrentUser.UserType==User.UserTypes.Salesperson, false);
            }
        }

        private void HandleLoginDeepLink(string token)
        {
            // Login links skip the autologin wait and go straight to the backend redeem step.
            if (showDebugs) Debug.Log("[BRANCH] Handling login deep link");

            if (string.IsNullOrEmpty(token))
            {
                CleanupAndHideLoading("Login token is missing.", true);
                return;
            }

            // Uses StartCoroutine on this component rather than the state machine; the returned
            // coroutine then decides how to sign in.
            StartCoroutine(RedeemLoginTokenCor(token));
        }


        private IEnumerator RedeemLoginTokenCor(string loginJwt)
        {
            // Same POST shape as the invitation redeem, but a failure here is turned into a
            // specific message taken from the error body.
            AppManager.SetLoadingScreen(true);

            if (showDebugs) Debug.Log("[BRANCH] Start redeeming login token");

            const string url = "https://redeemdeeplinklogin.backend.example";

            UnityWebRequest req = new UnityWebRequest(url, "POST");

            RedeemRequest payload = new RedeemRequest
            {
                token = loginJwt
            };

            string json = JsonUtility.ToJson(payload);
            byte[] body = Encoding.UTF8.GetBytes(json);

            req.uploadHandler = new UploadHandlerRaw(body);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");

            yield return req.SendWebRequest();

            if (req.result != UnityWebRequest.Result.Success)
            {
                // Default message; an error field of "expired", "used" or "invalid" replaces it,
                // and any other value keeps it.
                string message = "Login link is invalid.";

                try
                {
                    // Malformed JSON makes JsonUtility throw; the exception is caught and the
                    // default message stays.
                    LoginErrorResponse errorRes = JsonUtility.FromJson<LoginErrorResponse>(req.downloadHandler.text);

                    if (errorRes != null)
                    {
                        switch (errorRes.error)
                        {
                            case "expired":
                                message = "This login link has expired. Please request a new one.";
                                break;
                            case "used":
                                message = "This login link has already been used. Please request a new one.";
                                break;
                            case "invalid":
                                message = "This login link is invalid. Please request a new one.";
                                break;
                        }
                    }
                }
                catch (Exception e)
                {
                    if (showDebugs) Debug.LogError("[BRANCH] Failed to parse login error response: " + e.Message);
                }

                if (showDebugs)
                {
                    // The status code and raw body are logged only under showDebugs.
                    Debug.LogError("[BRANCH] Login redeem failed. " +
                                   $"Code: {req.responseCode}, " +
                                   "Response: " + req.downloadHandler.text);
                }

                CleanupAndHideLoading(message, true);
                yield break;
            }

            LoginTokenResponse res;

            try
            {
                res = JsonUtility.FromJson<LoginTokenResponse>(req.downloadHandler.text);
            }
            catch (Exception e)
            {
                CleanupAndHideLoading("Could not process login response.", true);
                Debug.LogError("[BRANCH] Login response parse failed: " + e.Message);
                yield break;
            }

            // Both fields are required: customToken signs the user in, and uid is compared with
            // the logged-in user to decide whether a sign-out is needed.
            if (res == null ||
                string.IsNullOrEmpty(res.customToken) ||
                string.IsNullOrEmpty(res.uid))
            {
                CleanupAndHideLoading("Invalid login response.", true);
                yield break;
            }

            if (showDebugs)
            {
                Debug.Log("[BRANCH] Login token redeemed successfully");
            }

            HandleLoginCustomToken(res.customToken, res.uid);
        }

        private void HandleLoginCustomToken(string customToken, string targetFirebaseUserId)
        {
            // Three cases: no user signs in directly, the same Firebase user keeps the session,
            // and a different user is signed out first.
            User currentUser = CurrentUser;

            if (currentUser == null)
            {
                if (showDebugs) Debug.Log("[BRANCH] No user is logged in");

                SignInWithLoginToken(customToken);
                return;
            }

            // The same user stays signed in without a new sign-in, so the remember flag from this
            // link is not applied.
            if (currentUser.FirebaseUserId == targetFirebaseUserId)
            {
                if (showDebugs) Debug.Log("[BRANCH] Same Firebase user is already logged in");

                AppManager.SetLoadingScreen(false);
                ShowSuccessPopup("You are already logged in.");
            }
            else
            {
                if (showDebugs) Debug.Log("[BRANCH] Another user is logged in. Signing out.");
                // Remembered credentials are cleared before signing out, so the old account is not
                // stored when the new sign-in fails.
                SetRememberCredentials(false);
                SignOutAuth();
                SignInWithLoginToken(customToken);
            }
        }

        private void SignInWithLoginToken(string customToken)
        {
            if (showDebugs) Debug.Log("[BRANCH] Signing in with login custom token");

            // The final true asks LoginWithCustomToken to show its loading screen; errors are
            // shown in a popup.
            StartCoroutineOnStateMachine(LoginWithCustomToken(customToken, user =>
            {
                if (user == null)
                {
                    CleanupAndHideLoading("Could not load user.", true);
                    return;
                }

                if (showDebugs) Debug.Log("[BRANCH] Deep link login completed");

                // Applies the flag captured from the link. TestLoginToken never sets it, so that
                // path uses the previous value, which is false at first.
                SetRememberCredentials(_rememberCredentials);

                ResetHomeStates();
                AppManager.SetLoadingScreen(false);
                GoToHomeState();
            }, error =>
            {
                CleanupAndHideLoading("Deep link login failed: " + error, true);
            }, true));
        }

        private void CleanupAndHideLoading(string message, bool showPopup = false)
        {
            // The message is logged only under showDebugs and shown only when showPopup is true;
            // the loading screen is always hidden.
            if (showDebugs) Debug.Log(message);
            if (showPopup) ShowErrorPopup(message);
            AppManager.SetLoadingScreen(false);
        }

        // ==========================================
        // 6. TEST METHODS
        // ==========================================

        public void TestInvitationToken()
        {
            // Simulates an invitation link with a JWT token. It skips deduplication, action
            // parsing and GetUseJwt, then takes the same autologin-wait path.
            _token = invitationTokenTest;
            UseJwt = true;

            if (string.IsNullOrEmpty(_token))
            {
                Debug.LogWarning("[BRANCH] No 'token' param found.");
                return;
            }

            StartCoroutine(WaitTillAutologinCompleted());
        }

        public void TestLoginToken()
        {
            // Simulates a login link; _rememberCredentials keeps whatever value it already had.
            HandleLoginDeepLink(loginTokenTest);
        }
    }
}
