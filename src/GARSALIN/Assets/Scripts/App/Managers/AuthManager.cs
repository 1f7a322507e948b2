/*
 * Wraps Firebase Authentication for the app. It starts the default auth instance, tracks the
 * signed-in FirebaseUser, and keeps the app's own User record loaded from the database. Most
 * public operations are coroutines with the same shape: OnFetch shows the loading screen, a
 * Firebase task starts, WaitUntil polls until it completes, and then either a translated error
 * goes to onError and OnFailure, or onComplete and OnSuccess run. InitializeFirebase has to
 * succeed before any of these run, because they dereference FirebaseAuth. The account methods also
 * need FirebaseUser to be set by an earlier sign-in. Database follow-up work runs as child
 * coroutines on the AppStateMachine captured in Start.
 */
using Firebase.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase;
using Firebase.Auth;
using Firebase.Firestore;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Device;
using UnityEngine.Events;

namespace App
{
    /// <summary>
    /// Holds two identities that are set separately: the Firebase account (FirebaseUser) and the
    /// app's database record (User). After a successful sign-in, FirebaseUser is set at once, but
    /// User stays at its old value until the database read or write callback succeeds. If that
    /// later step fails, the two can disagree.
    /// </summary>
    public class AuthManager : AppComponent
    {
        /// <summary>
        /// The app-level user record. It is assigned only inside success callbacks of database
        /// reads and writes, or through SetUser. SignOut sets it to null.
        /// </summary>
        User _user;
        public User User { get => _user; private set => _user = value; }

        /// <summary>
        /// Set directly by every sign-in path and also by AuthStateChanged. Because of that, it
        /// follows Firebase's CurrentUser even when the change did not come from this class.
        /// </summary>
        FirebaseUser _FirebaseUser;
        public FirebaseUser FirebaseUser { get => _FirebaseUser; private set => _FirebaseUser = value; }

        /// <summary>
        /// Stays null until InitializeFirebase gets DependencyStatus.Available. OnDestroy
        /// unsubscribes from it and sets it back to null.
        /// </summary>
        public FirebaseAuth FirebaseAuth;
        /// <summary>
        /// Captured in Start. It is used to show popups and to host child coroutines, which keep
        /// running after the coroutine that started them has finished.
        /// </summary>
        AppStateMachine _sm;

