/*
 * Holds references to the home screen's player panel, current-level board and text, and action
 * buttons. It has no methods, only public fields grouped under the Player, Level and Actions
 * headers for assignment in the inspector.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DiamondArrow
{
    public sealed class HomeLayoutView : MonoBehaviour
    {
        public GameObject previewBackground;

        [Header("Player")] public RawImage portrait;
        public Text nickname;
        public Text totalStars;
        public Text balance;

        [Header("Level")] public ArrowBoard board;
        public Text chapter;
        public Text levelNumber;
        public Text details;

        [Header("Actions")] public Button settings;
        public Button diamonds;
        public Button dailyChest;
        public Text chestBadge;
        public Button checkIn;
        public Button shop;
        public Button help;
        public Button play;
    }
}
