/*
 * Runs four asynchronous server operations: password sign-in, Steam-user sign-in, profile
 * retrieval and gamer creation. Each one is tracked by a stored callback, and a non-null callback
 * marks it as pending. An Async method stores the callback and resets its timer. It then sends the
 * request at once, or first connects to the server through a wrapper that either sends or reports
 * the connection failure. The matching Process method delivers the outcome and clears the
 * callback, while Update fails any operation pending longer than ten seconds. Start loads stored
 * gamers plus a guest for the guide. Successful Steam sign-ins and profile retrievals append and
 * persist a new local gamer.
 */
#region Using Statements
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework.Resources;
using Microsoft.Xna.Framework.Input.Touch;
using Microsoft.Xna.Framework.Net;
#endregion

namespace Microsoft.Xna.Framework.GamerServices
{
	internal class SignInScreen : DrawableGameComponent
	{
		/// <summary>
		/// One limit shared by all four operations; Update compares with strictly greater, so an
		/// operation fails on the first frame its accumulated time exceeds ten seconds.
		/// </summary>
		private static readonly TimeSpan signInTimeout = TimeSpan.FromSeconds(10);
		/// <summary>
		/// SHA-384 hash of a fixed string, assigned as Code to every gamer built from a successful
		/// Steam sign-in or profile retrieval.
		/// </summary>
		static readonly byte[] testCode = GetPassHash("test");

		/// <summary>
		/// Reset to zero when SignInAsync starts (and by Start), then advanced by Update only while
		/// the callback below is set.
		/// </summary>
		TimeSpan ellapsedSinceSignInStart;
		/// <summary>
		/// The callback doubles as the pending flag: set by SignInAsync, cleared after
		/// ProcessSignInResponse invokes it.
		/// </summary>
		NetOperationCallback<SignInReturnValues> signInCallback;
		bool IsSigningInToServer => signInCallback != null;

		TimeSpan ellapsedSinceCreateGamerStart;
		NetOperationCallback<byte[]> createGamerCallback;
		bool IsCreatingNewGamer => createGamerCallback != null;

		/// <summary>
		/// Profile retrieval timer and callback; unlike the others, this callback is cleared before
		/// it is invoked, in CallRequestProfileCallback.
		/// </summary>
		TimeSpan ellapsedSinceRetrieveProfileStart;
		NetOperationCallback<RetriveProfileReturnValues> retrieveProfileCallback;
		bool IsRetrievingProfile => retrieveProfileCallback != null;

		TimeSpan ellapsedSinceSignInSteamUserStart;
		NetOperationCallback<SignInSteamUserReturnValues> signInSteamUserCallback;
		bool IsSigningInSteamUser => signInSteamUserCallback != null;

		/// <summary>
		/// Null until Start fills it; SignInAsync and RetrieveProfileAsync dereference it, so Start
		/// must run before either.
		/// </summary>
		internal List<SignedInGamer> LocallyStoredGamers;
		/// <summary>
		/// Set by SignInAsync from the stored list or built from a successful Steam or profile
		/// response; the string-based SignInAsync writes its SignInOptions, so it must already be
		/// non-null there.
		/// </summary>
		internal SignedInGamer GamerSigningIn;

		public SignInScreen(Game game) : base(game)
		{
			// Each construction overwrites the static Instance, so it refers to the most recently
			// created screen.
			Instance = this;
		}

		internal static SignInScreen Instance { get; private set; }

		/// <summary>
		/// UTF-8 encodes the string and hashes it with SHA-384, giving 48 bytes; a null string
		/// makes GetBytes throw ArgumentNullException.
		/// </summary>
		internal static byte[] GetPassHash(string pass)
		{
			var stringbytes = Encoding.UTF8.GetBytes(pass);
			using(HashAlgorithm hashAlgorithm = SHA384.Create())
				return hashAlgorithm.ComputeHash(stringbytes);
		}