        /// <summary>
        /// Persisted in PlayerPrefs as an int. A missing key reads as 0, which is false.
        /// Convert.ToBoolean treats any non-zero stored value as true, and the setter writes 1 or
        /// 0.
        /// </summary>
        public bool RememberUserCredentials
        {
            get => Convert.ToBoolean(PlayerPrefs.GetInt(PlayerPrefsGlobal.REMEMBER_USER_CREDENTIALS, 0));
            set
            {
                PlayerPrefs.SetInt(PlayerPrefsGlobal.REMEMBER_USER_CREDENTIALS, Convert.ToInt32(value));
                // Saves immediately, so the choice is written to disk without waiting for Unity to
                // flush PlayerPrefs on quit.
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Only forwards to AppComponent's Awake. No Firebase state is touched here.
        /// </summary>
        protected void Awake()
        {
            base.Awake();
        }

        protected void Start()
        {
            // Components run Start after Awake, so _sm is null before that point. Anything in this
            // class that uses _sm relies on Start having already run.
            _sm = AppStateMachine.Instance;
        }

        void OnDestroy()
        {
            // The guard covers the case where initialization never succeeded and FirebaseAuth is
            // still null. Unsubscribing stops the shared default auth instance from calling
            // AuthStateChanged on a destroyed component.
            if (FirebaseAuth != null)
            {
                FirebaseAuth.StateChanged -= AuthStateChanged;
                FirebaseAuth = null;
            }
        }

        void OnDisable()
        {
        }

        void OnApplicationQuit()
        {
        }

        /// <summary>
        /// First step of every coroutine below. It only turns the loading screen on when asked.
        /// OnSuccess does not hide it again; only OnFailure with showLoadingScreen true turns it
        /// off.
        /// </summary>
        public void OnFetch(bool showLoadingScreen = true)
        {
            if (showLoadingScreen)
            {
                AppManager.SetLoadingScreen(true);
            }
        }

        /// <summary>
        /// Has no body. Every success path calls it after invoking the caller's onComplete.
        /// </summary>
        public void OnSuccess()
        {
        }

        /// <summary>
        /// Shared failure sink. It shows the error popup through AppStateMachine.Instance rather
        /// than _sm, optionally hides the loading screen, and always logs the text as an error.
        /// Most callers use the defaults, so the popup appears and the loading screen is hidden.
        /// Reload and UpdatePassword pass their own flags through so that quiet calls can suppress
        /// both.
        /// </summary>
        public void OnFailure(string error, bool showLoadingScreen = true, bool showPopupError = true)
        {
            if (showPopupError)
            {
                AppStateMachine.Instance.Popup_ErrorMessagePopup.Display(error);
            }

            if (showLoadingScreen)
            {
                AppManager.SetLoadingScreen(false);
            }

            Debug.LogError(error);
        }

        /// <summary>
        /// CheckAndFixDependenciesAsync resolves Firebase's native dependencies.
        /// ContinueWithOnMainThread runs the continuation on Unity's main thread, which is required
        /// for touching components and UI. On success it subscribes to StateChanged before doing
        /// the first manual sync, so later changes are not missed. On failure the status is
        /// reported to the callback, logged, and shown in a popup.
        /// </summary>
        public void InitializeFirebase(Action onInitSuccess, Action<string> onInitFailure)
        {
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task =>
            {
                var dependencyStatus = task.Result;
                if (dependencyStatus == DependencyStatus.Available)
                {
                    FirebaseAuth = FirebaseAuth.DefaultInstance;
                    FirebaseAuth.StateChanged += AuthStateChanged;

                    FirebaseApp.LogLevel = LogLevel.Error;

                    // Syncs FirebaseUser with whatever CurrentUser is at startup, for example a
                    // session kept from an earlier run, instead of waiting for the first
                    // StateChanged event.
                    AuthStateChanged(this, null);

                    onInitSuccess();
                }
                else
                {
                    string message =
                        string.Format("Could not resolve all Firebase dependencies: {0}",
                            dependencyStatus);

                    onInitFailure(message);

                    Debug.LogError(message);
                    _sm.Popup_ErrorMessagePopup.Display(message);
                }
            });
        }

        /// <summary>
        /// Copies CurrentUser into FirebaseUser only when the reference differs. It never touches
        /// User, so when Firebase reports a sign-out, FirebaseUser becomes null while User keeps
        /// its last value.
        /// </summary>
        void AuthStateChanged(object sender, EventArgs eventArgs)
        {
            if (FirebaseAuth.CurrentUser != FirebaseUser)
            {
                FirebaseUser = FirebaseAuth.CurrentUser;
            }
        }

        /// <summary>
        /// Creates an email/password account and writes a matching User record. When Firebase
        /// reports EmailAlreadyInUse, it does not fail. Instead it signs in with the same
        /// credentials and adds a new profile to the existing record. Every other error becomes a
        /// message for onError and OnFailure.
        /// </summary>
        public IEnumerator Register(string email, string password, User.UserTypes userType, User.UserRoles userRole, string companyId, Action onComplete, Action<string> onError = null, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Task<AuthResult> task = FirebaseAuth.CreateUserWithEmailAndPasswordAsync(email, password);
            // WaitUntil checks task.IsCompleted once per frame. It resumes whether the task
            // succeeded, faulted, or was cancelled, so the Exception check below is the only
            // branch point.
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                // GetBaseException unwraps the task's AggregateException to its innermost cause.
                // Errors that are not Firebase errors fall back to the raw exception message.
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    // Default text for codes the switch does not list. It contains the full
                    // exception text and the AuthError name, for example "... : UserDisabled".
                    message = $"Failed to register user. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.MissingEmail:
                            message = "Missing email";
                            break;
                        case AuthError.MissingPassword:
                            message = "Missing password";
                            break;
                        case AuthError.WeakPassword:
                            message = "Weak password";
                            break;
                        case AuthError.EmailAlreadyInUse:
                            message = "Email already In Use";
                            // Recovery path. A success popup is shown, then Login is started on
                            // _sm with showLoadingScreen true. The yield break below stops this
                            // coroutine before the generic onError and OnFailure calls, so from
                            // here on only Login's callbacks report the outcome.
                            _sm.Popup_SuccessMessagePopup.Display("Email already In Use. Application tries to log in with provided email and password.");
                            _sm.StartCoroutine(Login(email, password, user =>
                            {
                                // Builds a second record that copies personal fields from the
                                // existing user but takes the companyId, userType and userRole
                                // given to Register. Id starts as the Firebase uid. GenerateId is
                                // then called on it, and the resulting Id is what gets linked
                                // below.
                                User newUser = new User
                                {
                                    Id = FirebaseUser.UserId,
                                    FirebaseUserId = user.FirebaseUserId,
                                    Email = user.Email,
                                    CompanyId = companyId,
                                    UserType = userType,
                                    UserRole = userRole,
                                    FirstName = user.FirstName,
                                    LastName = user.LastName,
                                    HasSetPassword = user.HasSetPassword,
                                    PhoneNumber = user.PhoneNumber,
                                    TimeZoneId = user.TimeZoneId,
                                    ActiveSchedule = user.ActiveSchedule,
                                    AvailableSchedules = user.AvailableSchedules,
                                    AvatarIcon = user.AvatarIcon,
                                };
                                newUser.GenerateId();

                                // The existing record gets a profile entry pointing at the new
                                // record's Id. The empty string goes in the slot where the
                                // invitation flow passes the inviter's id. The existing record is
                                // written first and the new one only after that write succeeds. If
                                // the second write fails, the first write's profile entry stays in
                                // the database.
                                user.AddNewProfile(newUser.Id, companyId, string.Empty, userType, userRole);

                                user.AddOrUpdateDb(
                                    () =>
                                    {
                                        newUser.AddOrUpdateDb(
                                            () =>
                                            {
                                                User = newUser;

                                                onComplete?.Invoke();
                                                OnSuccess();
                                            }, err =>
                                            {
                                                onError?.Invoke(err);
                                                OnFailure(err);
                                            });
                                    }, err =>
                                    {
                                        onError?.Invoke(err);
                                        OnFailure(err);
                                    });
                            }, err =>
                            {
                                onError?.Invoke(err);
                                OnFailure(err);
                            }, true));
                            yield break;
                        case AuthError.InvalidEmail:
                            message = "Email badly formatted";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }

                // Reached for every failure except EmailAlreadyInUse, which left through yield
                // break.
                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                // A fresh account, so the record is keyed by the new Firebase uid. HasSetPassword
                // is true because this account was created with a password.
                FirebaseUser = task.Result.User;
            
                User newUser = new User(FirebaseUser.UserId, email, userType, userRole, companyId);
                newUser.HasSetPassword = true;
                // The new record lists itself as a profile, with its own Id, the given company,
                // and an empty inviter slot.
                newUser.AddNewProfile(newUser.Id, companyId, string.Empty, userType, userRole);

                newUser.AddOrUpdateDb(
                    () =>
                    {
                        // User is published only after the database write succeeds. A failed write
                        // leaves the Firebase account created but User unchanged.
                        User = newUser;

                        onComplete?.Invoke();
                        OnSuccess();
                    }, err =>
                    {
                        onError?.Invoke(err);
                        OnFailure(err);
                    });
            }
        }

