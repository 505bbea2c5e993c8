/*
 * Text colour feedback: Red or Green sets that colour at once, then fades back to DefaultColor
 * over time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Text))]
public class AnimatedTextButton : MonoBehaviour {

    public Color RedColor;
    public Color GreenColor;
    public Color DefaultColor;

    private Text TextInstance;
    private float _counter;
    public float WaitTime = 1f;
    /// <summary>
    /// GuessFish compares this against the current fish GameObject's name to decide whether a tap
    /// is correct.
    /// </summary>
    public string fishName = "Fish here!";

    private void Awake()
    {
        TextInstance = GetComponent<Text>();
    }

    private void OnEnable()
    {
        TextInstance.color = DefaultColor;
    }

    public void Red()
    {
        StopAllCoroutines();
        StartCoroutine(ResetToDefault(RedColor));
    }

    public void Green()
    {
        StopAllCoroutines();
        StartCoroutine(ResetToDefault(GreenColor));
    }

    private IEnumerator ResetToDefault(Color color)
    {
        _counter = 0;

        do
        {
            // The lerp factor is elapsed seconds, so after 0.5 s the colour is halfway back; it
            // reaches DefaultColor at 1 s even when WaitTime is longer.
            TextInstance.color = Color.Lerp(color, DefaultColor, _counter);
            yield return null;
            _counter += Time.deltaTime;
        }
        while (_counter < WaitTime);

        TextInstance.color = DefaultColor;

        yield return null;
    }
}