		#region Common
		/// <summary>
		/// Returns early when no sign-in is pending, so a server reply that arrives after a timeout
		/// or Stop is dropped. Otherwise it passes the server's success flag and failure message to
		/// the callback and then ends the pending state.
		/// </summary>
		internal void ProcessSignInResponse(GamerLogonResponseMessage response, bool failedToConnect = false)
		{
			if(!IsSigningInToServer)
				return;

			var r = new SignInReturnValues(response.Gamertag, response.Email, response.GamerData, response.IsAllowedToPlayOnlineGames, response.Message, response.LanguageCode);
			r.FailedToConnectToServer = failedToConnect;
			// A non-empty server message is shown as a notification whether the sign-in succeeded
			// or not.
			if(!string.IsNullOrEmpty(response.Message))
				Guide.Notify(NotificationPosition.BottomCenter, response.Message);
			signInCallback(new NetOperationResult<SignInReturnValues>(response.Success, response.NonSuccessMessage, r));
			signInCallback = null;
		}

		/// <summary>
		/// Decides the outcome in priority order: connection failure, unknown Steam user, logon
		/// reply present (failed or succeeded), and otherwise a generic failure.
		/// </summary>
		internal void ProcessSignInSteamUserResponse(LoginSteamUserResponse response, bool failedToConnect = false)
		{
			if(!IsSigningInSteamUser)
				return;

			LoginSteamUserResult result = response.Result;
			string message = null;
			var retVal = new SignInSteamUserReturnValues();

			// A connection failure overrides whatever the response holds; the wrapper and the
			// timeout path both pass an empty response with Failed.
			if(failedToConnect)
			{
				result = LoginSteamUserResult.Failed;
				message = Strings.GuideMessage_FailedToConnect;
			}
			else if(response.Result == LoginSteamUserResult.UnknownSteamUser)
			{
				result = response.Result;
				message = Strings.GuideMessage_FailedToSignIn;
			}
			else if(response.LogonResponseMessage != null)
			{
				var logonResponse = response.LogonResponseMessage;

				// If logon succeeded but Result is neither Success nor UnknownSteamUser, result
				// keeps that value, the message stays null and no gamer is stored.
				if(!logonResponse.Success)
				{
					result = LoginSteamUserResult.Failed;
					message = logonResponse.NonSuccessMessage;
				}
				else if(response.Result == LoginSteamUserResult.Success)
				{
					retVal.SignInReturnValues = new SignInReturnValues(logonResponse.Gamertag, logonResponse.Email, logonResponse.GamerData, logonResponse.IsAllowedToPlayOnlineGames, logonResponse.Message, logonResponse.LanguageCode);

					GamerSigningIn = new SignedInGamer()
					{
						DisplayName = logonResponse.Gamertag,
						Gamertag = logonResponse.Gamertag,
						Email = logonResponse.Email,
						Code = testCode,
						SavePassword = true,
						SignInAutomatically = false,
						GamerData = response.LogonResponseMessage.GamerData
					};
					// Appended to the in-memory list and persisted; Add does not look for an
					// existing entry with the same gamertag.
					LocallyStoredGamers.Add(GamerSigningIn);
					GamersLocalStorage.TryAddOrUpdateStoredGamer(GamerSigningIn);
				}
			}
			else
			{
				result = LoginSteamUserResult.Failed;
				message = Strings.GuideMessage_FailedToSignIn;
			}

			retVal.LoginSteamUserResult = result;
			// Reported as success only when the final result is Success.
			signInSteamUserCallback(new NetOperationResult<SignInSteamUserReturnValues>(result == LoginSteamUserResult.Success, message, retVal));
			signInSteamUserCallback = null;
		}

