using UnityEngine;

public class RotationCopy : MonoBehaviour
{
    [SerializeField]
    private Transform parentToCopy;

    // Update is called once per frame
    void Update()
    {
        transform.rotation = parentToCopy.rotation;
    }
}
