/*
 * Runs a client for an ad server. Initialize stores the app key and, on a thread-pool thread,
 * builds a WombatState snapshot of the device and sends a session request. Ad requests made before
 * the session reply are queued, and the reply either replays them or fails each one. Both replies
 * are read as lines of "key:value". The session id and the pending queue are shared between
 * threads and guarded by one lock.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Globalization; 
using System.Text;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Provider;
using Android.Net;
using System.IO;
using System.Collections.Generic;
using Java.Util;

namespace Wombat
{ 
    

    /// <summary>
    /// Only Advertising is ever assigned below, and only in that mode does a session reply release
    /// queued ad requests.
    /// </summary>
    public enum AdWombatMode {
        SessionTracking,
        Advertising
    }

    /// <summary>
    /// PlatformType enumerates the platforms supported by the WombatLib.
    /// </summary>
    public enum PlatformType
    {
        /// <summary>
        /// Represents the Windows Phone 7 platform.
        /// </summary>
        WindowsPhone7,

        /// <summary>
        /// Represents the Windows Phone 7 Emulator platform.
        /// </summary>
        WindowsPhone7Emulator,

        /// <summary>
        /// Represents the Windows 8 platform.
        /// </summary>
        Windows8,

        /// <summary>
        /// Represents the Windows 8 Emulator platform.
        /// </summary>
        Windows8Emulator,

        /// <summary>
        /// Represents the Android platform.
        /// </summary>
        AndroidAmazon,

        /// <summary>
        /// Represents the Android platform.
        /// </summary>
        AndroidGooglePlay
    }
	
	/// <summary>
	/// Holds the values sent with the session request. SetupState builds it once per
	/// initialization, from Android settings, the package manager and the default locale.
	/// </summary>
	public sealed class WombatState {
		public static int CUR_VERSION = 1; 

		public int Version = CUR_VERSION;
        public string UserId;
        public PlatformType Platform;
        public string AppVersion;
        public string Region;
		
		/// <summary>
		/// Falls back to a 32-character id drawn from the 36-character alphabet when the Android ID
		/// read throws or is blank. Nothing here stores that id, so each construction draws a new
		/// one.
		/// </summary>
		public WombatState() {
			System.Random random = new System.Random(); 
			string deviceId = null; 
			try {
			    deviceId = Android.Provider.Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Android.Provider.Settings.Secure.AndroidId);
			}
			catch{}
			if (deviceId == null || deviceId.Trim().Length == 0) {
				deviceId = "";
				string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
				for(int i = 0; i<32; i++) {
					deviceId += chars[random.Next(chars.Length)];
				}
			} 
			UserId = deviceId;
			
			PackageInfo info = Android.App.Application.Context.PackageManager.GetPackageInfo(Android.App.Application.Context.PackageName, 0);
			// For example, VersionName "1.2" and VersionCode 5 give "1.2-5".
			AppVersion = info.VersionName + "-" + info.VersionCode;
			
			string region = "en-US"; 
			try {
			    // The ISO3 codes put the country first, so a US English locale gives "USA-eng".
			    // The "en-US" form is kept only when this line throws.
			    region = Java.Util.Locale.Default.ISO3Country + "-" + Java.Util.Locale.Default.ISO3Language;
			}
			catch{}
			
			Region = region; 
			Platform = PlatformType.AndroidAmazon;
		}
	}
	
	
	
	/// <summary>
	/// These numbers are what the "type:" line of an ad reply is cast to. The cast does not check
	/// the range, so an unlisted number ends in the fallback branch.
	/// </summary>
	internal enum ResponseType {
		Unknown = 0,
		Fallback = 1,
		AdsHidden = 2,
		StandardWPBanner = 3,
		FallbackToStandardWPBanner = 4
	}
	
	/// <summary>
	/// Sent to the server as its integer value in the "type" query parameter.
	/// </summary>
	public enum WombatAdType {
		Unknown = 0,
		Regular480x80 = 1,
	    Incentivized480x80 = 2,
	    TopLeftCorner200x200 = 3,
	    TopRightCorner200x200 = 4,
		BottomLeftCorner200x200 = 5,
		BottomRightCorner200x200 = 6,
		Button250x80 = 7,    
	    Web728x90 = 8,
	    Web500x130 = 9,
	    Web300x250 = 10,
	    Web292x60 = 11,
		Web250x250 = 12,
  	    Web250x125 = 13,
 	    Web160x600 = 14,
	    AnimatedCorner200x200 = 15,
		Win8SmallFlag180x240 = 16,
		Win8LargeFlag210x280 = 17,
		Web300x600 = 18,
		Web600x90 = 19
	}
	
	public static class WombatLib {
		private static readonly string GENERAL_SESSION_ERROR = "Error Reporting Session";
        // WOMBAT_SERVER_URL points the client at another server (e.g. the stand-in in stubs/AdServer).
        private static readonly string SERVER_URL = System.Environment.GetEnvironmentVariable("WOMBAT_SERVER_URL") ?? "https://data.adnetwork.example";
        private static readonly string SESSION_URL = SERVER_URL + "/session";
        private static readonly string ADREQ_URL = SERVER_URL + "/adrequest";
		
		/// <summary>
		/// One shared generator supplies the 0 to 999999 nonces that vary each request URL.
		/// </summary>
		private static System.Random rand = new System.Random();
		private static WombatState stateData;
		private static AdWombatMode mode;
		private static string applicationKey;
		
		public static bool IsSessionReady { get; private set; }
		
		/// <summary>
		/// The session id has three states: 0 while the session reply is pending, -1 after the
		/// session failed, and any other value as the server's id.
		/// </summary>
		private const int UNKNOWN_SESSION = 0;
		private const int INVALID_SESSION = -1;
		private const int STARTUP_DELAY_MS = 15;
		private static long sessionId = UNKNOWN_SESSION;
		
		/// <summary>
		/// Guards sessionId and adRequestQueue together, so a request cannot be queued after the
		/// queue has already been replayed.
		/// </summary>
		private static object adRequestLock = new Object();
		internal class AdRequestQueueObject {
			public Action<AdData> adDataAction;
			public WombatAdType customType;
			
			public AdRequestQueueObject(Action<AdData> adDataAction, WombatAdType customType) {
				this.adDataAction = adDataAction;
				this.customType = customType;
			}
		}
		private static List<AdRequestQueueObject> adRequestQueue = new List<AdRequestQueueObject>();
		
		/// <summary>
		/// Requests an ad and calls the dataReceiver when it is ready
		/// </summary>
		internal static void RequestAd(Action<AdData> dataReceiver, WombatAdType type) {
			// The state check and the enqueue happen under one lock, so a session reply cannot
			// slip in between them.
			lock (adRequestLock)
			{
				if (sessionId == INVALID_SESSION) {
					// On a failed session the receiver is called at once, on the caller's thread,
					// while the lock is still held.
					dataReceiver(new AdData("Cannot connect to adwombat"));
				} else if (sessionId == UNKNOWN_SESSION) {
					//We are waiting on a response back from the visit request
					adRequestQueue.Add(new AdRequestQueueObject(dataReceiver, type));
					return;
				} else {
					//We already have a valid visit response
					DoRequestAd(dataReceiver, type);
				}
			}
		}
		
		/// <summary>
		/// Builds the ad URL from the session id and key, then fills an AdData from the reply
		/// lines. It ends every path in Finish or FinishAndFallback. Because it is async void,
		/// RequestAd does not wait for it.
		/// </summary>
		private static async void DoRequestAd(Action<AdData> dataReceiver, WombatAdType type) {
			AdData data = new AdData(dataReceiver);
			try {
				StringBuilder builder = new StringBuilder(ADREQ_URL);
				builder.Append("?");
                builder.Append("session="); builder.Append(WebUtility.UrlEncode(sessionId.ToString(CultureInfo.InvariantCulture)));
                builder.Append("&appkey="); builder.Append(WebUtility.UrlEncode(applicationKey));
                builder.Append("&type="); builder.Append(((int)type).ToString(CultureInfo.InvariantCulture));
                builder.Append("&nonce="); builder.Append(rand.Next(1000000));
				//No user id - it is implied by session...

                HttpWebRequest req = WebRequest.Create(builder.ToString()) as HttpWebRequest;
                using (WebResponse resp = await req.GetResponseAsync())
                using (StreamReader r = new StreamReader(resp.GetResponseStream())) {
                    string line;
                    string error = null;
                    while((line = r.ReadLine()) != null) {
                    	if (line.StartsWith("result:")) {
						} else if (line.StartsWith("error:")) {
							error = line.Substring(line.IndexOf(":") + 1);
						} else if (line.StartsWith("type:")) {
							// A non-numeric value throws here and is reported through the general
							// catch as "Exception while requesting ad".
							data.ResponseType = (ResponseType) int.Parse(line.Substring(line.IndexOf(":") + 1));
						} else if (line.StartsWith("url:")) {
							data.ClickUrl = line.Substring(line.IndexOf(":") + 1);
						} else if (line.StartsWith("image:")) {
							data.ImageUrl = line.Substring(line.IndexOf(":") + 1);
						} else if (line.StartsWith("marketid:")) {
							data.MarketId = line.Substring(line.IndexOf(":") + 1); 
						}
                    }
                    // An error line wins over everything else. Both banner types also need an
                    // image line, while AdsHidden needs nothing more. Unknown, Fallback and any
                    // unlisted type fall back.
                    if (error != null) {
						data.FinishAndFallback(error);
					} else if (ResponseType.StandardWPBanner == data.ResponseType && data.ImageUrl != null) {
						data.Finish();
					} else if (ResponseType.FallbackToStandardWPBanner == data.ResponseType && data.ImageUrl != null) {
						data.Finish();
					} else if (ResponseType.AdsHidden == data.ResponseType) {
						data.Finish();
					} else {
						data.FinishAndFallback("Reporting no ad!");
					}
                }
			} catch (WebException exception) {
				data.FinishAndFallback("WebException while requesting ad, check internet connection");
			} catch (Exception e) {
				data.FinishAndFallback("Exception while requesting ad");
			}
		}
		
		private static string GetOSVersionString() {
		    return "win8xaml";
		}
		
		private static HttpWebRequest sessionReq;
		private static string sessionError;
		
		/// <summary>
		/// Reads stateData, so SetupState must have run first. ConfigureAwait(false) lets the reply
		/// be handled on a thread-pool thread. Any exception, whether from the network or from
		/// parsing, goes to the failure path.
		/// </summary>
		private static async void SendSessionStart() {
			try { 
	            StringBuilder builder = new StringBuilder(SESSION_URL);
	            builder.Append("?");
	            builder.Append("user="); builder.Append(WebUtility.UrlEncode(stateData.UserId));
	            builder.Append("&appkey="); builder.Append(WebUtility.UrlEncode(applicationKey));
	            builder.Append("&platform="); builder.Append(WebUtility.UrlEncode(((int) stateData.Platform).ToString()));
	            builder.Append("&version="); builder.Append(WebUtility.UrlEncode(GetOSVersionString()));
	            builder.Append("&appversion="); builder.Append(WebUtility.UrlEncode(stateData.AppVersion));
	            builder.Append("&country="); builder.Append(WebUtility.UrlEncode(stateData.Region));
	            if (experimentType != null) {
	                builder.Append("&exp="); builder.Append(WebUtility.UrlEncode(global::WombatLib.ExperimentHelper.GetRequestString(experimentType)));
	            }
	            builder.Append("&nonce="); builder.Append(rand.Next(1000000));

	            sessionReq = WebRequest.Create(builder.ToString()) as HttpWebRequest;
				using (WebResponse resp = await sessionReq.GetResponseAsync().ConfigureAwait(continueOnCapturedContext: false))
	            using (StreamReader r = new StreamReader(resp.GetResponseStream())) {
					// Stays -1 when no "session:" line arrives, which makes the stored session id
					// INVALID_SESSION. Queued requests then get the connect error when they are
					// replayed.
					long sessionNum = -1; 
	                string line = "";
	                while((line = r.ReadLine()) != null) {
						if (line.StartsWith("session:")) {
							sessionNum = long.Parse(line.Substring(line.IndexOf(":") + 1));
						} else if (line.StartsWith("error:")) {
							// Recorded only. A reply that has both an error and a session line
							// still stores the session.
							sessionError = line.Substring(line.IndexOf(":") + 1);
						} else if (line.StartsWith("exp:")) {
							global::WombatLib.ExperimentHelper.ProcessResponseString(line.Substring(line.IndexOf(":") + 1), experimentType);
						}
					}
					if (mode == AdWombatMode.Advertising) {
						List<AdRequestQueueObject> saved = null;
						lock (adRequestLock)
						{
							sessionId = sessionNum;
							// The queue is swapped out under the lock and replayed after the lock
							// is released. Each RequestAd call takes the lock again and now sees
							// the stored id, so it does not queue again.
							saved = adRequestQueue;
							adRequestQueue = new List<AdRequestQueueObject>();
							IsSessionReady = true; //Only advance after -MOST- of the threading issues resolved
						}
						//Finish fulfilling the rest of the calls that are in the queue
						foreach (AdRequestQueueObject obj in saved) {
							RequestAd(obj.adDataAction, obj.customType);
						}
					}
				}
			}
			catch (Exception ex) {
				// Ready is set even on failure, so callers polling IsSessionReady stop waiting.
				// sessionError then holds the general message.
				sessionError = GENERAL_SESSION_ERROR;
				IsSessionReady = true; 
				if (mode == AdWombatMode.Advertising) {
					//Fallback mode
					List<AdRequestQueueObject> temp = null; 
					lock (adRequestLock)
					{
						sessionId = INVALID_SESSION; 
						temp = adRequestQueue;
						adRequestQueue = new List<AdRequestQueueObject>();
					}
					// The queue has been swapped out under the lock, so each pending receiver gets
					// the connect error exactly once, outside the lock.
					foreach (AdRequestQueueObject obj in temp) {
						obj.adDataAction(new AdData("Cannot connect to adwombat"));
					}
				}
			}
		}
		

		private static void SetupState() {
			stateData = new WombatState();
		}
		
		/// <summary>
		/// State must be built before the session request, because SendSessionStart reads
		/// stateData.
		/// </summary>
		private static void InitWombatThread() {
			SetupState();
            // As async void, this returns at its first await, so the Task.Run in Initialize
            // finishes before the session reply arrives.
            SendSessionStart();
		}

        private static Type experimentType;
				
		/// <summary>
        /// Initializes Wombat
        /// </summary>
        /// <param name="applicationKey">The Mobile app key assigned to this application by Wombat</param>
        /// <param name="experimentStaticType">Optional type holding the experiment definitions</param>
        public static async void Initialize(string applicationKey, Type experimentStaticType = null)
        {
            // Work happens only when the key differs from the stored one. Repeating the same key
            // does nothing, and because the stored key starts as null, a first call with null does
            // nothing either.
            if (WombatLib.applicationKey != applicationKey) {
                WombatLib.applicationKey = applicationKey;
                WombatLib.mode = AdWombatMode.Advertising;
                WombatLib.experimentType = experimentStaticType;
                // Ready is cleared before the background work starts, so it only turns true once a
                // session reply or failure has been handled.
                WombatLib.IsSessionReady = false; //Used if the session hasn't been called back - this occurs on a threadpool thread
                await Task.Run(new Action(() => {
					InitWombatThread();
	            }));
            }
        }
		private static void DoInitialize(string applicationKey, AdWombatMode mode) {
			InitWombatThread();
		}
	}
    
}