		/// <summary>
		/// Finds the stored gamer by exact, case-sensitive gamertag and throws if none matches.
		/// When offline, it reports failure with FailedToConnectToServer at once and never sets the
		/// pending callback.
		/// </summary>
		internal void SignInAsync(StoredGamer gamer, string pass, string langCode, SignInOptions options, NetOperationCallback<SignInReturnValues> callback)
		{
			GamerSigningIn = LocallyStoredGamers.Find(g => g.Gamertag == gamer.Gamertag);
			if(GamerSigningIn == null)
				throw new InvalidOperationException(string.Format("{0} not found", gamer.Gamertag));

			var hash = GetPassHash(pass);
			// With SavePassword set, the stored Code is kept as is; the fresh hash is still what
			// goes to the server.
			if(!GamerSigningIn.SavePassword)
				GamerSigningIn.Code = hash;
			if(Guide.SimulateOffline || !FalconUDP.FalconPeer.GetIsNetworkAvaliable())
			{
				var r = new SignInReturnValues(gamer.Gamertag, string.Empty, GamerSigningIn.GamerData, false, null, null);
				r.FailedToConnectToServer = true;
				callback(new NetOperationResult<SignInReturnValues>(false, Strings.NetworkDown, r));
				return;
			}
			SignInAsync(gamer.Gamertag, hash, langCode, options, callback);
		}

		/// <summary>
		/// The callback is stored before the duplicate check because ProcessSignInResponse ignores
		/// calls when nothing is pending; without it the AlreadySignedIn failure would never reach
		/// the caller.
		/// </summary>
		internal void SignInAsync(string gamertag, byte[] hash, string langCode, SignInOptions options, NetOperationCallback<SignInReturnValues> callback)
		{
			signInCallback = callback;
			ellapsedSinceSignInStart = TimeSpan.Zero;
			GamerSigningIn.SignInOptions = options;

			foreach(var g in Gamer.SignedInGamers)
			{
				// Matching is case-insensitive here, so "Bob" is rejected when "bob" is already
				// signed in.
				if(string.Compare(gamertag, g.Gamertag, StringComparison.OrdinalIgnoreCase) == 0)
				{
					ProcessSignInResponse(new GamerLogonResponseMessage(NetworkSession.gameVersion) { Success = false, NonSuccessMessage = Strings.AlreadySignedIn });
					return;
				}
			}

			if(NetworkSession.IsConnectedToServer)
			{
				NetworkSession.SendLogonMessage(gamertag, hash, langCode);
			}
			else
			{
				// The wrapper re-checks the pending flag because a timeout may have cleared the
				// callback while the connection was being made; a failed connect reports
				// failedToConnect as true.
				NetOperationCallback<object> signInCallbackWrapper = (NetOperationResult<object> result) =>
					{
						if(!IsSigningInToServer)
							return;

						if(result.Success)
							NetworkSession.SendLogonMessage(gamertag, hash, langCode);
						else
							ProcessSignInResponse(new GamerLogonResponseMessage(NetworkSession.gameVersion) { Success = false, NonSuccessMessage = result.NonSuccessMessage }, true);
					};
				NetworkSession.ConnectToServerAsync(signInCallbackWrapper);
			}
		}

		/// <summary>
		/// Same connect-then-send pattern as the password sign-in, but with no local lookup and no
		/// check against already signed-in gamers.
		/// </summary>
		internal void SignInSteamUserAsync(ulong steamId, string langCode, NetOperationCallback<SignInSteamUserReturnValues> callback)
		{
			signInSteamUserCallback = callback;
			ellapsedSinceSignInSteamUserStart = TimeSpan.Zero;

			if(NetworkSession.IsConnectedToServer)
			{
				NetworkSession.SendLoginSteamUserMessage(steamId, langCode);
			}
			else
			{
				NetOperationCallback<object> loginSteamUserCallbackWrapper = (NetOperationResult<object> result) =>
					{
						if(!IsSigningInSteamUser)
							return;

						if(result.Success)
							NetworkSession.SendLoginSteamUserMessage(steamId, langCode);
						else
						{
							var res = new LoginSteamUserResponse();
							res.Result = LoginSteamUserResult.Failed;
							ProcessSignInSteamUserResponse(res, true);
						}
					};
				NetworkSession.ConnectToServerAsync(loginSteamUserCallbackWrapper);
			}
		}

