/*
 * Bridges the native iOS layer and the game, giving it this object's name when it initializes,
 * reward ads and closes. ShowReward allows one reward ad at a time. It tags each ad with a fresh
 * id and keeps the callback until a result with that id arrives. Name and photo messages replace
 * the profile and raise ProfileChanged. The portrait sprite and its texture are owned here and
 * destroyed when replaced or on destroy.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace DiamondArrow.Platform
{
    /// <summary>
    /// Relays profile delivery and reward-ad completion from the native side.
    /// </summary>
    public sealed class PlatformServices : MonoBehaviour
    {
        public string PlayerName { get; private set; }
        public Sprite Portrait { get; private set; }
        public event Action ProfileChanged;

        public void Initialize()
        {
            DiamondIosNative.DiamondInitialize(gameObject.name, 1);
        }

        string pendingId;
        Action<bool> pendingReward;

        public void ShowReward(Action<bool> completed)
        {
            // A request made while another is pending fails at once instead of replacing the
            // stored callback.
            if (pendingId != null) { completed(false); return; }
            pendingId = Guid.NewGuid().ToString("N");
            pendingReward = completed;
            DiamondIosNative.DiamondShowReward(gameObject.name, pendingId);
        }

        #region Unity Message Surface

        // "id:1" / "id:0" — stale results for an abandoned id are ignored outright.
        [Preserve]
        public void ReceiveAdResult(string message)
        {
            int separator = message.IndexOf(':');
            if (separator < 0 || pendingId != message.Substring(0, separator)) return;
            // Pending state is cleared before the callback runs, so the callback can start a new
            // ad.
            Action<bool> finish = pendingReward;
            pendingReward = null;
            pendingId = null;
            // Any text after the separator other than 1, including 0, counts as not rewarded.
            finish?.Invoke(message.Substring(separator + 1) == "1");
        }

        [Preserve]
        public void ReceiveName(string nickname)
        {
            // A blank name becomes null, and any new name discards the current portrait.
            PlayerName = string.IsNullOrWhiteSpace(nickname) ? null : nickname;
            ReleasePortrait();
            ProfileChanged?.Invoke();
        }

        [Preserve]
        public void ReceivePhoto(string encoded)
        {
            // LoadImage resizes this 2×2 texture to the size of the decoded image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // Invalid base64 throws, and a failed decode returns early. In both cases finally
                // destroys the texture.
                if (!texture.LoadImage(Convert.FromBase64String(encoded), true)) return;
                ReleasePortrait();
                Portrait = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                // Clearing the local variable hands the texture to the sprite so that finally does
                // not destroy it.
                texture = null;
                ProfileChanged?.Invoke();
            }
            finally { if (texture) Destroy(texture); }
        }

        void ReleasePortrait()
        {
            if (!Portrait) return;
            // The texture is destroyed along with the sprite because each portrait texture belongs
            // only to its sprite.
            Destroy(Portrait.texture);
            Destroy(Portrait);
            Portrait = null;
        }

        void OnDestroy()
        {
            DiamondIosNative.DiamondDetach(gameObject.name);
            ReleasePortrait();
        }

        #endregion
    }
}
