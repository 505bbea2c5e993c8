/*
 * Slerps from the start rotation to a random target over one second, then holds for half a second.
 * It then picks a new random target, starting from the rotation it reached.
 */
using UnityEngine;

public class RandomRotate : MonoBehaviour {

    private float time;
    private Quaternion target;
    private Quaternion start;
    void Start()
    {
        start = transform.rotation;
        target = Random.rotation;
    }

    // Update is called once per frame
    void Update()
    {
        time += Time.smoothDeltaTime;
        if (time > 1)
        {
            if (time > 1.5f)
            {
                target = Random.rotation;
                start = transform.rotation;
                time = 0;
            }
        }
        else
            transform.rotation = Quaternion.Slerp(start, target, time);
    }
}
