using System;
using System.IO;
using DiamondArrow;
using DiamondArrow.Example;
using Facebook.Unity;
using UnityEngine;
using Xunit;

// The engine stand-in is one world per process: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiamondArrow.Tests
{
    /// <summary>A clean world with its own save folder, the start's scene and its typed commands.</summary>
    public sealed class Play : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "diamond-arrow-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;
        public DiamondArrowGame Game => Host.Game;
        public string SavePath => Path.Combine(Folder, "diamond_arrow_v1.json");

        /// <summary>Starts the game; <paramref name="save"/> may write the save file before start-up.</summary>
        public Play(Action<PlayerSave> save = null, string levels = null)
        {
            Clean();
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", Folder);
            if (save != null)
            {
                var prepared = new PlayerSave { hasGuestIdentity = true, seen = true, tutorial = true };
                save(prepared);
                Directory.CreateDirectory(Folder);
                File.WriteAllText(SavePath, JsonUtility.ToJson(prepared));
            }
            Host = new Host(Scene.Load(levels));
        }

        public static void Clean()
        {
            EngineLoop.Reset();
            DiamondIosNative.Reset();
            FB.Reset();
        }

        public string Do(params string[] lines)
        {
            string last = null;
            foreach (var line in lines) last = Host.Execute(line);
            return last;
        }

        public string Screen => Host.Screen();
        public PlayerSave Saved => JsonUtility.FromJson<PlayerSave>(File.ReadAllText(SavePath));

        /// <summary>From start-up through the Start screen into the lobby.</summary>
        public Play ToLobby()
        {
            Do("wait 1.5", "click Start playing", "wait 0.2");
            Assert.Equal("Lobby", Game.CurrentScreen);
            return this;
        }

        public void NoErrors() => Assert.Empty(UnityEngine.Debug.Errors);

        public void Dispose()
        {
            Clean();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
