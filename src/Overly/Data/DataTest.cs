using UnityEngine;
using Overly.Data;

namespace Overly.Data
{
    public class DataTest : MonoBehaviour
    {
        [SerializeField] private DataHolder[] holders;

        // Start is called before the first frame update
        void Start()
        {
            foreach (DataHolder holder in holders)
            {
                Debug.Log(holder.ToString());
            }
        }

        // Update is called once per frame
        void Update()
        {

        }
    }
}
