/*
 * Swaps the background image for a picture chosen by index, and starts or stops all assigned video
 * players together. Other code reaches the one instance through Singleton's instance lookup.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Overly
{
    /// <summary>
    /// Shows the background picture of the current onboarding screen and runs its background videos.
    /// </summary>
    public class BackgroundPictureController : Singleton<BackgroundPictureController>
    {
        [SerializeField] private Image background;
        [SerializeField] private Sprite[] pictures;
        [SerializeField] private MediaPlayerCtrl[] players;

        public void SetIndex(int index)
        {
            // An index outside pictures throws. The example assigns two sprites, so 0 and 1 are
            // valid.
            background.sprite = pictures[index];
        }

        public void StopAllPlayers()
        {
            foreach (var player in players)
            {
                player.Stop();
            }
        }

        public void StartAllPlayers()
        {
            foreach (var player in players)
            {
                player.Play();
            }
        }
    }
}
