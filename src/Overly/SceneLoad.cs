/*
 * Keeps the loading screen's parent object alive across the switch to the "main" scene. Once that
 * scene has loaded it triggers the line animation, and when asked it broadcasts finishedLoad and
 * destroys the loader one second later.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Overly
{
    public class SceneLoad : MonoBehaviour
    {
        [SerializeField]
        private Animator lineAnim;

        // Start is called before the first frame update
        private void Start()
        {
            DontDestroyOnLoad(transform.parent.gameObject);

            Application.targetFrameRate = 30;
        }

        public void FromAnimation()
        {
            //Load the main scene.
            SceneManager.LoadSceneAsync("main", LoadSceneMode.Single);
            // The handler unsubscribes itself on first call, so the trigger fires once per load.
            SceneManager.sceneLoaded += SceneManager_sceneLoaded;
        }

        private void SceneManager_sceneLoaded(Scene arg0, LoadSceneMode arg1)
        {
            SceneManager.sceneLoaded -= SceneManager_sceneLoaded;
            lineAnim.SetTrigger("SceneLoaded");
        }

        public void TriggerOnLoadComplete()
        {
            EventHandler.Broadcast(eventChannels.mainChannel, mainChannelEvents.finishedLoad, new eventArgExtend());
            // The one-second delay lets the finishedLoad listeners run before the loader is
            // removed.
            Destroy(transform.parent.gameObject, 1f);
        }
    }
}
