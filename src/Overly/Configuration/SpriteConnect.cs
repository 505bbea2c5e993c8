/*
 * Shows an assigned texture as this button's sprite and raises clicky with that texture when the
 * button is clicked.
 */
namespace Overly.Configuration
{
    using UnityEngine;
    using UnityEngine.UI;
    
    public class SpriteConnect : MonoBehaviour
    {
        public Texture2D attachedTex                    { get; set; }
        public delegate void OnClickButton(Texture2D attached);
        public event OnClickButton clicky;

        void Start()
        {
            // Uses the whole texture with a centred pivot. attachedTex must be set before Start
            // runs, as SpritedList does right after instantiating the button.
            Sprite attachedTexture =
                Sprite.Create(attachedTex, new Rect(Vector2.zero, new Vector2(attachedTex.width, attachedTex.height)), new Vector2(0.5f, 0.5f));
            GetComponent<Image>().sprite = attachedTexture;
        }

        public void OnClick()
        {
            // Nothing happens if no handler has subscribed.
            if (clicky != null)
                clicky.Invoke(attachedTex);
        }
    }
}
