/*
 * Fills this transform with one SpriteConnect button per panorama texture; clicking a button puts
 * that texture on the renderer's material.
 */
namespace Overly.Configuration
{
    using UnityEngine;
    
    public class SpritedList : MonoBehaviour
    {
        [SerializeField] private Texture2D[] panoramas  = null;
        [SerializeField] private Renderer rend          = null;
        [SerializeField] private GameObject prefab      = null;
        
        // Start is called before the first frame update
        void Start()
        {
            foreach (var pano in panoramas)
            {
                // Each button sets its texture and subscribes in the same frame it is
                // instantiated, so both are in place before the button's Start runs.
                var obj = Instantiate(prefab, transform, false);
                obj.GetComponent<SpriteConnect>().attachedTex = pano;
                obj.GetComponent<SpriteConnect>().clicky += SpritedList_clicky;
            }
        }

        private void SpritedList_clicky(Texture2D attached)
        {
            // Setting the texture through material gives the renderer its own material instance,
            // and the texture is changed on that instance only.
            rend.material.mainTexture = attached;
        }

        void Update()
        {
            
        }
    }
}
