/*
 * Shows a clickable pin only in one scene of the SphereHandler and only while its handicapped flag
 * is set; a click moves the sphere to transitionNr.
 */
using UnityEngine;

namespace Overly
{
    public class HandicappedPin : MonoBehaviour
    {
        public int sceneNr;
        public int transitionNr;

        private SpriteRenderer sr;
        private SphereHandler sh;

        // Use this for initialization
        void Awake()
        {
            sr = GetComponent<SpriteRenderer>();
            sh = FindObjectOfType<SphereHandler>();
        }

        // Update is called once per frame
        void Update()
        {
            // Visibility is recalculated every frame from the SphereHandler.
            sr.enabled = sh.currentIndex == sceneNr && sh.handicapped;
        }

        private void OnMouseDown()
        {
            // Hidden pins ignore clicks, because OnMouseDown still fires on their collider.
            if (!sr.enabled) return;
            Debug.Log("qwerty");
            sh.TranzitionTo(transitionNr);
        }

    }
}
