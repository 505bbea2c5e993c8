/*
 * Stores the user's name once it is at least two characters long and advances the ScreenHandler to
 * the next state. A shorter name only plays the error animation.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Overly
{
    public class NameHolder : Singleton<NameHolder>
    {

        [SerializeField] Animator toUseAnim;
        [SerializeField] Animator erorrAnim;
        [SerializeField] Image[] images;
        [SerializeField] Color targetCol;
        public string userName { get; protected set; }

        public void SetName(string name)
        {
            // A single character or an empty string is rejected, and nothing else changes.
            if (name.Length < 2)
            {
                Debug.LogError("Name too short");
                erorrAnim.SetTrigger("AnimError");
                return;
            }

            userName = name;
            Singleton<ScreenHandler>.instance.NextState();
            toUseAnim.SetTrigger("AnimationTrigger");
        }

        /// <summary>
        /// Entry point for an InputField's events; it passes on the field's current text.
        /// </summary>
        public void SetName(InputField inField)
        {
            SetName(inField.text);
        }

    } 
}
