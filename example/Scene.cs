using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DiamondArrow.Example
{
    /// <summary>
    /// The host's scene: a 750×1334 screen with the full safe area, a main camera, the two views waiting
    /// under an inactive object, and the "DiamondArrow" object whose DiamondArrowGame gets its four fields
    /// before it is activated, so Awake runs after they are set, as in the engine.
    /// </summary>
    public static class Scene
    {
        public static string LevelsPath => Path.Combine(AppContext.BaseDirectory, "levels.json");

        public static DiamondArrowGame Load(string levelsJson = null)
        {
            Screen.width = 750; Screen.height = 1334;
            Screen.safeArea = new Rect(0, 0, 750, 1334);
            new GameObject("Main Camera", typeof(Camera));
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            var home = LayoutViews.BuildHome(prefabs.transform);
            var victory = LayoutViews.BuildVictory(prefabs.transform);

            var host = new GameObject("DiamondArrow");
            host.SetActive(false);
            var game = host.AddComponent<DiamondArrowGame>();
            game.levelData = new TextAsset(levelsJson ?? File.ReadAllText(LevelsPath));
            game.theme = Theme();
            game.homeLayout = home;
            game.victoryLayout = victory;
            host.SetActive(true);
            return game;
        }

        /// <summary>Blank placeholder art, silent clips and the surface material; no font.</summary>
        static NeonTheme Theme()
        {
            var theme = ScriptableObject.CreateInstance<NeonTheme>();
            theme.icons = new Texture2D(512, 512) { name = "Icons" };
            theme.avatarAtlas = new Texture2D(600, 400) { name = "Avatars" };
            theme.logo = Blank("Logo", 420, 140);
            theme.background = Blank("Background", 750, 1334);
            theme.closeButton = Blank("Close", 88, 88);
            theme.surfaceMaterial = new Material(Shader.Find("DiamondArrow/Neon Surface"));
            theme.backgroundMusic = AudioClip.Create("Music", 44100 * 90, 1, 44100, false);
            theme.soundEffects = Enum.GetNames(typeof(SoundCue)).Select(cue => AudioClip.Create(cue, 22050, 1, 44100, false)).ToArray();
            return theme;
        }

        static Sprite Blank(string name, int width, int height) =>
            Sprite.Create(new Texture2D(width, height) { name = name }, new Rect(0, 0, width, height), new Vector2(.5f, .5f));
    }
}
