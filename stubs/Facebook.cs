// Stand-in for the Facebook Unity SDK (Facebook.Unity) and its iOS native credentials bridge: Init,
// ActivateApp and app events are printed with Debug.Log and kept in static lists a test can read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Facebook.Unity
{
    public delegate void InitDelegate();

    public static class AppEventName
    {
        public const string CompletedRegistration = "fb_mobile_complete_registration";
        public const string AddedToWishlist = "fb_mobile_add_to_wishlist";
        public const string AddedToCart = "fb_mobile_add_to_cart";
    }

    public static class AppEventParameterName
    {
        public const string Currency = "fb_currency";
    }

    // One kept event. LogPurchase is kept with Name "fb_mobile_purchase", the amount as Value and its
    // currency; LogAppEvent keeps Currency null (the currency then sits in Parameters).
    public sealed class LoggedEvent
    {
        public string Name { get; init; }
        public float? Value { get; init; }
        public string Currency { get; init; }
        public Dictionary<string, object> Parameters { get; init; }
        public bool IsPurchase { get; init; }
        public override string ToString()
            => $"{Name} value={Value?.ToString() ?? "null"} currency={Currency ?? "null"} params={{{string.Join(", ", Parameters?.Select(p => $"{p.Key}={p.Value}") ?? Enumerable.Empty<string>())}}}";
    }

    public static class FB
    {
        public const string PurchaseEventName = "fb_mobile_purchase";

        public static bool IsInitialized { get; private set; }
        public static string AppId { get; private set; }
        public static string ClientToken { get; private set; }
        public static int ActivateAppCount { get; private set; }
        public static List<LoggedEvent> Logged { get; } = new List<LoggedEvent>();

        public static void Init(InitDelegate onInitComplete = null) => Init(null, null, onInitComplete: onInitComplete);

        // Initializes when an app id is at hand (the one passed, else the setting FACEBOOK_APP_ID);
        // otherwise stays uninitialized. Either way the callback then runs, at once.
        public static void Init(string appId, string clientToken = null, bool cookie = true, bool logging = true, bool status = true,
            bool xfbml = false, bool frictionlessRequests = true, string authResponse = null, string javascriptSDKLocale = "en_US",
            Action<bool> onHideUnity = null, InitDelegate onInitComplete = null)
        {
            if (!IsInitialized)
            {
                string id = string.IsNullOrWhiteSpace(appId) ? Environment.GetEnvironmentVariable("FACEBOOK_APP_ID") : appId;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    IsInitialized = true;
                    AppId = id.Trim();
                    ClientToken = clientToken;
                    UnityEngine.Debug.Log($"[FB] Init app id {AppId}");
                }
                else UnityEngine.Debug.LogWarning("[FB] Init without an app id (none passed, FACEBOOK_APP_ID unset); not initialized");
            }
            onInitComplete?.Invoke();
        }

        public static void ActivateApp()
        {
            if (!Ready(nameof(ActivateApp))) return;
            ActivateAppCount++;
            UnityEngine.Debug.Log("[FB] ActivateApp");
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
            => Keep(new LoggedEvent { Name = logEvent, Value = valueToSum, Parameters = Copy(parameters) }, "LogAppEvent");

        public static void LogPurchase(decimal logPurchase, string currency = null, Dictionary<string, object> parameters = null)
            => Keep(new LoggedEvent { Name = PurchaseEventName, Value = (float)logPurchase, Currency = currency, Parameters = Copy(parameters), IsPurchase = true }, "LogPurchase");

        // Returns the stand-in to uninitialized and clears everything it kept (the native bridge too).
        public static void Reset()
        {
            IsInitialized = false;
            AppId = ClientToken = null;
            ActivateAppCount = 0;
            Logged.Clear();
            Mobile.Reset();
            FacebookNativeBridge.Reset();
        }

        static void Keep(LoggedEvent entry, string call)
        {
            if (!Ready(call)) return;
            Logged.Add(entry);
            UnityEngine.Debug.Log($"[FB] {call} {entry}");
        }

        // Calls before a successful Init are refused, as the SDK refuses them.
        static bool Ready(string call)
        {
            if (IsInitialized) return true;
            UnityEngine.Debug.LogError($"[FB] {call} called before FB.Init succeeded; ignored");
            return false;
        }

        static Dictionary<string, object> Copy(Dictionary<string, object> parameters)
            => parameters == null ? null : new Dictionary<string, object>(parameters);

        public static class Mobile
        {
            // null until set.
            public static bool? AdvertiserTrackingEnabled { get; private set; }
            public static bool? AdvertiserIDCollectionEnabled { get; private set; }

            public static void SetAdvertiserTrackingEnabled(bool advertiserTrackingEnabled)
            {
                AdvertiserTrackingEnabled = advertiserTrackingEnabled;
                UnityEngine.Debug.Log($"[FB] SetAdvertiserTrackingEnabled {advertiserTrackingEnabled}");
            }

            public static void SetAdvertiserIDCollectionEnabled(bool advertiserIDCollectionEnabled)
            {
                AdvertiserIDCollectionEnabled = advertiserIDCollectionEnabled;
                UnityEngine.Debug.Log($"[FB] SetAdvertiserIDCollectionEnabled {advertiserIDCollectionEnabled}");
            }

            internal static void Reset() => AdvertiserTrackingEnabled = AdvertiserIDCollectionEnabled = null;
        }
    }
}

// Stand-in for the game's iOS native bridge that hands the Facebook SDK its credentials at run time.
public static class FacebookNativeBridge
{
    public static string AppId { get; private set; }
    public static string ClientToken { get; private set; }

    public static void IOS_FBSetDynamicCredentials(string appId, string clientToken)
    {
        AppId = appId;
        ClientToken = clientToken;
        UnityEngine.Debug.Log($"[FB native] dynamic credentials set for app id {appId}");
    }

    public static void Reset() => AppId = ClientToken = null;
}
