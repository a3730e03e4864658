/*
 * Connects the game to the Facebook SDK, a JSON POST helper and a native host layer. FBHandler
 * keeps app events in a static queue until the SDK reports it is initialized. Its init callback
 * then applies tracking flags from the ATT status that RequestAtt cached in PlayerPrefs, activates
 * the app and replays the queue in order. Https.POST sends a JSON body and deserializes the reply,
 * turning every failure into default(T). NativeAppInfo reads flags and strings from the native
 * side, and AppRuntimes.Log prints only while the native flag enabling the Unity log is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Cysharp.Threading.Tasks;
using Facebook.Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Unity.Advertisement.IosSupport;
using UnityEngine.Events;

public class FBHandler
{
	private const string EVENT_REGISTER = "completeregistration";
	private const string EVENT_ADDTOWISHLIST = "addtowishlist";
	private const string EVENT_PURCHASED = "purchased";
	private const string EVENT_ADDTOCART = "addtocart";

	private const string LOCAL_ATT_STATUS = "LOCAL_ATT_STATUS"; // iOS ATT status cache

	/// <summary>
	/// Filled by LogEvent while the SDK is not initialized, and drained in order by the init
	/// callback or cleared when init fails.
	/// </summary>
	private static readonly Queue<EventData> pendingFBEvents = new();

	private struct EventData
	{
		public string eventName;
		public string data;
	}

	// Sets FB credentials dynamically (iOS only)
	static void IOS_FBSetDynamicCredentials(string appId, string clientToken)
		=> FacebookNativeBridge.IOS_FBSetDynamicCredentials(appId, clientToken);

	// Initializes the FB SDK with optional app ID and client token. On success, it sets the advertiser tracking and ID collection flags based on the stored ATT status.
	public static void Init(string appID = "", string token = "")
	{
		appID = appID?.Trim();
		token = token?.Trim();
		if (FB.IsInitialized) return;

		try
		{
			// The key holds whatever RequestAtt last stored; before any request it reads 0, so
			// tracking stays off. Only 3 counts as authorized here.
			int storedStatus = PlayerPrefs.GetInt(LOCAL_ATT_STATUS, 0);
			bool authorized = storedStatus == 3;

			// The flags are set inside the init callback, after the SDK is up and before queued
			// events are replayed, so replayed events go out under the stored tracking choice.
			OnInit(appID, token, () =>
			{
				FB.Mobile.SetAdvertiserTrackingEnabled(authorized);
				FB.Mobile.SetAdvertiserIDCollectionEnabled(authorized);
			});
		}
		catch (Exception ex)
		{
			Debug.LogError($"FBHandler Init Error: {ex}");
		}
	}

	// Requests the ATT status and stores it for the next FB SDK initialization.
	public static async void RequestAtt()
	{
		// Init reads the cached value, so an Init that runs before this await finishes uses
		// whatever was stored earlier.
		var att = await GetATT();
		// back to main thread
		await UniTask.SwitchToMainThread();
		PlayerPrefs.SetInt(LOCAL_ATT_STATUS, att);
	}

	static UniTask<int> GetATT()
	{
		// Resolved once by the native callback; TrySetResult ignores any later result, and a
		// throwing binding resolves it with 0 instead.
		var completionSource = new UniTaskCompletionSource<int>();
		try
		{
			ATTrackingStatusBinding.RequestAuthorizationTracking(status =>
			{
				completionSource.TrySetResult(status);
			});
		}
		catch
		{
			// tracking authorization not available
			completionSource.TrySetResult(0); // unknown
		}

		return completionSource.Task;
	}

	private static void OnInit(string appID = "", string token = "", Action callback = null)
	{
		var initCallBack = new InitDelegate(() =>
		{
			// On failure the queued events are dropped rather than kept for another attempt.
			if (!FB.IsInitialized)
			{
				pendingFBEvents.Clear();
				Debug.LogError("Facebook SDK initialization failed; pending WebView events were discarded.");
				return;
			}
			callback?.Invoke();

			// Queued events are replayed only after ActivateApp, in the order they were queued,
			// through the same path as live events.
			FB.ActivateApp();
			while (pendingFBEvents.Count > 0)
			{
				var evt = pendingFBEvents.Dequeue();
				OnLogEvent(evt.eventName, evt.data);
			}
		});
		// Explicit credentials are used only when both are non-empty after trimming; otherwise
		// FB.Init is called with just the completion callback.
		if (!string.IsNullOrEmpty(appID) && !string.IsNullOrEmpty(token))
		{
			IOS_FBSetDynamicCredentials(appID, token);
			FB.Init(appID, token, true, true, true, false, true, null, "en_US", null, initCallBack);
		}

		else
		{
			FB.Init(onInitComplete: initCallBack);
		}
	}

	/// <summary>
	/// Logs custom Facebook events with optional value parameter.
	/// If FB is not initialized yet, queues the event. Otherwise logs immediately.
	/// </summary>
	public static void LogEvent(string eventName, string data)
	{
		// A blank name is dropped before it can be queued, so OnLogEvent only receives names that
		// are non-empty after trimming.
		if (string.IsNullOrWhiteSpace(eventName))
		{
			Debug.LogWarning("Ignored FB event with an empty event name.");
			return;
		}
		if (!FB.IsInitialized)
		{
			AppRuntimes.Log("Fb not initialized!!");
			pendingFBEvents.Enqueue(new EventData { eventName = eventName, data = data });
		}
		else
		{
			AppRuntimes.Log("Fb log event: " + eventName);
			OnLogEvent(eventName, data);
		}
	}

	private static void OnLogEvent(string eventName, string data)
	{
		// Empty or missing data logs like "{}". Data that parses to an array or a plain value,
		// not an object, is dropped without logging.
		JObject jsonObj = string.IsNullOrWhiteSpace(data) ? new JObject() : JToken.Parse(data) as JObject;
		if (null == jsonObj)
			return;

		// Missing keys leave value at 0 and currency empty, e.g. data {"value":9.99} logs 9.99
		// with an empty currency.
		float value = 0;
		if (jsonObj.TryGetValue("value", out JToken valueObj))
		{
			value = valueObj.Value<float>();
		}

		string currency = String.Empty;
		if (jsonObj.TryGetValue("currency", out JToken currencyObj))
		{
			currency = currencyObj.Value<string>();
		}

		var parameters = new Dictionary<string, object>
		{
			[AppEventParameterName.Currency] = currency,
		};

		eventName = eventName.Trim();
		// Matching is exact and case-sensitive after trimming: "purchased" goes through
		// LogPurchase with the value as decimal, while "Purchased" falls to the default branch and
		// is logged under its own name.
		switch (eventName)
		{
			case EVENT_REGISTER:
				FB.LogAppEvent(AppEventName.CompletedRegistration, value, parameters);
				break;
			case EVENT_ADDTOWISHLIST:
				FB.LogAppEvent(AppEventName.AddedToWishlist, value, parameters);
				break;
			case EVENT_PURCHASED:
				FB.LogPurchase((decimal)value, currency, parameters);
				break;
			case EVENT_ADDTOCART:
				FB.LogAppEvent(AppEventName.AddedToCart, value, parameters);
				break;
			default:
				FB.LogAppEvent(eventName, value, parameters);
				break;
		}
	}
}

public static class Https
{
	public static async UniTask<T> POST<T>(string url, string body, Action<string> onRequestError = null)
	{
		// PostWwwForm creates the request; its upload handler is then replaced with the raw UTF-8
		// body and the content type set to JSON.
		using (var request = UnityWebRequest.PostWwwForm(url, string.Empty))
		{
			request.disposeUploadHandlerOnDispose = true;
			request.downloadHandler = new DownloadHandlerBuffer();

			AppRuntimes.Log("request url:" + url + "  body:" + body + "  ");
			request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
			request.SetRequestHeader("Content-Type", "application/json");

			try
			{
				await request.SendWebRequest();

				// A completed but unsuccessful request passes request.error to the callback and
				// yields default(T), which is null for reference types.
				if (request.result != UnityWebRequest.Result.Success)
				{
					Debug.LogError($"POST request failed. url:{url} " +
					$"error:{request.error} responseCode:{request.responseCode}");
					onRequestError?.Invoke(request.error);
					return default(T);
				}

				var result = JsonConvert.DeserializeObject<T>(request.downloadHandler.text);
				AppRuntimes.Log("request url:" + url + "  response:" + request.downloadHandler.text);
				return result;
			}
			catch (Exception ex)
			{
				// The catch also covers deserialization failures. The callback fires only when the
				// exception's exact type is UnityWebRequestException, and every caught case
				// returns default(T).
				if (ex.GetType() == typeof(UnityWebRequestException))
					onRequestError?.Invoke("request error!");
				Debug.LogError(ex);
				return default(T);
			}
		}
	}
}

public static class NativeAppInfo
{
	private static IntPtr AppRuntimes_GetTestUserID()
	{
		return NativeApi.AppInfo.AppRuntimes_GetTestUserID();
	}

	private static int AppRuntimes_GetEnableUnityLog()
	{
		return NativeApi.AppInfo.AppRuntimes_GetEnableUnityLog();
	}

	private static void AppRuntimes_FreeString(IntPtr value)
	{
		NativeApi.AppInfo.AppRuntimes_FreeString(value);
	}

	public static bool GetEnableUnityLog()
	{
		return AppRuntimes_GetEnableUnityLog() != 0;
	}

	public static string GetTestUrl()
	{
		// A null pointer gives an empty string. Otherwise the ANSI text is copied into a managed
		// string, and the finally block then hands the pointer to the native free function even if
		// copying throws.
		var ptr = AppRuntimes_GetTestUserID();
		if (ptr == IntPtr.Zero)
			return string.Empty;

		try
		{
			return Marshal.PtrToStringAnsi(ptr) ?? string.Empty;
		}
		finally
		{
			AppRuntimes_FreeString(ptr);
		}
    }
}

public static class AppRuntimes
{
	// The game's log line, printed only when the host app enables the Unity log.
	public static void Log(string message)
	{
		// The flag is read from native code on every call rather than cached, so a change on the
		// native side takes effect on the next call.
		if (NativeAppInfo.GetEnableUnityLog())
			Debug.Log(message);
	}
}

public static class AppRuntimesEvents
{
	/// <summary>
	/// Invoked with no arguments; with no subscribers PlatformOpened does nothing.
	/// </summary>
	public static event Action OnPlatformOpen;

	// Raised by the host app's "platform opened" message.
	public static void PlatformOpened() => OnPlatformOpen?.Invoke();
}
