// Stand-in for the host app's native side (the iOS app the game runs inside): the Diamond bridge that
// the game attaches to and that delivers the host's messages by SendMessage, and NativeApi.AppInfo
// answering from environment settings.
using System;
using System.Runtime.InteropServices;

public static class DiamondIosNative
{
    static string pendingAdObject;

    // The object the host's messages go to, or null.
    public static string AttachedObject { get; private set; }
    // The id of the reward ad being shown, or null.
    public static string PendingAdId { get; private set; }

    public static void DiamondInitialize(string objectName, int version)
    {
        if (AttachedObject != objectName) DropAd();
        AttachedObject = objectName;
        UnityEngine.Debug.Log($"[host] attached '{objectName}' (version {version})");
    }

    public static void DiamondShowReward(string objectName, string id)
    {
        pendingAdObject = objectName;
        PendingAdId = id;
        UnityEngine.Debug.Log($"[host] showing reward ad {id} for '{objectName}'");
    }

    public static void DiamondDetach(string objectName)
    {
        if (pendingAdObject == objectName) DropAd();
        if (AttachedObject != objectName) return;
        AttachedObject = null;
        UnityEngine.Debug.Log($"[host] detached '{objectName}'");
    }

    // Host-side calls (used by the start program and tests). Each returns whether the message reached
    // an attached object.
    public static bool SendName(string text) => Deliver(AttachedObject, "ReceiveName", text);

    public static bool SendPhoto(byte[] fileBytes) => Deliver(AttachedObject, "ReceivePhoto", Convert.ToBase64String(fileBytes ?? Array.Empty<byte>()));

    // Ends the pending reward ad: "id:1" when watched, "id:0" when not. False when none is pending.
    public static bool SendAdResult(bool watched)
    {
        if (PendingAdId == null) return false;
        string target = pendingAdObject, message = PendingAdId + (watched ? ":1" : ":0");
        // Cleared first: the receiver may ask for the next ad while handling this one.
        DropAd();
        return Deliver(target, "ReceiveAdResult", message);
    }

    public static void Reset()
    {
        AttachedObject = null;
        DropAd();
    }

    static void DropAd()
    {
        pendingAdObject = null;
        PendingAdId = null;
    }

    static bool Deliver(string objectName, string method, string value)
    {
        if (objectName == null || objectName != AttachedObject) return false;
        UnityEngine.GameObject target = UnityEngine.GameObject.Find(objectName);
        if (target == null) return false;
        target.SendMessage(method, value);
        return true;
    }
}

namespace NativeApi
{
    public static class AppInfo
    {
        // A native ANSI copy of APP_TEST_USER_ID (freed with AppRuntimes_FreeString), or IntPtr.Zero.
        public static IntPtr AppRuntimes_GetTestUserID()
        {
            string id = Environment.GetEnvironmentVariable("APP_TEST_USER_ID");
            return string.IsNullOrEmpty(id) ? IntPtr.Zero : Marshal.StringToHGlobalAnsi(id);
        }

        public static int AppRuntimes_GetEnableUnityLog()
            => Environment.GetEnvironmentVariable("APP_ENABLE_UNITY_LOG") == "1" ? 1 : 0;

        public static void AppRuntimes_FreeString(IntPtr value)
        {
            if (value != IntPtr.Zero) Marshal.FreeHGlobal(value);
        }
    }
}
