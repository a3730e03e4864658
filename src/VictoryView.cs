/*
 * Fills the level-clear screen with reward amounts and animates the earned stars. ShowReward
 * writes each amount with a plus sign and dims stars beyond the earned count. It then starts a
 * coroutine that pops the earned stars in one after another. The coroutine uses unscaled time, so
 * it runs even at a time scale of zero.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

namespace DiamondArrow
{
    public sealed class VictoryView : MonoBehaviour
    {
        public RawImage portrait;
        public Text playerName;
        public Text level;
        public Text chapter;
        public RawImage[] stars;
        public Text performance;
        public Text total;
        public Text clearBonus;
        public Text firstClearBonus;
        public Text timeBonus;
        public Button next;
        public Button home;

        public void ShowReward(ClearReward reward)
        {
            total.text = "+" + reward.Total;
            clearBonus.text = "+" + reward.basic;
            firstClearBonus.text = "+" + reward.first;
            timeBonus.text = "+" + reward.time;
            for (int i = 0; i < stars.Length; i++)
                stars[i].color = i < reward.stars ? Color.white : new Color(.48f, .37f, .55f, .48f);
            StartCoroutine(RevealStars(reward.stars));
        }

        IEnumerator RevealStars(int earned)
        {
            // Each star starts 0.09 s after the previous one and pops for 0.32 s, so 3 stars take
            // 0.32 + 0.18 = 0.5 s.
            float duration = 0.32f + 0.09f * (earned - 1);
            for (float elapsed = 0; elapsed < duration; elapsed += Time.unscaledDeltaTime)
            {
                for (int index = 0; index < earned; index++)
                {
                    float phase = Mathf.Clamp01((elapsed - index * 0.09f) / 0.32f);
                    // At phase 0.5 the scale is 0.82 + 0.17 = 0.99, and at phase 1 it is exactly
                    // 1.
                    float pop = Mathf.SmoothStep(0.64f, 1f, phase) + 0.17f * Mathf.Sin(phase * Mathf.PI);
                    stars[index].rectTransform.localScale = Vector3.one * pop;
                }
                yield return null;
            }
            // The loop can stop before the last star reaches phase 1, so this pass sets every
            // earned star to scale 1.
            for (int index = 0; index < earned; index++)
                stars[index].rectTransform.localScale = Vector3.one;
        }
    }
}
