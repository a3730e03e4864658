// Stand-in for Unity's iOS 14 Advertising Support plug-in (App Tracking Transparency prompt): the
// answer is the setting ATT_STATUS (0, "not determined", when unset or not a number).
using System;

namespace Unity.Advertisement.IosSupport
{
    public static class ATTrackingStatusBinding
    {
        // Answers at once, on the calling thread.
        public static void RequestAuthorizationTracking(Action<int> callback)
        {
            int.TryParse(Environment.GetEnvironmentVariable("ATT_STATUS")?.Trim(), out int status);
            callback?.Invoke(status);
        }
    }
}
