/*
 * Wraps Firebase authentication for the desktop app as Unity coroutines and keeps two records of
 * who is signed in: the Firebase account (FirebaseUser) and the app's own database record (User).
 * InitializeFirebase must succeed before any other call, because it sets FirebaseAuth and hooks
 * AuthStateChanged. Start must also have run, because later steps start coroutines and show popups
 * through the cached state machine. Each operation follows the same path: OnFetch may show the
 * loading screen, the coroutine waits for a Firebase task, and a failure becomes a readable
 * message passed first to onError and then to OnFailure. On success the operation either calls
 * onComplete directly or first loads or writes the User record in nested coroutines. Custom-token
 * sign-in continues through CheckInvitation, CreateUserWithInvitation and HandleReceivedUserList,
 * which reuse, extend or create user profiles from an invitation.
 */
using App;
using System.Collections;
using System.Collections.Generic;
using System;
using Firebase.Auth;
using UnityEngine;
using Firebase.Extensions;
using Firebase;

namespace Desktop
{
	/// <summary>
	/// The two identities can have different ids. When an invitation adds a second profile under an
	/// existing main user, the new User gets its own Id while FirebaseUserId still points at the
	/// main account.
	/// </summary>
	public class DesktopAuthManager : AppComponent
	{
        /// <summary>
        /// Backing field for User. It holds null until a sign-in or registration succeeds, and
        /// SignOut sets it back to null.
        /// </summary>
        private User _user = default;
       
        /// <summary>
        /// Only this class assigns the signed-in record, and it does so after the database read or
        /// write for it has succeeded. SetUser is the one way for outside code to replace it.
        /// </summary>
        public User User { get => _user; private set => _user = value; }
        /// <summary>
        /// Backing field for FirebaseUser. It is written both by AuthStateChanged and directly from
        /// sign-in results. SendVerificationEmail and SendVerificationEmailWithEmailSetup read this
        /// field instead of the property.
        /// </summary>
        private FirebaseUser _FirebaseUser = default;

        public FirebaseUser FirebaseUser { get => _FirebaseUser; private set => _FirebaseUser = value; }
        /// <summary>
        /// Null until InitializeFirebase finds its dependencies available, and set back to null in
        /// OnDestroy. Any coroutine that calls it before initialization, or after the component is
        /// destroyed, dereferences null.
        /// </summary>
        public FirebaseAuth FirebaseAuth = default;

        public bool RememberUserCredentials
        {
            // The flag is stored as an int because PlayerPrefs has no bool type. A missing key
            // falls back to 0, so the default is false, and any non-zero stored value reads as
            // true.
            get => Convert.ToBoolean(PlayerPrefs.GetInt(PlayerPrefsGlobal.REMEMBER_USER_CREDENTIALS, 0));
            set
            {
                // Convert.ToInt32 maps true to 1 and false to 0. Save writes the preferences to
                // disk straight away instead of waiting for the application to quit.
                PlayerPrefs.SetInt(PlayerPrefsGlobal.REMEMBER_USER_CREDENTIALS, Convert.ToInt32(value));
                PlayerPrefs.Save();
            }
        }
        /// <summary>
        /// Cached in Start. Until Start runs this is null, and every path that uses
        /// _sm.StartCoroutine or _sm popups depends on it.
        /// </summary>
        private DesktopStateMachine _sm = default;
        #region INIT
        /// <summary>
        /// The new keyword hides AppComponent's Awake. Calling base.Awake keeps the base setup
        /// running.
        /// </summary>
        protected new void Awake()
        {
            base.Awake();
        }

        protected void Start()
        {
            // Looked up in Start rather than Awake, so it is read after the Awake calls of objects
            // in the scene have run.
            _sm = DesktopStateMachine.Instance;
        }

        private void OnDestroy()
        {

            // The null check covers the case where initialization never succeeded. Removing the
            // handler stops the auth instance from calling back into a destroyed component.
            if (FirebaseAuth != null)
            {
                FirebaseAuth.StateChanged -= AuthStateChanged;
                FirebaseAuth = null;
            }
        }

