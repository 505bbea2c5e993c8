using UnityEngine;

namespace Overly
{
    /// <summary>
    /// Gives X.instance: the live instance of X in the scene, found again once the last one is gone.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T current;

        public static T instance
        {
            get
            {
                if (current == null)
                {
                    current = FindObjectOfType<T>();
                }
                return current;
            }
        }
    }
}