		/// <summary>
		/// Takes and clears the callback before invoking it, so a new retrieval started from inside
		/// the callback keeps its own callback. A null response (duplicate, connect failure,
		/// timeout) yields default return values with the given success and message.
		/// </summary>
		void CallRequestProfileCallback(bool success, string nonSuccessMessage, RequestProfileResponse response)
		{
			var requestProfileCallback = retrieveProfileCallback;
			retrieveProfileCallback = null;

			var retVal = new RetriveProfileReturnValues();
			if(response != null)
			{
				retVal.RequestProfileResult = response.Result;

				if(response.LogonResponseMessage != null)
				{
					// A failed logon reply overrides the caller's success, so a server response
					// passed in with true can still report failure. A missing logon reply leaves
					// success as passed.
					if(!response.LogonResponseMessage.Success)
					{
						success = false;
						nonSuccessMessage = response.LogonResponseMessage.NonSuccessMessage;
					}
					else
					{
						var logonResponse = response.LogonResponseMessage;

						retVal.SignReturnValues = new SignInReturnValues(
						logonResponse.Gamertag,
						logonResponse.Email,
						logonResponse.GamerData,
						logonResponse.IsAllowedToPlayOnlineGames,
						logonResponse.Message,
						logonResponse.LanguageCode);

						GamerSigningIn = new SignedInGamer()
						{
							DisplayName = logonResponse.Gamertag,
							Gamertag = logonResponse.Gamertag,
							Email = logonResponse.Email,
							Code = testCode,
							SavePassword = true,
							SignInAutomatically = false,
							GamerData = logonResponse.GamerData
						};
						LocallyStoredGamers.Add(GamerSigningIn);
						GamersLocalStorage.TryAddOrUpdateStoredGamer(GamerSigningIn);
					}
				}
			}

			requestProfileCallback(new NetOperationResult<RetriveProfileReturnValues>(success, nonSuccessMessage, retVal));
		}

		/// <summary>
		/// Passes success as true; the outcome then rests on the logon reply inside the response.
		/// </summary>
		internal void ProcessRequestProfileResponse(RequestProfileResponse response)
		{
			if(!IsRetrievingProfile)
				return;

			CallRequestProfileCallback(true, null, response);
		}

		/// <summary>
		/// Rejects gamertags already held locally, ignoring case, before hashing or contacting the
		/// server. Because Start adds the guest entry, the guest gamertag is always rejected here.
		/// </summary>
		internal void RetrieveProfileAsync(string gamertag, string pass, string langCode, NetOperationCallback<RetriveProfileReturnValues> callback)
		{
			retrieveProfileCallback = callback;
			ellapsedSinceRetrieveProfileStart = TimeSpan.Zero;

			foreach(var g in LocallyStoredGamers)
			{
				if(string.Compare(gamertag, g.Gamertag, StringComparison.OrdinalIgnoreCase) == 0)
				{
					CallRequestProfileCallback(false, Strings.AlreadyHaveProfile, null);
					return;
				}
			}

			var hash = GetPassHash(pass);

			if(NetworkSession.IsConnectedToServer)
			{
				NetworkSession.SendRequestProfile(gamertag, hash, langCode);
			}
			else
			{
				NetOperationCallback<object> retrieveProfileCallbackWrapper = (NetOperationResult<object> result) =>
					{
						if(!IsRetrievingProfile)
							return;

						if(result.Success)
							NetworkSession.SendRequestProfile(gamertag, hash, langCode);
						else
							CallRequestProfileCallback(false, result.NonSuccessMessage, null);
					};
				NetworkSession.ConnectToServerAsync(retrieveProfileCallbackWrapper);
			}
		}

		/// <summary>
		/// Delivers the server's success flag, message and Code bytes, then clears the callback;
		/// ignored when no creation is pending.
		/// </summary>
		internal void ProcessCreateGamerResponse(CreateGamerResponse response)
		{
			if(!IsCreatingNewGamer)
				return;

			createGamerCallback(new NetOperationResult<byte[]>(response.Success, response.NonSuccessMessage, response.Code));
			createGamerCallback = null;
		}

