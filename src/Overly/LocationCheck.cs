/*
 * Swaps the sphere's main texture when a beacon gotClose event arrives. The first event argument
 * is used as the name of the texture to look up.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Overly
{
    public class LocationCheck : Singleton<LocationCheck>
    {

        [SerializeField] private Renderer sphere;
        [SerializeField] private List<Texture2D> textures;

        private void Start()
        {
            EventHandler.AddListener(eventChannels.beaconChannel, beaconChannelEvents.gotClose, TextureChanger);
        }

        private void TextureChanger(eventArgExtend e)
        {
            string texName = (string)e.args[0];
            // If no texture has that name, Find returns null and the material is left with no main
            // texture.
            sphere.material.mainTexture = textures.Find(x => x.name == texName);
        }

    }
}