        /// <summary>
        /// Signs in with email and password, then loads the User record whose key is the Firebase
        /// uid. Firebase error codes go through AuthErrorToUserMessage. Errors that are not
        /// Firebase errors only show a generic text, and the raw message goes to the debug log.
        /// </summary>
        public IEnumerator Login(string email, string password, Action<User> onComplete, Action<string> onError = null, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Task<AuthResult> task = FirebaseAuth.SignInWithEmailAndPasswordAsync(email, password);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    Debug.Log("Didn't received the firebase exception: " + task.Exception.Message);
                    message = "Something went wrong. Please try again.";
                }
                else
                {
                    AuthError errorCode = (AuthError)firebaseEx.ErrorCode;
                    message = AuthErrorToUserMessage(errorCode);
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                FirebaseUser = task.Result.User;
                // A User carrying only the uid serves as the lookup key. GetWithTask runs on _sm,
                // and its result replaces User before onComplete receives it.
                User tempUser = new User(FirebaseUser.UserId);
                _sm.StartCoroutine(tempUser.GetWithTask<User>(user =>
                {
                    User = user;

                    onComplete?.Invoke(User);
                    OnSuccess();
                }, error =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                }));
            }
        }
        
        /// <summary>
        /// Maps an AuthError to text for the user, and is used by Login and LoginWithCustomToken.
        /// UserNotFound and WrongPassword share one message, so the text does not say which of the
        /// two happened. Failure and NetworkRequestFailed both map to the network message. Any code
        /// not listed, such as UserTokenExpired, falls to the default "Authentication failed" text.
        /// </summary>
        private string AuthErrorToUserMessage(AuthError code)
        {
            switch (code)
            {
                case AuthError.MissingEmail:
                    return "Enter your email.";

                case AuthError.MissingPassword:
                    return "Enter your password.";

                case AuthError.InvalidEmail:
                    return "The email address is invalid.";

                case AuthError.UserNotFound:
                case AuthError.WrongPassword:
                    return "Incorrect email or password.";

                case AuthError.EmailAlreadyInUse:
                    return "This email is already registered.";

                case AuthError.WeakPassword:
                    return "Your password is too weak.";

                case AuthError.UserDisabled:
                    return "This account has been disabled.";

                case AuthError.RequiresRecentLogin:
                    return "Please re-login and try again.";

                case AuthError.TooManyRequests:
                    return "Too many attempts. Please try again later.";

                case AuthError.Failure:
                case AuthError.NetworkRequestFailed:
                    return "Network error. Please check your internet connection.";

                case AuthError.OperationNotAllowed:
                case AuthError.InvalidApiKey:
                case AuthError.AppNotAuthorized:
                    return "Login is temporarily unavailable. Please contact support.";

                default:
                    return "Authentication failed. Please try again.";
            }
        }

        /// <summary>
        /// Signs in with a custom token taken from an invitation, then resolves or creates the app
        /// user through CheckInvitation using the same token. The coroutine itself ends once
        /// CheckInvitation has started its query, so the outcome arrives only through the
        /// callbacks.
        /// </summary>
        public IEnumerator LoginAndRegisterWithToken(string token, Action<User> onComplete, Action<string> onError, bool showLoadingScreen = true, bool showPopupError = true)
        {
            OnFetch(showLoadingScreen);

            Task<AuthResult> task = FirebaseAuth.SignInWithCustomTokenAsync(token);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    // Default text for codes not handled below, for example "Failed to login user
                    // using token. ... : UserDisabled".
                    message = $"Failed to login user using token. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Login failed. Check connection or ask for a new invitation link";
                            break;

                        case AuthError.UserTokenExpired:
                            message = "You invitation has expired";
                            break;

                        case AuthError.InvalidCustomToken:
                            message = "Your invitation is invalid or has expired";
                            break;

                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;

                        case AuthError.EmailAlreadyInUse:
                            message = "An account linked to your email already exist";
                            // Unlike Register, this case is not recovered. It falls through to the
                            // common failure handling with the message above.
                            Debug.Log("FOUND EXISTED USER AT LOGIN AND REGISTER");
                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                // FirebaseUser has to be set before CheckInvitation, because
                // HandleReceivedUserList reads FirebaseUser.UserId to key new records.
                FirebaseUser = task.Result.User;

                CheckInvitation(token, onComplete, onError);
            }
        }

        /// <summary>
        /// Same custom-token sign-in as above, but it expects the User record to exist already and
        /// simply loads it by uid. No invitation is looked up. The failure branch ends with yield
        /// break, so the success steps below need no else block.
        /// </summary>
        public IEnumerator LoginWithCustomToken(string token, Action<User> onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Task<AuthResult> task = FirebaseAuth.SignInWithCustomTokenAsync(token);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    message = AuthErrorToUserMessage(code);
                }

                onError?.Invoke(message);
                OnFailure(message);
                yield break;
            }

            FirebaseUser = task.Result.User;
            // Loads the record keyed by the Firebase uid. A missing record is reported through
            // GetWithTask's error callback.
            User tempUser = new User(FirebaseUser.UserId);
            _sm.StartCoroutine(tempUser.GetWithTask<User>(user =>
            {
                User = user;

                onComplete?.Invoke(user);
                OnSuccess();
            }, error =>
            {
                onError?.Invoke(error);
                OnFailure(error);
            }));
        }

        /// <summary>
        /// Refreshes the signed-in Firebase account from the server and then reloads the app User
        /// record. It needs FirebaseUser to be non-null. For UserTokenExpired or SessionExpired, a
        /// non-null onSessionExpired replaces onError and OnFailure entirely. In that case the
        /// loading screen shown by OnFetch is not hidden here.
        /// </summary>
        public IEnumerator Reload(Action onComplete, Action<string> onError, Action onSessionExpired, bool showLoadingScreen = true, bool showPopupError = true)
        {
            OnFetch(showLoadingScreen);

            Task task = FirebaseUser.ReloadAsync();
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    message = $"Failed to reload user. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                        case AuthError.UserTokenExpired:
                        case AuthError.SessionExpired:
                            // If onSessionExpired is null, execution falls through to the common
                            // handling with this message.
                            message = "Your session expired. You need to login again";

                            if (onSessionExpired != null)
                            {
                                onSessionExpired.Invoke();
                                yield break;
                            }

                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message, showLoadingScreen, showPopupError);
            }
            else
            {
                // Takes CurrentUser again instead of keeping the old reference, so FirebaseUser
                // reflects the reloaded account.
                FirebaseUser = FirebaseAuth.CurrentUser;

                User tempUser = new User(FirebaseUser.UserId);
                // The three trailing flags go to GetWithTask unchanged. On error, the caller's
                // showLoadingScreen and showPopupError are honoured, so a background reload can
                // fail quietly.
                _sm.StartCoroutine(tempUser.GetWithTask<User>(user =>
                {
                    User = user;

                    onComplete?.Invoke();
                    OnSuccess();
                }, err =>
                {
                    onError?.Invoke(err);
                    OnFailure(err, showLoadingScreen, showPopupError);
                }, false, false, true));
            }
        }

        /// <summary>
        /// Asks Firebase to send a verification email to the signed-in account's current address.
        /// It reads the backing field, which is the same value as the FirebaseUser property, so it
        /// needs a signed-in user.
        /// </summary>
        public IEnumerator SendVerificationEmail(Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Task task = _FirebaseUser.SendEmailVerificationAsync();
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    message = $"Failed to send email verification. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Sends a verify-before-update email to the address stored on the app User held by
        /// _sm.AuthManager. Firebase switches the account's email to that address once the link is
        /// confirmed. This needs both FirebaseUser and that User to be non-null.
        /// </summary>
        public IEnumerator SendVerificationEmailWithEmailSetup(Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Task task = _FirebaseUser.SendEmailVerificationBeforeUpdatingEmailAsync(_sm.AuthManager.User.Email);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    message = $"Failed to send email verification. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Re-proves the current account's credentials. UpdateEmail, UpdatePassword and
        /// DeleteAccount can fail with RequiresRecentLogin until this succeeds. UserMismatch means
        /// the email and password belong to a different account than FirebaseUser.
        /// </summary>
        public IEnumerator Reauthenticate(string email, string password, Action onComplete, Action<string> onError = null, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            // The credential is built without any check, so empty email or password values surface
            // as MissingEmail or MissingPassword from Firebase.
            Credential credential = EmailAuthProvider.GetCredential(email, password);
            Task task = FirebaseUser.ReauthenticateAsync(credential);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    
                    message = $"Failed to reauthenticate user. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
            
                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.MissingEmail:
                            message = "Missing email";
                            break;
                        case AuthError.MissingPassword:
                            message = "Missing password";
                            break;
                        case AuthError.WrongPassword:
                            message = "Wrong password";
                            break;
                        case AuthError.InvalidEmail:
                            message = "Email badly formatted";
                            break;
                        case AuthError.UserNotFound:
                            message = "Account does not exist";
                            break;
                        case AuthError.UserMismatch:
                            message = "Account provided does not match our record";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }
            
                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Signs out of Firebase and clears User. FirebaseUser is not cleared here; it becomes null
        /// through AuthStateChanged when Firebase raises StateChanged.
        /// </summary>
        public void SignOut()
        {
            FirebaseAuth.SignOut();
            User = null;
        }

        /// <summary>
        /// Updates the display name and photo URL stored on the Firebase account only. The app's
        /// User record is not changed. A null photoUrl is passed straight to Firebase's
        /// UserProfile.
        /// </summary>
        public IEnumerator UpdateUserProfile(string displayName, Uri photoUrl, Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Firebase.Auth.UserProfile userProfile = new Firebase.Auth.UserProfile {DisplayName = displayName, PhotoUrl = photoUrl};

            Task task = FirebaseUser.UpdateUserProfileAsync(userProfile);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    message = $"Failed to update user profile. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Starts an email change through verify-before-update, so the account address changes only
        /// after the link sent to the new address is confirmed. For RequiresRecentLogin, a non-null
        /// onLoginRequired replaces onError and OnFailure. This lets the caller reauthenticate and
        /// retry. In that case the loading screen stays on.
        /// </summary>
        public IEnumerator UpdateEmail(string email, Action onComplete, Action<string> onError = null, Action onLoginRequired = null, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Task task = FirebaseUser.SendEmailVerificationBeforeUpdatingEmailAsync(email);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    message = $"Failed to update user email. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.EmailAlreadyInUse:
                            message = "An account linked to your email already exist";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                        case AuthError.RequiresRecentLogin:
                            message = "Requires recent login";

                            if (onLoginRequired != null)
                            {
                                onLoginRequired.Invoke();
                                yield break;
                            }

                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Sets a new password on the signed-in account. RequiresRecentLogin is only reported, not
        /// handed to a callback, so callers normally run Reauthenticate first. The
        /// showLoadingScreen and showPopupError flags control how failures are displayed.
        /// </summary>
        public IEnumerator UpdatePassword(string password, Action onComplete, Action<string> onError, bool showLoadingScreen = true, bool showPopupError = true)
        {
            OnFetch(showLoadingScreen);

            Task task = FirebaseUser.UpdatePasswordAsync(password);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    message = $"Failed to update user password. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
            
                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.MissingPassword:
                            message = "Missing password";
                            break;
                        case AuthError.WeakPassword:
                            message = "Weak password";
                            break;
                        case AuthError.WrongPassword:
                            message = "Wrong password";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                        case AuthError.RequiresRecentLogin:
                            message = "Requires recent login";
                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message, showLoadingScreen, showPopupError);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Deletes the Firebase account only. The User property and any User records in the
        /// database are left as they are. Like the other account updates, it can fail with
        /// RequiresRecentLogin.
        /// </summary>
        public IEnumerator DeleteAccount(Action onComplete = null, Action<string> onError = null, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Task task = FirebaseUser.DeleteAsync();
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                string message;

                if (firebaseEx == null)
                {
                    message = task.Exception.Message;
                }
                else
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;

                    message = $"Failed to delete user account. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                        case AuthError.RequiresRecentLogin:
                            message = "Requires recent login";
                            break;
                    }
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Lets other code replace the cached User directly, without any Firebase call or database
        /// write.
        /// </summary>
        public void SetUser(User user)
        {
            User = user;
        }

        /// <summary>
        /// Looks up invitations by passing the token with the field name "Token" to GetAllWithTask.
        /// Only the first result is used. A null or empty result fails with "Could not find the
        /// invitation". useCurrentUserId is false on this path, so a reused account gets a
        /// generated Id.
        /// </summary>
        private void CheckInvitation(string token, Action<User> onComplete, Action<string> onError)
        {
            Debug.Log("[AUTH MANAGER] Fetching Invitation");

            Invitation invitation = new Invitation();
            
            _sm.StartCoroutine(invitation.GetAllWithTask<Invitation>(invitations =>
            {
                if (invitations == null || invitations.Count == 0)
                {
                    onError?.Invoke("Could not find the invitation");
                    OnFailure("Could not find the invitation");
                    return;
                }
                
                CreateUserWithInvitation(invitations[0], onComplete, onError, false);
            }, err =>
            {
                onError?.Invoke($"Invitation fetch failed: " + err);
                OnFailure($"Invitation fetch failed: " + err);
            }, token, "Token", false));
        }
        
        public void CreateUserWithInvitation(Invitation inv, Action<User> onComplete, Action<string> onError, bool useCurrentUserId)
        {
            User userInDb = new User();

            // Fetches every User record matching the invitee's email under the "Email" field. It
            // then hands them to HandleReceivedUserList together with the invitation and the
            // callbacks.
            _sm.StartCoroutine(userInDb.GetAllWithTask<User>(userList => { HandleReceivedUserList(userList, inv, onComplete, onError, useCurrentUserId); }, err =>
                {
                    onError?.Invoke(err);
                    OnFailure(err);
                },
                inv.InviteeEmail, "Email", false));
        }
        
        /// <summary>
        /// Decides which record the invitee becomes, checking cases in this order. With no records,
        /// a new one is created from the Firebase uid. If any record matches the inviting company
        /// and invitee user type, it is reused and nothing is written. Otherwise, the first record
        /// whose Id equals its FirebaseUserId counts as the main account, and a linked copy is
        /// created for the new profile. Otherwise, the call fails.
        /// </summary>
        private void HandleReceivedUserList(List<User> userList, Invitation inv, Action<User> onComplete, Action<string> onError, bool useCurrentUserId)
        {
            Debug.Log("[AUTH MANAGER] RECEIVED LIST OF USERS");

            if (userList == null || userList.Count < 1)
            {
                Debug.Log("[AUTH MANAGER] CREATED COMPLETELY NEW USER. ID " + FirebaseUser.UserId);
                
                // Both Id and FirebaseUserId are the current Firebase uid. The profile records the
                // inviter's company, the inviter's id, and the invited type and role.
                User newUser = new User
                {
                    Id = FirebaseUser.UserId,
                    FirebaseUserId = FirebaseUser.UserId
                };
        
                Debug.Log($"[AUTH MANAGER] InviteeUserType {inv.InviteeUserType}, inv.InviteeUserRole {inv.InviteeUserRole}. ID {FirebaseUser.UserId}");
                newUser.AddNewProfile(newUser.Id, inv.InviterCompanyId, inv.InviterId, inv.InviteeUserType, inv.InviteeUserRole);
        
                newUser.AddOrUpdateDb(() =>
                {
                    User = newUser;

                    onComplete?.Invoke(newUser);
                    OnSuccess();
                },
                    err =>
                    {
                        onError?.Invoke(err);
                        OnFailure(err);
                    });
                return;
            }

            foreach (User user in userList)
            {
                // Example: the invitee already has a record for company C with type T, and the
                // invitation is from C for type T. That record becomes User as it is, without a
                // database write.
                if (user.CompanyId.Equals(inv.InviterCompanyId) && user.UserType == inv.InviteeUserType)
                {
                    Debug.Log("[AUTH MANAGER] SUCH USER ALREADY EXISTS");
                    User = user;
        
                    onComplete?.Invoke(user);
                    OnSuccess();
                    return;
                }
            }
        
            //Check for existing account
            foreach (User user in userList)
            {
                // A record whose Id equals its FirebaseUserId is taken as the account's main
                // record. The other records found under the same email have generated Ids.
                if (user.Id.Equals(user.FirebaseUserId))
                {
                    Debug.Log("FOUND EXISTED MAIN USER");
        
                    // Copies only personal fields from the main record. Company, type and role are
                    // not set here; they go into the profile added to the main record below.
                    User newUser = new User
                    {
                        Id = FirebaseUser.UserId,
                        FirebaseUserId = user.FirebaseUserId,
                        Email = user.Email,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        HasSetPassword = user.HasSetPassword,
                        PhoneNumber = user.PhoneNumber,
                        TimeZoneId = user.TimeZoneId,
                        ActiveSchedule = user.ActiveSchedule,
                        AvailableSchedules = user.AvailableSchedules,
                        AvatarIcon = user.AvatarIcon,
                    };
        
                    // With useCurrentUserId true, the copy keeps the signed-in Firebase uid as its
                    // Id. Otherwise GenerateId is called, and the profile below links to that Id.
                    if (!useCurrentUserId)
                    {
                        newUser.GenerateId();
                    }
        
                    user.AddNewProfile(newUser.Id, inv.InviterCompanyId, inv.InviterId, inv.InviteeUserType, inv.InviteeUserRole);
                    
                    // The main record with its new profile is written first, and the copy only
                    // after that write succeeds. If the second write fails, the main record keeps
                    // a profile pointing at an Id that has no record.
                    user.AddOrUpdateDb(() =>
                        {
                            newUser.AddOrUpdateDb(() =>
                                {
                                    User = newUser;

                                    onComplete?.Invoke(newUser);
                                    OnSuccess();
                                },
                                err =>
                                {
                                    onError?.Invoke(err);
                                    OnFailure(err);
                                });
                        },
                        err =>
                        {
                            onError?.Invoke(err);
                            OnFailure(err);
                        });
                    return;
                }
            }

            // Reached when records exist for the email, but none matches the company and type and
            // none is a main record.
            onError?.Invoke("Could not create user from invitation");
            OnFailure("Could not create user from invitation");
        }
        
        
        /// <summary>
        /// An empty or null uid creates and stores a new User keyed by the current Firebase uid.
        /// Any other uid is loaded from the database and published as User. The three trailing
        /// flags on GetWithTask match the ones Reload passes.
        /// </summary>
        private void GetUserFromInvitation(string uid, Action<User> onComplete, Action<string> onError)
        {
            if (string.IsNullOrEmpty(uid))
            {
                Debug.Log("[AUTH MANAGER] CREATED COMPLETELY NEW USER. ID " + FirebaseUser.UserId);
                User newUser = new User(FirebaseUser.UserId);

                newUser.AddOrUpdateDb(() =>
                    {
                        User = newUser;

                        onComplete?.Invoke(newUser);
                        OnSuccess();
                    },
                    err =>
                    {
                        onError?.Invoke(err);
                        OnFailure(err);
                    });
                return;
            }

            Debug.Log("[AUTH MANAGER] USED THE EXISTED USER. ID " + uid);

            User tempUser = new User(uid);
            _sm.StartCoroutine(tempUser.GetWithTask<User>(user =>
                {
                    User = user;

                    onComplete?.Invoke(user);
                    OnSuccess();
                }, error =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                }, false, false, true));
        }
    }
}
