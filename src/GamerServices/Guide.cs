/*
 * Static front end for gamer sign-in and user messages. Initialise must run first: it adds a
 * hidden, disabled SignInScreen to the game's components and watches Game.Exiting. ShowSignIn then
 * starts that screen, and SignInGamer, CreateGamer, RetrieveProfile and TrySignInSteamUser require
 * it to be visible before handing work to its async operations. Replies from the three sign-in
 * paths meet in ProcessSignInReturnValues, which reads the screen's GamerSigningIn and reports
 * through the shared signInCallback that the most recent entry point stored. Notify and
 * ShowMessage pass text to host delegates set by HookUpUICallbacks and go silent once the game is
 * exiting.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Net;
using Velrovia.IO;
using Microsoft.Xna.Framework.Resources;




namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>
    /// Notification location.
    /// </summary>
    public enum NotificationPosition
    {
        TopLeft,
        TopRight,
        TopCenter,
        BottomLeft,
        BottomRight,
        BottomCenter,
        CenterRight,
        CenterLeft,
    }

    public static class Guide
    {

        /// <summary>
        /// Set once by Initialise. A second Initialise throws, and CheckInitialised rejects calls
        /// made before it.
        /// </summary>
        static bool isInitialised;
        /// <summary>
        /// Created by Initialise and null until then, which is why IsVisible reports false before
        /// initialisation.
        /// </summary>
        static SignInScreen signInScreen;
        /// <summary>
        /// Set by the game's Exiting event and never cleared; from then on Notify and ShowMessage
        /// drop their messages.
        /// </summary>
        static bool isExiting;

        /// <summary>
        /// Shared by every sign-in flow. SignInGamer and RetrieveProfile overwrite it,
        /// TrySignInSteamUser clears it, and ProcessSignInReturnValues invokes whatever was stored
        /// last, so overlapping sign-ins report to the later caller.
        /// </summary>
        static Action<SignInResult, string> signInCallback;
        static readonly StringBuilder stringBuilder = new StringBuilder(1024);

        /// <summary>
        /// Both delegates come from HookUpUICallbacks; while they are null, Notify and ShowMessage
        /// do nothing.
        /// </summary>
        static NotifyDelegate notifyDelegate;
        static MessageDelegate messageDelegate;
        internal static ShowSignInFunc ShowSignInFuncDelegate;

        internal static GameWindow Window { get; private set; }
        internal static bool IsExiting
        {
            get { return isExiting; }
        }
        internal static Game Game { get; private set; }

        internal static readonly string GuestGamerTag = "Guest";

        public static bool IsScreenSaverEnabled { get; set; }

        public static bool IsTrialMode
        {
            get
            {
                // Reports the simulated flag, so trial mode follows SimulateTrialMode exactly.
                return SimulateTrialMode;
            }
        }

        public static bool IsVisible
        {
            get { return signInScreen != null && signInScreen.Visible; }
        }

        public static bool SimulateTrialMode { get; set; }

        public static bool SimulateOffline { get; set; }

        static void CheckInitialised()
        {
            if (!isInitialised)
                throw new InvalidOperationException(
                    "The Gamer Services functionality must be initialized before you call this method.");
        }

        static void OnGameExiting(object sender, EventArgs e)
        {
            isExiting = true;
        }

        internal static void Initialise(Game game)
        {
            // Guards against a second registration, which would add another SignInScreen and a
            // second Exiting handler.
            if (isInitialised)
                throw new InvalidOperationException("already initalized");

            signInScreen = new SignInScreen(game);
            // The screen is registered hidden and disabled, and it stays that way until ShowSignIn
            // calls its Start.
            signInScreen.Visible = false;
            signInScreen.Enabled = false;
            game.Components.Add(signInScreen);


            game.Exiting += OnGameExiting;

            Game = game;
            Window = game.Window;

            isInitialised = true;
        }



        public static void Notify(NotificationPosition pos, string txt)
        {
            if (isExiting)
                return;

            if (notifyDelegate != null)
                notifyDelegate(pos, txt);
        }

        internal static void ShowMessage(MessageBoxIcon icon, string caption, string msg)
        {

            if (isExiting)
                return;

            if (messageDelegate != null)
                messageDelegate(icon, caption, msg);

        }

        // specified paneCount must be one
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            // This check comes before the visibility and initialisation checks, so a wrong count
            // fails with ArgumentException even before Initialise.
            if (paneCount != 1)
                throw new ArgumentException("paneCount can only be 1");

            if (IsVisible)
                throw new GuideAlreadyVisibleException();

            // Runs after the IsVisible check, which cannot throw before Initialise because
            // IsVisible is false while signInScreen is null.
            CheckInitialised();

            signInScreen.Start();
        }



        /// <summary>
        /// Signs out the gamer.
        /// </summary>
        /// <param name="gamer">The gamer to sign out.</param>
        public static void SignOut(SignedInGamer gamer)
        {
            // Clearing the flag and persisting the record means the stored gamer no longer carries
            // SignInAutomatically after signing out. Gamers without the flag are removed without
            // touching storage.
            if (gamer.SignInAutomatically)
            {
                gamer.SignInAutomatically = false;
                GamersLocalStorage.TryAddOrUpdateStoredGamer(gamer);
            }

            SignedInGamer.RemoveSignedInGamer(gamer);
        }

        public static void Update( GameTime gt )
        {
        }

        public static void HookUpUICallbacks(NotifyDelegate notificationCallback, MessageDelegate messageCallback, ShowSignInFunc showSignInFunc)
        {
            notifyDelegate = notificationCallback;
            messageDelegate = messageCallback;
            ShowSignInFuncDelegate = showSignInFunc;
        }

        public static bool GetIsGuestGamertag(string gamertag)
        {
            // The comparison is ordinal, so the match is exact and case-sensitive: "guest" returns
            // false.
            return string.CompareOrdinal(gamertag, Guide.GuestGamerTag) == 0;
        }

        /// <summary>
        /// Turns a server sign-in reply into one of three outcomes for signInScreen.GamerSigningIn.
        /// Success adds the gamer with the server's online permission, data and email. A reply
        /// flagged FailedToConnectToServer adds the gamer as offline-only after a notification.
        /// Anything else shows an error. Each outcome reports SignedInOnline, SignedInLocally or
        /// Failed to signInCallback if one is set.
        /// </summary>
        static void ProcessSignInReturnValues(NetOperationResult<SignInReturnValues> result)
        {
            if (result.Success)
            {
                signInScreen.GamerSigningIn.IsSignedInToLive = result.ReturnValue.IsAllowedToPlayOnline;// local offline users are not allowed on-line.
                signInScreen.GamerSigningIn.GamerData = result.ReturnValue.GamerData;
                signInScreen.GamerSigningIn.Email = result.ReturnValue.Email;
                SignedInGamer.AddSignedInGamer(signInScreen.GamerSigningIn);
                // Cleared after adding, so the screen no longer holds the gamer that just finished
                // signing in.
                signInScreen.GamerSigningIn = null;

                if (signInCallback != null)
                    signInCallback(SignInResult.SignedInOnline, null);
            }
            else
            {
                //Sign in success but auth server did not respond.
                if (result.ReturnValue != null && result.ReturnValue.FailedToConnectToServer)
                {
                    Notify(NotificationPosition.BottomCenter, "Failed to connect, offline only.");
                    signInScreen.GamerSigningIn.IsSignedInToLive = false;
                    SignedInGamer.AddSignedInGamer(signInScreen.GamerSigningIn);

                    if (signInCallback != null)
                        signInCallback(SignInResult.SignedInLocally, null );
                }
                else
                {
                    // The server's NonSuccessMessage is both shown to the user and passed on to
                    // the callback.
                    ShowMessage(MessageBoxIcon.Error, Strings.GuideMessage_FailedToSignIn, result.NonSuccessMessage);

                    //note: dont call 'signin->stop()' - this would cause a deadlock if it was called from within signin-thread
                    if (signInCallback != null)
                        signInCallback(SignInResult.Failed, result.NonSuccessMessage);
                }
            }
        }

        /// <summary>
        /// Requires ShowSignIn first. The guest gamertag is signed in on the spot without the
        /// server, and the method returns. Every other gamertag is logged and handed to the
        /// screen's async sign-in, whose reply goes through ProcessSignInReturnValues.
        /// </summary>
        public static void SignInGamer(StoredGamer gamer, string pass, string langCode, Action<SignInResult, string> callback = null, SignInOptions options = SignInOptions.None)
        {
            if (!signInScreen.Visible)
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");

            signInCallback = callback;


            // doesnt need the server to log in...
            if (string.CompareOrdinal(gamer.Gamertag, Guide.GuestGamerTag) == 0)
            {
                SignedInGamer signedInGamer = new SignedInGamer();
                signedInGamer.IsGuest = true;
                signedInGamer.Gamertag = Guide.GuestGamerTag;
                signedInGamer.DisplayName = Guide.GuestGamerTag;
                // A guest's online status copies SignedInGamer.IsAnyGamerSignedInToLive, and the
                // callback result follows it: online gives SignedInOnline, otherwise
                // SignedInLocally.
                signedInGamer.IsSignedInToLive = SignedInGamer.IsAnyGamerSignedInToLive;

                SignedInGamer.AddSignedInGamer(signedInGamer);

                if (callback != null)
                    callback(signedInGamer.IsSignedInToLive ? SignInResult.SignedInOnline : SignInResult.SignedInLocally, null);

                return;
            }

            var sb = Logger.AcquireStringBuilder();
            sb.Append("Gamer: ").Append(gamer.Gamertag);
            Logger.Log(LogCategory.User, "Guide.SignInGamer()", sb);

            signInScreen.SignInAsync(gamer, pass, langCode, options, (NetOperationResult<SignInReturnValues> result) =>
            {
                ProcessSignInReturnValues(result);
            } );
        }

        public static void EditGamer(string gamertagOld, string gamertagNew, string email, Action<bool, string> callback)
        {
            // Forwards straight to NetworkSession, without the visibility check the other account
            // calls make.
            NetworkSession.SendEditGamer(gamertagOld, gamertagNew, email, callback);
        }

        /// <summary>
        /// Requires ShowSignIn first. On failure the error is shown and the callback gets null plus
        /// the message. On success the new gamer is stored locally, with Code set to the bytes the
        /// server returned, but it is not signed in.
        /// </summary>
        public static void CreateGamer(string gamertag, string email, string pass, bool savePassword, bool signInAutomatically, ulong? steamId, byte[] gamerData, Action<StoredGamer, string> callback)
        {
            if (!signInScreen.Visible)
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");

            signInScreen.CreateNewGamerAsync(gamertag, email, pass, savePassword, signInAutomatically, steamId, gamerData, delegate(NetOperationResult<byte[]> result)
            {
                if (!result.Success)
                {

                    ShowMessage(MessageBoxIcon.Error, Strings.FailedToCreate, result.NonSuccessMessage);
                    if (callback != null)
                        callback(null, result.NonSuccessMessage);

                    return;
                }

                // create the gamerdata
                SignedInGamer storedGamer = new SignedInGamer
                {
                    DisplayName = gamertag,
                    Gamertag = gamertag,
                    Email = email,
                    Code = result.ReturnValue,
                    SavePassword = savePassword,
                    SignInAutomatically = signInAutomatically,
                    GamerData = gamerData
                };

                // The gamer is persisted and added to the screen's local list. The caller receives
                // a StoredGamer holding only the gamertag and data.
                GamersLocalStorage.TryAddOrUpdateStoredGamer(storedGamer);
                signInScreen.LocallyStoredGamers.Add(storedGamer);


                if (callback != null)
                    callback(new StoredGamer{ Gamertag = gamertag, Data = gamerData}, result.NonSuccessMessage);
            });
        }

        /// <summary>
        /// Requires ShowSignIn first. The profile outcome always goes to requestProfileCallback.
        /// onSuccessSignInCallback is stored as signInCallback and is only reached if the reply
        /// also carries sign-in values.
        /// </summary>
        public static void RetrieveProfile(string gamertag, string pass, string langCode, Action<RequestProfileResult, string> requestProfileCallback, Action<SignInResult, string> onSuccessSignInCallback)
        {
            if (!signInScreen.Visible)
            {
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");
            }

            signInCallback = onSuccessSignInCallback;

            signInScreen.RetrieveProfileAsync(gamertag, pass, langCode, (NetOperationResult<RetriveProfileReturnValues> result) =>
            {
                if (result.Success == false)
                {
                    // Any failed operation is reported as OtherFailure, and no sign-in is
                    // attempted.
                    requestProfileCallback(RequestProfileResult.OtherFailure, result.NonSuccessMessage);
                    return;
                }

                requestProfileCallback(result.ReturnValue.RequestProfileResult, null);
                // The profile result is reported first. Sign-in continues only if the reply
                // carried sign-in values, and it then reports through the callback stored above.
                if(result.ReturnValue.SignReturnValues != null)
                {
                    ProcessSignInReturnValues(new NetOperationResult<SignInReturnValues>(result.Success, result.NonSuccessMessage, result.ReturnValue.SignReturnValues));
                }
            });

        }









        public static void StopSignIn()
        {
            // Stops only while the screen is enabled; otherwise the call does nothing.
            if (signInScreen.Enabled)
                signInScreen.Stop();

        }

        public static bool PersistGamers()
        {
            // Writes are grouped between BeginBulkUpdate and EndBulkUpdate. Guests are skipped,
            // and the return value is EndBulkUpdate's result.
            GamersLocalStorage.BeginBulkUpdate();

            foreach (SignedInGamer gamer in Gamer.SignedInGamers)
            {

                if (!gamer.IsGuest)
                    GamersLocalStorage.TryAddOrUpdateStoredGamer(gamer);
            }

            return GamersLocalStorage.EndBulkUpdate();
        }

        public static List<byte[]> ReadGamerData()
        {
            var retVal = new List<byte[]>();
            List<SignedInGamer> stored;

            // If the stored gamers cannot be read, an empty list comes back. Gamers whose
            // GamerData is null are skipped.
            if (GamersLocalStorage.TryReadGamersFromFile(out stored))
            {
                foreach (SignedInGamer g in stored)
                {
                    if (g.GamerData != null)
                        retVal.Add(g.GamerData);
                }

            }

            return retVal;

        }

        public static void TrySignInSteamUser(ulong steamId, string langCode, Action<LoginSteamUserResult, string> callback)
        {
            if (!signInScreen.Visible)
                throw new InvalidOperationException("Sign-in not visible - call ShowSignIn() first");

            var sb = Logger.AcquireStringBuilder();
            sb.Append( "SteamID: " ).Append(steamId);
            Logger.Log(LogCategory.User, "Guide.TrySignInSteamUser()", sb);

            // Cleared so that a successful Steam sign-in does not report to a callback left by an
            // earlier SignInGamer or RetrieveProfile. Results reach the caller only through
            // callback.
            signInCallback = null;

            signInScreen.SignInSteamUserAsync(steamId, langCode, (NetOperationResult<SignInSteamUserReturnValues> result) =>
            {
                // The caller always hears the Steam login result first. Only on success is the
                // payload rewrapped as a successful sign-in result and processed.
                callback(result.ReturnValue.LoginSteamUserResult, result.NonSuccessMessage);

                if (result.Success)
                    ProcessSignInReturnValues(new NetOperationResult<SignInReturnValues>(true, result.NonSuccessMessage, result.ReturnValue.SignInReturnValues));
            } );

        }
    }
}