        #endregion
        /// <summary>
        /// Only turns the loading screen on. OnFailure turns it off again, but OnSuccess has an
        /// empty body, so after a success the screen's state is left to whatever the callbacks do.
        /// </summary>
        public void OnFetch(bool showLoadingScreen = true)
        {
            if (showLoadingScreen)
                AppManager.SetLoadingScreen(true);
        }

        public void OnSuccess()
        {
        }

        /// <summary>
        /// Shared failure sink: shows the error popup, hides the loading screen, then logs. Most
        /// callers pass only the message, so both flags default to true. The popup comes from
        /// DesktopStateMachine.Instance directly, not from the cached _sm.
        /// </summary>
        public void OnFailure(string error, bool showLoadingScreen = true, bool showPopupError = true)
        {
            if (showPopupError)
                DesktopStateMachine.Instance.Popup_ErrorMessagePopup.Display(error);

            if (showLoadingScreen)
                AppManager.SetLoadingScreen(false);

            Debug.LogError(error);
        }

        /// <summary>
        /// Asks Firebase to check and fix its native dependencies. The continuation runs on Unity's
        /// main thread, so it can touch components and popups safely. Both callbacks are invoked
        /// without a null check, so callers must pass non-null delegates.
        /// </summary>
        public void InitializeFirebase(Action onInitSuccess, Action<string> onInitFailure)
        {
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task =>
            {
                var dependencyStatus = task.Result;
                if (dependencyStatus == DependencyStatus.Available)
                {
                    // Runs only when dependencies are Available; every other status goes to the
                    // failure branch.
                    FirebaseAuth = FirebaseAuth.DefaultInstance;
                    FirebaseAuth.StateChanged += AuthStateChanged;
                    // Calling the handler once copies any user already present in CurrentUser into
                    // FirebaseUser, without waiting for a StateChanged event.
                    AuthStateChanged(this, null);
                    FirebaseApp.LogLevel = LogLevel.Error;
                    onInitSuccess();
                }
                else
                {
                    // Includes the DependencyStatus name so the log shows which check failed.
                    string error = String.Format("Could not resolve all Firebase dependencies: {0}", dependencyStatus);
                    onInitFailure(error);
                    Debug.LogError(error);
                    // Uses _sm, so if this continuation completes before Start has run, this line
                    // dereferences null.
                    _sm.Popup_ErrorMessagePopup.Display(error);
                }
            });
        }

        // Track state changes of the auth object.
        void AuthStateChanged(object sender, System.EventArgs eventArgs)
        {
            // Compares references. When the user signs out, CurrentUser becomes null and
            // FirebaseUser follows it. An unchanged user causes no assignment.
            if (FirebaseAuth.CurrentUser != FirebaseUser)
            {
                FirebaseUser = FirebaseAuth.CurrentUser;
            }
        }

