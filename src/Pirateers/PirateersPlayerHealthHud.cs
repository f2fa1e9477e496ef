/*
 * Shows the local player's health bar on their own player object. The canvas starts hidden and is
 * shown only while the NetworkPlayer is spawned, owned locally, in a playable role and has a
 * NetworkHealth. Values are read at most every 0.05 s, and the label, fill and colour are
 * rewritten only when the health or the maximum changed.
 */
using PurrNet;
using Player;
using Physical;
using UnityEngine;
using UnityEngine.UI;
using UI = UnityEngine.UI;
using TMPro;
namespace Pirateers
{
    public sealed class PirateersPlayerHealthHud : MonoBehaviour
    {
        public Canvas canvas;
        public TMP_Text label;
        public UI.Image fill;
        public RectTransform panel;
        private Player.NetworkPlayer player;
        private Physical.NetworkHealth health;
        private float nextRefresh;
        /// <summary>
        /// Starting at -1 makes the first refresh write the label whenever the health is not itself
        /// -1.
        /// </summary>
        private float shown = -1f;
        private float maximum = -1f;

        private void Awake()
        {
            player = GetComponent<Player.NetworkPlayer>();
            health = GetComponent<Physical.NetworkHealth>();
            if (canvas)
            {
                canvas.enabled = false;
            }
        }

        private void Update()
        {
            if (!(canvas) || !(label) || !(fill))
            {
                return;
            }
            bool visible = player && player.isSpawned && player.isOwner && player.IsPlayableRole && health;
            canvas.enabled = visible;
            if (panel)
            {
                // The panel sits at y -24 during an island encounter and at y -110 otherwise. It
                // is written only when the position differs.
                Vector2 position = new Vector2(0f, (PirateersIslandEncounter.Current ? (-24) : (-110)));
                if (panel.anchoredPosition != position)
                {
                    panel.anchoredPosition = position;
                }
            }
            // Unscaled time keeps refreshing while Time.timeScale is zero.
            if (visible && !(Time.unscaledTime < nextRefresh))
            {
                nextRefresh = Time.unscaledTime + 0.05f;
                if (shown != health.Health || maximum != health.MaximumHealth)
                {
                    shown = health.Health;
                    maximum = health.MaximumHealth;
                    // Rounds up, so 0.3 health shows as 1 rather than 0 while still alive.
                    label.text = $"HEALTH  {Mathf.CeilToInt(shown)} / {Mathf.CeilToInt(maximum)}";
                    fill.fillAmount = health.Fraction;
                    // Goes from red at fraction 0 to green at 1. At 0.5 the colour is the midpoint
                    // of the two.
                    fill.color = Color.Lerp(new Color(0.9f, 0.2f, 0.15f), new Color(0.2f, 0.8f, 0.45f), health.Fraction);
                }
            }
        }
    }
}
