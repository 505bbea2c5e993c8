/*
 * Drives the fish guessing game's animator while it is the interactive content. Escape triggers
 * Close only when the game is open and ContentController is in interract. SetClosed then sends
 * ContentController back to its open state, and the other methods pass animator triggers or start
 * the game.
 */
using UnityEngine;

namespace Overly
{
    public class FishGameBehaviour : MonoBehaviour
    {
        [SerializeField] GuessFish fishGuesser;

        private bool isOpen = false;

        private void Update()
        {
            if (isOpen && Input.GetKeyDown(KeyCode.Escape) && ContentController.instance.GetState() == ContentController.ContentState.interract)
            {
                GetComponent<Animator>().SetTrigger("Close");
            }
        }

        public void SetClosed()
        {
            isOpen = false;
            ContentController.instance.CloseInterract();
        }

        public void SetOpen()
        {
            isOpen = true;
        }

        public void StartGame()
        {
            fishGuesser.StartGame();
        }

        public void EndGame()
        {
            GetComponent<Animator>().SetTrigger("Ended");
        }

        public void StopGame()
        {
            GetComponent<Animator>().SetTrigger("Stop");
        }
    }
}
