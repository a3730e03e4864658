/*
 * Tests the entry points the host app calls into the game's C#: the Facebook handler's event queue
 * and Init, the generic HTTPS POST helper, the host settings behind NativeAppInfo, and avatar
 * naming. Each test begins with Play.Clean(), so assertions such as Assert.Empty(FB.Logged) and
 * checks on UnityEngine.Debug.Errors start from an empty record. Host settings arrive as
 * environment variables, and the With helper restores each one afterwards so a value never leaks
 * into the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Facebook.Unity;
using UnityEngine;
using Xunit;

namespace DiamondArrow.Tests
{
    /// <summary>The calls the host app makes into the game's C# (jobs 22-25).</summary>
    public class HostAppTests
    {
        /// <summary>Runs <paramref name="body"/> with the setting <paramref name="name"/> set (null unsets it), then restores it.</summary>
        static void With(string name, string value, Action body)
        {
            // Keeps the previous value, which is null when the variable was unset, so the finally
            // block can put back exactly what was there.
            string old = Environment.GetEnvironmentVariable(name);
            // The body runs inside the try, so a failing assertion still restores the variable
            // before xUnit reports it.
            try { Environment.SetEnvironmentVariable(name, value); body(); }
            finally { Environment.SetEnvironmentVariable(name, old); }
        }

        // Job 22: events logged before Init wait in the queue and are flushed, mapped, once Init succeeds.
        [Fact]
        public void FB_EventsBeforeInit_AreQueuedThenFlushedWithKnownNamesMapped()
        {
            // Resets shared state first: the flush below is only checked correctly if no earlier
            // test left the handler initialized or events in FB.Logged.
            Play.Clean();
            FBHandler.LogEvent("completeregistration", "{\"value\":1}");
            FBHandler.LogEvent("addtowishlist", "{\"value\":2,\"currency\":\"EUR\"}");
            FBHandler.LogEvent("addtocart", "{\"value\":3}");
            // The padded name still maps to FB.PurchaseEventName in the expected list, so names
            // are trimmed before they are matched.
            FBHandler.LogEvent(" purchased ", "{\"value\":4.5,\"currency\":\"USD\"}");
            FBHandler.LogEvent("level_up", "{}");
            // The data is optional: empty or missing data logs like "{}".
            FBHandler.LogEvent("tutorial_done", "");
            FBHandler.LogEvent("session", null);
            // A blank name, array data and a bare number are the last three calls, and none of
            // them appears among the seven flushed names, so all three are dropped while the other
            // seven keep their call order.
            FBHandler.LogEvent("  ", "{\"value\":9}");
            FBHandler.LogEvent("array", "[1,2]");
            FBHandler.LogEvent("plain", "5");
            // Nothing reaches the SDK before Init. Every event so far is held in the handler's
            // queue.
            Assert.Empty(FB.Logged);

            // A successful Init flushes the queue in call order, mapping known names such as
            // "addtocart" to their SDK event names.
            FBHandler.Init("1234", "token");

            // Activation happens once per successful Init, not once per flushed event.
            Assert.Equal(1, FB.ActivateAppCount);
            Assert.Equal(new[] { AppEventName.CompletedRegistration, AppEventName.AddedToWishlist, AppEventName.AddedToCart, FB.PurchaseEventName, "level_up", "tutorial_done", "session" },
                FB.Logged.Select(e => e.Name));
            // A missing "value", whether from "{}", "" or null data, is logged as 0. The fourth
            // entry keeps the fractional 4.5.
            Assert.Equal(new float?[] { 1, 2, 3, 4.5f, 0, 0, 0 }, FB.Logged.Select(e => e.Value));
            Assert.Equal("EUR", FB.Logged[1].Parameters[AppEventParameterName.Currency]);
            // The first event had no currency, yet the Currency parameter is still present, set to
            // an empty string.
            Assert.Equal("", FB.Logged[0].Parameters[AppEventParameterName.Currency]);
            var purchase = FB.Logged[3];
            // The purchase is logged as a purchase with its own Currency field, which the generic
            // parameter checks above do not read.
            Assert.True(purchase.IsPurchase);
            Assert.Equal("USD", purchase.Currency);

            // Once initialized, an event is logged at once.
            FBHandler.LogEvent("addtocart", "{\"value\":7}");
            Assert.Equal((AppEventName.AddedToCart, (float?)7), (FB.Logged.Last().Name, FB.Logged.Last().Value));
            // The flush and the direct log reported nothing through UnityEngine.Debug.Errors.
            Assert.Empty(UnityEngine.Debug.Errors);
        }

        // Job 22: a failed Init (no app id anywhere) drops the queue; a later good Init has nothing to flush.
        [Fact]
        public void FB_FailedInit_DropsQueuedEvents()
        {
            Play.Clean();
            // With FACEBOOK_APP_ID unset, the parameterless Init below has no app id anywhere and
            // fails.
            With("FACEBOOK_APP_ID", null, () =>
            {
                FBHandler.LogEvent("addtocart", "{\"value\":1}");
                // The parameterless Init takes its app id from the environment. Here there is
                // none, so it logs an error containing "initialization failed".
                FBHandler.Init();
                Assert.False(FB.IsInitialized);
                Assert.Contains(UnityEngine.Debug.Errors, e => e.Contains("initialization failed"));

                // A later Init with explicit credentials succeeds, but the failed Init has already
                // discarded the queued "addtocart", so nothing is flushed.
                FBHandler.Init("1234", "token");
                Assert.True(FB.IsInitialized);
                Assert.Empty(FB.Logged);
            });
        }

        // Job 22: RequestAtt stores the device's answer; the next Init passes the credentials and turns tracking on.
        [Fact]
        public void FB_RequestAtt_StoresAnswer_AndNextInitWithCredentialsEnablesTracking()
        {
            Play.Clean();
            // ATT_STATUS provides the answer that RequestAtt receives in this test, here 3.
            With("ATT_STATUS", "3", () =>
            {
                FBHandler.RequestAtt();
                // Advances one engine frame before checking, so an answer delivered on a later
                // frame is stored as well.
                EngineLoop.Frame();
                // The fallback -1 tells an absent key apart from a stored answer, and the stored
                // value is the 3 taken from ATT_STATUS.
                Assert.Equal(3, PlayerPrefs.GetInt("LOCAL_ATT_STATUS", -1));

                // The credentials are padded with spaces. Both the native bridge and the SDK
                // receive them trimmed.
                FBHandler.Init(" app-77 ", " secret ");
                Assert.Equal(("app-77", "secret"), (FacebookNativeBridge.AppId, FacebookNativeBridge.ClientToken));
                Assert.Equal(("app-77", "secret"), (FB.AppId, FB.ClientToken));
                // The stored answer from RequestAtt turns both advertiser flags on during this
                // Init.
                Assert.True(FB.Mobile.AdvertiserTrackingEnabled);
                Assert.True(FB.Mobile.AdvertiserIDCollectionEnabled);
            });
        }

        // Job 22: Init without credentials uses the SDK's default configuration; no stored answer keeps tracking off.
        [Fact]
        public void FB_InitWithoutCredentialsOrStoredAnswer_KeepsTrackingOff()
        {
            Play.Clean();
            // FACEBOOK_APP_ID is set, so Init succeeds even though it is called without
            // credentials.
            With("FACEBOOK_APP_ID", "5555", () =>
            {
                FBHandler.Init();
                Assert.True(FB.IsInitialized);
                // No credentials were passed, so the native bridge gets no app id and the SDK
                // keeps its default configuration.
                Assert.Null(FacebookNativeBridge.AppId);
                // Play.Clean left no stored ATT answer, so both advertiser flags stay off.
                Assert.False(FB.Mobile.AdvertiserTrackingEnabled);
                Assert.False(FB.Mobile.AdvertiserIDCollectionEnabled);
            });
        }

        /// <summary>
        /// Public lowercase fields let the JSON answer's "echo" and "score" keys map onto them by
        /// name.
        /// </summary>
        public class Reply { public string echo; public int score; }

        // Job 23: the body is posted as JSON and the answer parsed; a 500 answer calls onRequestError and returns default.
        [Fact]
        public async Task Https_Post_SendsJson_ParsesAnswer_AndReportsErrors()
        {
            Play.Clean();
            // Binding a listener to port 0 makes the OS pick a free port. The probe is stopped
            // right away so HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = $"http://127.0.0.1:{port}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            string contentType = null, body = null;
            // The fake server serves exactly two requests, matching the two POSTs below. A third
            // request would never be answered.
            var server = Task.Run(async () =>
            {
                for (int i = 0; i < 2; i++)
                {
                    var ctx = await listener.GetContextAsync();
                    // Requests to "/fail" get 500 with a plain "boom" body. Any other path has its
                    // content type and body recorded and gets a JSON answer.
                    bool fail = ctx.Request.Url.AbsolutePath == "/fail";
                    if (!fail)
                    {
                        contentType = ctx.Request.ContentType;
                        using var reader = new StreamReader(ctx.Request.InputStream);
                        body = await reader.ReadToEndAsync();
                    }
                    ctx.Response.StatusCode = fail ? 500 : 200;
                    byte[] answer = System.Text.Encoding.UTF8.GetBytes(fail ? "boom" : "{\"echo\":\"hi\",\"score\":42}");
                    await ctx.Response.OutputStream.WriteAsync(answer);
                    ctx.Response.Close();
                }
            });
            try
            {
                string error = null;
                // On a 200 answer the JSON is parsed into Reply and the error callback is not
                // called, so error stays null.
                Reply reply = await Https.POST<Reply>(prefix + "ok", "{\"name\":\"hi\"}", e => error = e);
                Assert.Equal(("hi", 42), (reply.echo, reply.score));
                Assert.Null(error);

                // On a 500 answer POST returns default(Reply), which is null for this class,
                // passes a message to the callback and logs an error.
                Reply failed = await Https.POST<Reply>(prefix + "fail", "{}", e => error = e);
                Assert.Null(failed);
                Assert.NotNull(error);
                Assert.NotEmpty(UnityEngine.Debug.Errors);

                // Waits up to 10 s for the server loop to finish, so contentType and body, written
                // on the server task, are complete before they are read.
                await server.WaitAsync(TimeSpan.FromSeconds(10));
                // StartsWith is used because a charset may follow the media type in the header.
                Assert.StartsWith("application/json", contentType);
                Assert.Equal("{\"name\":\"hi\"}", body);
            }
            finally { listener.Close(); }
        }

        // Job 24: the host app's settings answer GetEnableUnityLog and GetTestUrl; AppRuntimes.Log prints only when enabled.
        [Fact]
        public void NativeAppInfo_FollowsHostSettings_AndLogPrintsOnlyWhenEnabled()
        {
            Play.Clean();
            // Keeps the real console writer so the finally block can restore it even if an
            // assertion fails.
            var console = Console.Out;
            var captured = new StringWriter();
            try
            {
                Console.SetOut(captured);
                // With both settings unset, logging is off and the test URL is an empty string
                // rather than null.
                With("APP_ENABLE_UNITY_LOG", null, () => With("APP_TEST_USER_ID", null, () =>
                {
                    Assert.False(NativeAppInfo.GetEnableUnityLog());
                    Assert.Equal("", NativeAppInfo.GetTestUrl());
                    AppRuntimes.Log("hidden line");
                }));
                // "1" turns logging on, and APP_TEST_USER_ID comes back unchanged as the test URL.
                With("APP_ENABLE_UNITY_LOG", "1", () => With("APP_TEST_USER_ID", "tester-9", () =>
                {
                    Assert.True(NativeAppInfo.GetEnableUnityLog());
                    Assert.Equal("tester-9", NativeAppInfo.GetTestUrl());
                    AppRuntimes.Log("shown line");
                }));
            }
            finally { Console.SetOut(console); }
            // Checked after Console.Out is restored. Only the line logged while
            // APP_ENABLE_UNITY_LOG was "1" reached the captured output.
            Assert.DoesNotContain("hidden line", captured.ToString());
            Assert.Contains("shown line", captured.ToString());
        }

        // Job 25: portrait ids get their portrait's name, other ids a 1-based "Crystal" name.
        [Theory]
        [InlineData(13, "Orbit")]
        [InlineData(3, "Crystal 4")]
        public void AvatarCatalog_Name(int id, string name) => Assert.Equal(name, AvatarCatalog.Name(id));
    }
}
