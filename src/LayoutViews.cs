/*
 * Builds the home and victory views in code as plain trees of RectTransforms. Each widget is
 * placed by its top-left corner in reference pixels, with y counting down from the parent's top.
 * BuildHome and BuildVictory each create a root node, add the view component to it and fill each
 * view field through the Node, Widget, Label and Action helpers, all of which place their object
 * through Node. Widget and Label turn raycastTarget off, while Action leaves its Image as created,
 * so pictures and text do not take the taps that reach the buttons.
 */
using UnityEngine;
using UnityEngine.UI;

namespace DiamondArrow
{
    /// <summary>
    /// Builds the two views that the scene hands the game (homeLayout, victoryLayout) in their plainest
    /// working form: each object holds just the widgets its fields name, laid out on the 750×1334
    /// reference. They wait under the given (inactive) parent, as prefabs do, until Instantiate copies them.
    /// </summary>
    public static class LayoutViews
    {
        public static HomeLayoutView BuildHome(Transform parent)
        {
            // The root covers the whole 750×1334 reference, with its top-left at the parent's
            // top-left.
            var root = Node(parent, "Home layout", 0, 0, 750, 1334);
            var view = root.gameObject.AddComponent<HomeLayoutView>();
            view.previewBackground = Node(root, "Preview background", 0, 0, 750, 1334).gameObject;
            // The full-screen background is kept out of pointer hits so that taps pass it by and
            // reach the buttons.
            view.previewBackground.AddComponent<Image>().raycastTarget = false;
            view.portrait = Widget<RawImage>(root, "Portrait", 40, 50, 110, 110);
            view.nickname = Label(root, "Nickname", 170, 55, 360, 50);
            view.totalStars = Label(root, "Total stars", 170, 110, 170, 40);
            view.balance = Label(root, "Balance", 350, 110, 170, 40);
            view.settings = Action(root, "Settings", 640, 60, 80, 80);
            view.chapter = Label(root, "Chapter", 75, 230, 600, 40);
            view.levelNumber = Label(root, "Level number", 75, 280, 600, 70);
            view.details = Label(root, "Details", 75, 360, 600, 40);
            view.board = Widget<ArrowBoard>(root, "Preview board", 115, 420, 520, 520);
            view.diamonds = Action(root, "Diamonds", 40, 990, 160, 110);
            view.dailyChest = Action(root, "Daily chest", 215, 990, 160, 110);
            // The badge is a child of the chest button, so its position is relative to the
            // button's top-left: 20 in and 70 down inside the 160×110 button.
            view.chestBadge = Label(view.dailyChest.transform, "Chest badge", 20, 70, 120, 34);
            view.checkIn = Action(root, "Check-in", 390, 990, 160, 110);
            view.shop = Action(root, "Shop", 565, 990, 160, 110);
            view.help = Action(root, "Help", 40, 1140, 160, 120);
            view.play = Action(root, "Play", 215, 1140, 495, 120);
            return view;
        }

        public static VictoryView BuildVictory(Transform parent)
        {
            // The victory root is 680×1000, smaller than the screen, and its children are placed
            // inside that rect.
            var root = Node(parent, "Victory layout", 0, 0, 680, 1000);
            var view = root.gameObject.AddComponent<VictoryView>();
            view.portrait = Widget<RawImage>(root, "Portrait", 40, 40, 120, 120);
            view.playerName = Label(root, "Player name", 180, 60, 460, 50);
            view.level = Label(root, "Level", 40, 190, 600, 60);
            view.chapter = Label(root, "Chapter", 40, 250, 600, 40);
            // The burst is stored in no view field. It is built before the stars, so it comes
            // ahead of them among the root's children.
            Widget<VictoryBurst>(root, "Victory burst", 120, 280, 450, 170);
            view.stars = new RawImage[3];
            // Three stars, each 110 wide, start at x 160, 290 and 420, leaving 20 between them.
            for (int i = 0; i < 3; i++) view.stars[i] = Widget<RawImage>(root, "Star " + (i + 1), 160 + i * 130, 310, 110, 110);
            view.performance = Label(root, "Performance", 40, 440, 600, 40);
            view.clearBonus = Label(root, "Clear bonus", 40, 500, 600, 40);
            view.firstClearBonus = Label(root, "First clear bonus", 40, 550, 600, 40);
            view.timeBonus = Label(root, "Time bonus", 40, 600, 600, 40);
            view.total = Label(root, "Total", 40, 660, 600, 60);
            view.home = Action(root, "Home", 40, 840, 280, 110);
            view.next = Action(root, "Next", 360, 840, 280, 110);
            return view;
        }

        static RectTransform Node(Transform parent, string name, float x, float y, float w, float h)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // With anchors and pivot at the parent's top-left, anchoredPosition is the offset of
            // the node's top-left corner from the parent's. The y is therefore negated to count
            // downward: y 230 becomes -230.
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        static T Widget<T>(Transform parent, string name, float x, float y, float w, float h) where T : Graphic
        {
            var widget = Node(parent, name, x, y, w, h).gameObject.AddComponent<T>();
            widget.raycastTarget = false;
            return widget;
        }

        static Text Label(Transform parent, string name, float x, float y, float w, float h)
        {
            var text = Widget<Text>(parent, name, x, y, w, h);
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The font size is 60% of the box height, truncated: 50 gives 30, 70 gives 42, and 34
            // gives 20 (from 20.4).
            text.fontSize = (int)(h * .6f);
            text.alignment = TextAnchor.MiddleCenter;
            return text;
        }

        static Button Action(Transform parent, string name, float x, float y, float w, float h)
        {
            var graphic = Node(parent, name, x, y, w, h).gameObject.AddComponent<Image>();
            var button = graphic.gameObject.AddComponent<Button>();
            // The Image on the same object serves as the button's targetGraphic.
            button.targetGraphic = graphic;
            return button;
        }
    }
}