        #region REGISTERING AND LOGGING & RELOADING OF PROFILE
        /// <summary>
        /// Creates a Firebase email/password account, then writes a matching User record with the
        /// given type, role and company. If the email is already registered, it tries to log in
        /// with the same credentials and then writes the record.
        /// </summary>
        public IEnumerator Register(string email, string password, App.User.UserTypes userType, App.User.UserRoles userRole, string companyId, Action onComplete, Action<string> onError = null, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            var task = FirebaseAuth.CreateUserWithEmailAndPasswordAsync(email, password);
            // WaitUntil re-checks IsCompleted once per frame, so the coroutine resumes on the main
            // thread in the frame after the task finishes.
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                string message = $"Failed to register user. {task.Exception} : ";

                // GetBaseException digs through the AggregateException wrapper to the innermost
                // exception. Only a FirebaseException carries an AuthError code.
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {

                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        // This detailed text survives only for codes the switch below does not
                        // handle; the listed cases overwrite it with a short message.
                        message = $"Failed to register user. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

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
                            // Treats an existing email as a sign-in attempt. The popup tells the
                            // user what is happening before Login starts on the state machine.
                            _sm.Popup_SuccessMessagePopup.Display("Email already In Use. Application tries to log in with provided email and password.");
                            _sm.StartCoroutine(Login(email, password, (App.User user) =>
                            {
                                // Built after Login has set FirebaseUser, so the record is keyed
                                // by the signed-in account's uid with the type, role and company
                                // passed to Register.
                                User newUser = new App.User(FirebaseUser.UserId, email, userType, userRole, companyId);
                                newUser.AddOrUpdateDb(() =>
                                {
                                    User = newUser;
                                    onComplete?.Invoke();
                                    OnSuccess();
                                }, (string error) =>
                                {
                                    onError?.Invoke(error);
                                    OnFailure(error);
                                });

                            }, (string error) =>
                            {
                                onError?.Invoke(error);
                                OnFailure(error);
                            }));
                            // Ends Register here, so the shared onError/OnFailure below is skipped
                            // and the caller hears only from the Login chain.
                            yield break;
                        case AuthError.InvalidEmail:
                            message = "Email badly formatted";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }
                else
                {
                    // A failure that is not a FirebaseException has no AuthError code, so its raw
                    // message is shown.
                    message = task.Exception.Message;
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                // Set directly from the result, without waiting for AuthStateChanged, because the
                // next line needs the new uid.
                FirebaseUser = task.Result.User;
                User newUser = new App.User(FirebaseUser.UserId, email,userType,userRole,companyId);
                // Marked true because this account was created with a password, unlike accounts
                // created from invitation tokens.
                newUser.HasSetPassword = true;
                // The first profile points at the user's own id. It has an empty inviter id
                // because nobody invited this user.
                newUser.AddNewProfile(newUser.Id,companyId,string.Empty,userType,userRole);
                // User is assigned only after the database write succeeds. If the write fails, the
                // Firebase account already exists but User keeps its earlier value.
                newUser.AddOrUpdateDb(() =>
                {
                    User = newUser;
                    onComplete?.Invoke();
                    OnSuccess();
                }, (string error) =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                });
            }
        }

        #region EMAIL AND PASSWORD LOGIN
        /// <summary>
        /// Signs in with email and password, then loads the User record whose id equals the
        /// Firebase uid. onComplete receives that record.
        /// </summary>
        public IEnumerator Login(string email, string password, Action<App.User> onComplete, Action<string> onError = null, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            var task = FirebaseAuth.SignInWithEmailAndPasswordAsync(email, password);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                string message = $"Failed to login user using email and password. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {

                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to login user using email and password. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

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
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }
                else
                {
                    message = task.Exception.Message;
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                FirebaseUser = task.Result.User;

                // Starts as a record holding only the uid. GetWithTask fills in the rest from the
                // database and passes the loaded object to the callback.
                User user = new User(FirebaseUser.UserId);

                // The fetch runs as a separate coroutine on the state machine. This coroutine ends
                // as soon as it is started, so callers see onComplete only after the fetch
                // finishes.
                _sm.StartCoroutine(user.GetWithTask((User user) =>
                {
                    User = user;
                    onComplete?.Invoke(User);
                    OnSuccess();
                }, (string error) =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                }, false,false,false,3));
            }
        }

        #endregion
        /// <summary>
        /// Signs in with an invitation token. The token is then used again in CheckInvitation to
        /// find the invitation, and the user profile is resolved or created from it.
        /// </summary>
        public IEnumerator LoginAndRegisterWithToken(string token,Action<App.User> onComplete, Action<string> onError, bool showLoadingScreen = true, bool showPopupError = true)
        {
            OnFetch(showLoadingScreen);
            var task = FirebaseAuth.SignInWithCustomTokenAsync(token);
            yield return new WaitUntil(() => task.IsCompleted);
            if (task.Exception != null)
            {
                string message = $"Failed to login user using token. {task.Exception} : ";
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {

                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to login user using token. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        // An expired token and an invalid token get separate texts. Codes not
                        // listed keep the detailed message built above.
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
                        Debug.Log("FOUND EXISTED USER AT LOGIN AND REGISTER");
                            break;
                    }
                }
                else
                {
                    message = task.Exception.Message;
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                FirebaseUser = task.Result.User;
                // The callbacks pass straight through, so onComplete and onError come from the
                // invitation chain, not from this coroutine.
                CheckInvitation(token,onComplete,onError);
            }
           
        }
        #region CUSTOM TOKEN MANGAGEMNT
        /// <summary>
        /// Signs in with a custom token and loads the existing User record for that uid. Unlike the
        /// other methods, it builds its error text only from AuthErrorToUserMessage, so raw
        /// exception details are never shown for Firebase errors.
        /// </summary>
        public IEnumerator LoginWithCustomToken(string token, Action<App.User> onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            var task = FirebaseAuth.SignInWithCustomTokenAsync(token);
            yield return new WaitUntil(() => task.IsCompleted);

            string message = string.Empty;
            if (task.Exception != null)
            {
                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    // Every AuthError gets some text here, because the mapper has a default
                    // branch.
                    message = AuthErrorToUserMessage(code);
                }
                else
                {
                    message = task.Exception.Message;
                }

                onError?.Invoke(message);
                OnFailure(message);
            }
            else
            {
                FirebaseUser = task.Result.User;

                User user = new User(FirebaseUser.UserId);
                // The first flag passed to GetWithTask is true here, while the email Login passes
                // false. The flags are forwarded as they are.
                _sm.StartCoroutine(user.GetWithTask((User user) =>
                {
                    User = user;
                    onComplete?.Invoke(user);
                    OnSuccess();
                }, (string error) =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                }, true, false, false, 3));
            }
        }
        #endregion
        /// <summary>
        /// Refreshes the Firebase account from the server, then reloads the User record. A separate
        /// onSessionExpired path lets the caller send the user back to sign-in.
        /// </summary>
        public IEnumerator Reload(Action onComplete, Action<string> onError, Action onSessionExpired, bool showLoadingScreen = true, bool showPopupError = true)
        {
            OnFetch(showLoadingScreen);

            // Needs a signed-in FirebaseUser; with none, this line fails before any task starts.
            var task = FirebaseUser.ReloadAsync();
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                string message = $"Failed to reload user. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to reload user. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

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
                            message = "Your session expired. You need to login again";
                            // With a session handler, only that handler runs: onError and
                            // OnFailure are skipped, so the loading screen shown by OnFetch stays
                            // on. Without a handler, the expired message flows through the normal
                            // error path.
                            if (onSessionExpired != null)
                            {
                                onSessionExpired?.Invoke();
                                yield break; //don't continue with the rest since we don't need the user to receive the result
                            }
                            break;
                    }
                }
                else
                {
                    message = task.Exception.Message;
                }

                onError?.Invoke(message);
                // Passes the caller's flags through, so a background reload can fail without a
                // popup or a change to the loading screen.
                OnFailure(message, showLoadingScreen, showPopupError);
            }
            else
            {
                // ReloadAsync returns no user object, so the refreshed user is read back from
                // CurrentUser.
                FirebaseUser = FirebaseAuth.CurrentUser;

                User user = new User(FirebaseUser.UserId);
                _sm.StartCoroutine(user.GetWithTask((User user) =>
                {
                    User = user;
                    onComplete?.Invoke();
                    OnSuccess();
                }, (string error) =>
                {
                    onError?.Invoke(error);
                    OnFailure(error, showLoadingScreen, showPopupError);
                }, false, false, true, 3));
            }
        }
        #endregion

        /// <summary>
        /// Asks Firebase to send a verification email to the current account's address. Nothing
        /// local changes on success.
        /// </summary>
        public IEnumerator SendVerificationEmail(Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            var task = _FirebaseUser.SendEmailVerificationAsync();
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                string message = $"Failed to send email verification. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to send email verification. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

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
                else
                {
                    message = task.Exception.Message;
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
        public IEnumerator SendVerificationEmailWithEmailSetup(Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            // Verifies the address already stored in the User record, read through the state
            // machine's AuthManager. That User must be set before this call.
            var task = _FirebaseUser.SendEmailVerificationBeforeUpdatingEmailAsync(_sm.AuthManager.User.Email);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                string message = $"Failed to send email verification. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to send email verification. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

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
                else
                {
                    message = task.Exception.Message;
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
        /// Builds an email/password credential and re-proves it against the signed-in account.
        /// Firebase requires this before sensitive changes that report RequiresRecentLogin.
        /// </summary>
        public IEnumerator Reauthenticate(string email, string password, Action onComplete, Action<string> onError, bool showLoadingScreen = true, bool showPopupError = true)
        {
            OnFetch(showLoadingScreen);

            Credential credential = EmailAuthProvider.GetCredential(email, password);

            var task = FirebaseUser.ReauthenticateAsync(credential);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {
                string message = $"Failed to reauthenticate user. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to reauthenticate user. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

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
                        // Reported when the credentials belong to a different account than the one
                        // currently signed in.
                        case AuthError.UserMismatch:
                            message = "Account provided does not match our record";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }
                else
                {
                    message = task.Exception.Message;
                }

                onError?.Invoke(message);
                // Passes true instead of showLoadingScreen, so a failure here always hides the
                // loading screen. Only the popup follows the caller's flag.
                OnFailure(message, true, showPopupError);
            }
            else
            {
                onComplete?.Invoke();
                OnSuccess();
            }
        }

        /// <summary>
        /// Clears the app record straight away. FirebaseUser is left to AuthStateChanged, which
        /// copies the now-null CurrentUser.
        /// </summary>
        public void SignOut()
        {
            FirebaseAuth.SignOut();
            User = null;
        }

        /// <summary>
        /// Changes only the Firebase account's display name and photo URL; the app's User record is
        /// not touched.
        /// </summary>
        public IEnumerator UpdateUserProfile(string displayName, Uri photoUrl, Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            Firebase.Auth.UserProfile userProfile = new Firebase.Auth.UserProfile
            {
                DisplayName = displayName,
                PhotoUrl = photoUrl
            };

            var task = FirebaseUser.UpdateUserProfileAsync(userProfile);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {

                string message = $"Failed to update user profile. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to update user profile. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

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
                else
                {
                    message = task.Exception.Message;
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
        /// Does not change the address immediately. Firebase mails a link to the new address, and
        /// the email changes once that link is opened, so User.Email is left as it is here.
        /// </summary>
        public IEnumerator UpdateEmail(string email, Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            var task = FirebaseUser.SendEmailVerificationBeforeUpdatingEmailAsync(email);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {

                string message = $"Failed to update user email. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to update user email. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.EmailAlreadyInUse:
                            message = "An account linked to your email already exist";
                            break;
                        case AuthError.RequiresRecentLogin:
                            message = "Requires recent login";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }
                else
                {
                    message = task.Exception.Message;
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
        /// A RequiresRecentLogin failure means the caller should run Reauthenticate and then retry.
        /// </summary>
        public IEnumerator UpdatePassword(string password, Action onComplete, Action<string> onError, bool showLoadingScreen = true, bool showPopupError = true)
        {
            OnFetch(showLoadingScreen);

            var task = FirebaseUser.UpdatePasswordAsync(password);
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {

                string message = $"Failed to update user password. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {
                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to update user password. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }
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
                        case AuthError.RequiresRecentLogin:
                            message = "Requires recent login";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }
                else
                {
                    message = task.Exception.Message;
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
        /// Deletes only the Firebase account. The User property and any database records stay
        /// unchanged here.
        /// </summary>
        public IEnumerator DeleteAccount(Action onComplete, Action<string> onError, bool showLoadingScreen = true)
        {
            OnFetch(showLoadingScreen);

            var task = FirebaseUser.DeleteAsync();
            yield return new WaitUntil(() => task.IsCompleted);

            if (task.Exception != null)
            {

                string message = $"Failed to delete user account. {task.Exception} : ";

                FirebaseException firebaseEx = task.Exception.GetBaseException() as FirebaseException;
                if (firebaseEx != null)
                {

                    AuthError code = (AuthError)firebaseEx.ErrorCode;
                    {
                        message = $"Failed to delete user account. {task.Exception} : {Enum.GetName(typeof(AuthError), code)}";
                    }

                    switch (code)
                    {
                        case AuthError.Failure:
                            message = "Failure. Are you connected to the internet?";
                            break;
                        case AuthError.RequiresRecentLogin:
                            message = "Requires recent login";
                            break;
                        case AuthError.TooManyRequests:
                            message = "Too many requests. Try again later";
                            break;
                    }
                }
                else
                {
                    message = task.Exception.Message;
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
        /// Lets other components replace the current record, for example after switching profiles,
        /// without touching Firebase.
        /// </summary>
        public void SetUser(User user)
        {
            User = user;
        }
        #region INVITATION LOGIC
        /// <summary>
        /// Looks up Invitation records whose "Token" field equals the sign-in token. If several
        /// match, the first one is used. useCurrentUserId is passed as false, so an extra profile
        /// created from this invitation gets a generated id.
        /// </summary>
        private void CheckInvitation(string token ,Action<App.User> onComplete, Action<string> onError)
        {
            Debug.Log("[AUTH MANAGER] Fetching Invitation");
            Invitation invitation = new Invitation();
            _sm.StartCoroutine(invitation.GetAllWithTask((List<Invitation> invitations) =>
            {
                // A null list and an empty list are both reported as a missing invitation.
                if (invitations != null && invitations.Count != 0)
                    CreateUserWithInvitation(invitations[0], onComplete, onError,false);
                else
                {
                    onError?.Invoke("Could not find the invitation");
                    OnFailure("Could not find the invitation"); 
                }
            }, (string error) =>
            {
                onError?.Invoke("Invitation fetch failed: "+error);
                OnFailure("Invitation fetch failed: "+error);
            }, token,"Token"));
            
        }
        /// <summary>
        /// Fetches every User record whose "Email" field equals the invitee's email, then lets
        /// HandleReceivedUserList decide whether to reuse, extend or create a record.
        /// </summary>
        public void CreateUserWithInvitation(Invitation inv, Action<App.User> onComplete, Action<string> onError,bool useCurrentUserId)
        {
            User user = new User();
            _sm.StartCoroutine(user.GetAllWithTask((List<User> users) =>
            {             
                HandleReceivedUserList(users, inv, onComplete, onError, useCurrentUserId);
            }, (string error) =>
            {
                onError?.Invoke(error);
                OnFailure(error);
            }, inv.InviteeEmail, "Email"));
        }
        /// <summary>
        /// Resolves the invitee in three steps, and the first that applies wins. With no records
        /// for the email, it creates a new main user. A record already in the inviter's company
        /// with the invited type is reused. Otherwise, a new profile is added under the main user.
        /// If none of these applies, it reports an error.
        /// </summary>
        private void HandleReceivedUserList(List<User> userList, Invitation inv, Action<App.User> onComplete, Action<string> onError,bool useCurrentUserId)
        {
            Debug.Log("[AUTH MANAGER] RECEIVED LIST OF USERS");
            //firstly handling the scenario where no other users exists
            if (userList == null || userList.Count < 1)
            {  
                Debug.Log("[AUTH MANAGER] CREATED COMPLETELY NEW USER. ID " + FirebaseUser.UserId);
                // Id and FirebaseUserId are equal here; the later branch uses that equality to
                // recognise a main user.
                User newUser = new User 
                {
                    Id = FirebaseUser.UserId,
                    FirebaseUserId = FirebaseUser.UserId,
                };
                
                Debug.Log($"[AUTH MANAGER] InviteeUserType {inv.InviteeUserType}, inv.InviteeUserRole {inv.InviteeUserRole}. ID {FirebaseUser.UserId}");
                // The first profile records the inviting company, the inviter and the invited type
                // and role.
                newUser.AddNewProfile(newUser.Id, inv.InviterCompanyId, inv.InviterId, inv.InviteeUserType, inv.InviteeUserRole);

                newUser.AddOrUpdateDb(() =>
                {
                    User = newUser;
                    onComplete?.Invoke(newUser);
                    OnSuccess();
                }, (string error) =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                });

                return; 
            }

            //we checking if the profile with respected type and with set company id exists
            foreach(User user in userList)
            {
                // Only company and user type are compared; the invited role is not, so an existing
                // profile with another role is still reused.
                if(user.CompanyId.Equals(inv.InviterCompanyId) && user.UserType == inv.InviteeUserType)
                {
                    Debug.Log("[AUTH MANAGER] SUCH USER ALREADY EXISTS");
                    User = user;
                    onComplete?.Invoke(user);
                    OnSuccess();
                    return;
                }
            }
            //otherwise we create the new profile under the main user
            {
                foreach(User user in userList)
                {   
                    // A main user is the record whose Id equals its FirebaseUserId, as created in
                    // the first branch.
                    if(user.Id.Equals(user.FirebaseUserId))
                    {
                        Debug.Log("FOUND EXISTED MAIN USER");
                        // Copies the main user's personal details into the new profile.
                        // FirebaseUserId stays the main account's id, so both records belong to
                        // one login.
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
                            AvatarIcon = user.AvatarIcon
                        };

                        // When false, GenerateId gives the profile its own record key. When true,
                        // the profile keeps the current FirebaseUser uid as its Id.
                        if (!useCurrentUserId)
                        {
                            newUser.GenerateId();
                        }
                      
                        // The new profile entry is added to the main user's record and points at
                        // the new profile's Id.
                        user.AddNewProfile(newUser.Id,inv.InviterCompanyId,inv.InviterId,inv.InviteeUserType,inv.InviteeUserRole);

                        // The main record is saved first and the new profile second. If the second
                        // write fails, the main record already lists a profile that has no record
                        // of its own.
                        user.AddOrUpdateDb(() =>
                        {
                            newUser.AddOrUpdateDb(() =>
                            {
                                User = newUser;
                                onComplete?.Invoke(newUser);
                                OnSuccess();
                            }, (string error) =>
                            {
                                onError?.Invoke(error);
                                OnFailure(error);
                            });
                        }, (string error) =>
                        {
                            onError?.Invoke(error);
                            OnFailure(error);
                        });
                        return;
                    }
                }
                
            }

            // Reached only when records exist for the email but none matches the company and type
            // and none is a main user.
            onError?.Invoke("Could not create user from invitation");
            OnFailure("Could not create user from invitation");
        }
       
        /// <summary>
        /// Resolves the user for an invitation from a stored uid. With no uid, it creates a bare
        /// record keyed by the signed-in account's uid. Otherwise it loads the existing record for
        /// that uid.
        /// </summary>
        private void GetUserFromInvitation(string uid,Action<App.User> onComplete, Action<string> onError)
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
                }, (string error) =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                });
            }
            else
            {
                Debug.Log("[AUTH MANAGER] USED THE EXISTED USER. ID " + uid);
                User user = new User(uid);
                _sm.StartCoroutine(user.GetWithTask((User user) =>
                {
                    User = user;
                    onComplete?.Invoke(user);
                    OnSuccess();
                }, (string error) =>
                {
                    onError?.Invoke(error);
                    OnFailure(error);
                }, false, false, true, 3));
            }
        }
       
        #endregion

        /// <summary>
        /// Maps an AuthError to a short user-facing sentence. Related codes share a message:
        /// WrongPassword and UserNotFound both give "Incorrect email or password.", which does not
        /// reveal whether the account exists. Any code not listed falls to the generic default.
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

                    case AuthError.WrongPassword:
                    case AuthError.UserNotFound:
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

                    case AuthError.NetworkRequestFailed:
                    case AuthError.Failure:
                        return "Network error. Please check your internet connection.";

                    // Configuration-type errors are shown as a temporary outage rather than as
                    // something the user typed wrong.
                    case AuthError.InvalidApiKey:
                    case AuthError.AppNotAuthorized:
                    case AuthError.OperationNotAllowed:
                        return "Login is temporarily unavailable. Please contact support.";

                    default:
                        return "Authentication failed. Please try again.";
                }
        }

    }
}