		internal void CreateNewGamerAsync(string gamertag, string email, string pass, bool savePassword, bool signInAutomatically, ulong? steamId, byte[] gamerData, NetOperationCallback<byte[]> callback)
		{
			createGamerCallback = callback;
			ellapsedSinceCreateGamerStart = TimeSpan.Zero;

			var hash = GetPassHash(pass);

			if(NetworkSession.IsConnectedToServer)
			{
				NetworkSession.SendCreateNewGamer(gamertag, email, hash, steamId, gamerData);
			}
			else
			{
				NetOperationCallback<object> createCallbackWrapper = (NetOperationResult<object> result) =>
					{
						if(!IsCreatingNewGamer)
							return;

						if(result.Success)
							NetworkSession.SendCreateNewGamer(gamertag, email, hash, steamId, gamerData);
						else
							ProcessCreateGamerResponse(new CreateGamerResponse() { Success = false, NonSuccessMessage = result.NonSuccessMessage });
					};
				NetworkSession.ConnectToServerAsync(createCallbackWrapper);
			}
		}

		/// <summary>
		/// Clears only the sign-in and create-gamer callbacks; a pending profile retrieval or Steam
		/// sign-in keeps its callback and can still be answered through its Process method.
		/// </summary>
		internal void Stop(bool selectGamerFormClosed = false)
		{
			signInCallback = null;
			createGamerCallback = null;

			Visible = false;
			Enabled = false;
		}

		/// <summary>
		/// Reloads the gamer list from storage on every call, falling back to an empty list. The
		/// guest is appended last, so it is always the final entry handed to the guide delegate.
		/// </summary>
		internal void Start()
		{
			Visible = true;
			Enabled = true;
			ellapsedSinceSignInStart = TimeSpan.Zero;

			if(!GamersLocalStorage.TryReadGamersFromFile(out LocallyStoredGamers))
				LocallyStoredGamers = new List<SignedInGamer>();

			var guestPlayer = new SignedInGamer { Gamertag = Guide.GuestGamerTag, DisplayName = Guide.GuestGamerTag, IsGuest = true };
			LocallyStoredGamers.Add(guestPlayer);

			var gamers = new List<StoredGamer>();
			foreach(var g in LocallyStoredGamers)
				gamers.Add(new StoredGamer()
				{
					Gamertag = g.Gamertag,
					Data = g.GamerData
				});

			Guide.ShowSignInFuncDelegate(gamers);
		}

		/// <summary>
		/// Adds frame time to each pending operation and reports "timed-out" through that
		/// operation's normal completion path. At 60 frames per second this happens after about 600
		/// frames.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			base.Update(gameTime);

			if(IsSigningInToServer)
			{
				ellapsedSinceSignInStart += gameTime.ElapsedGameTime;
				if(ellapsedSinceSignInStart > signInTimeout)
					ProcessSignInResponse(new GamerLogonResponseMessage(NetworkSession.gameVersion) { Success = false, NonSuccessMessage = "timed-out" }, true);
			}

			if(IsCreatingNewGamer)
			{
				ellapsedSinceCreateGamerStart += gameTime.ElapsedGameTime;
				if(ellapsedSinceCreateGamerStart > signInTimeout)
					ProcessCreateGamerResponse(new CreateGamerResponse() { Success = false, NonSuccessMessage = "timed-out" });
			}

			if(IsRetrievingProfile)
			{
				ellapsedSinceRetrieveProfileStart += gameTime.ElapsedGameTime;
				if(ellapsedSinceRetrieveProfileStart > signInTimeout)
					CallRequestProfileCallback(false, "timed-out", null);
			}

			if(IsSigningInSteamUser)
			{
				ellapsedSinceSignInSteamUserStart += gameTime.ElapsedGameTime;
				if(ellapsedSinceSignInSteamUserStart > signInTimeout)
				{
					var timeout = new LoginSteamUserResponse();
					timeout.Result = LoginSteamUserResult.Failed;
					ProcessSignInSteamUserResponse(timeout, true);
				}
			}
		}

		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);
		}
		#endregion
	}
}
