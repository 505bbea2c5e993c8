/*
 * Shows a collapsible list of toggles with a summary label. Every frame, Update rewrites the label
 * from the checked toggles. OnClick runs a coroutine that grows or shrinks the panel's height
 * along slideCurve, using curve time 0 to 0.5 for the closed-to-open range.
 */
namespace Overly.Configuration
{
    using System.Collections;
    using UnityEngine;
    using UnityEngine.UI;
    
    public class ContentDropdownHandler : MonoBehaviour
    {
        [SerializeField] private AnimationCurve slideCurve = null;
        [SerializeField] private Toggle[] toggles          = null;
        [SerializeField] private Text textBox              = null;
        [SerializeField] private RectTransform dropDown    = null;

        private int counter = 0;
        
        // Start is called before the first frame update
        private void Start()
        {
            // Starts collapsed: zero height and no offset.
            dropDown.sizeDelta = new Vector2(0, 0);
            dropDown.anchoredPosition = new Vector2(0, 0);
            textBox.text = "None";
        }

        private void Update()
        {
            string toDisplay = string.Empty;
            counter = 0;
            for (int i = 0; i < toggles.Length; i++)
            {
                if (toggles[i].isOn)
                {
                    counter++;
                    // Checked labels are joined by ", ", so two of three checked reads like "A, B".
                    toDisplay += (counter > 1 ? ", " : string.Empty) + toggles[i].GetComponentInChildren<Text>().text;
                }
            }

            // These overrides run after the loop, so all checked shows "Everything" and none
            // checked shows "None"; with an empty array, "None" wins.
            if (counter == toggles.Length) toDisplay = "Everything";
            if (counter == 0) toDisplay = "None";

            textBox.text = toDisplay;
        }
        
        /// <summary>
        /// Called when Clicked
        /// </summary>
        public void OnClick()
        {
            // A height above 100 is taken as open, so time starts at 0.5 and runs backwards.
            // Otherwise it starts at 0 and runs forwards.
            float sizeModifier = dropDown.sizeDelta.y;
            var time = (sizeModifier > 100.0f) ? 0.5f : 0.0f;
            int modifier = (time == 0.5f) ? -1 : 1;
            StopAllCoroutines();
            StartCoroutine(OpenClose(time, modifier));
        }
        
        /// <summary>
        /// Plays the open close animation
        /// </summary>
        private IEnumerator OpenClose(float time, int modifier)
        {
            // The do-while always takes at least one step, which moves time off the 0 or 0.5 start
            // point so the loop condition can hold. The loop ends once time leaves the open
            // interval, and the height and the downward offset both follow the curve.
            do
            {
                time += Time.smoothDeltaTime * modifier;
                dropDown.sizeDelta = new Vector2(0.0f, slideCurve.Evaluate(time));
                dropDown.anchoredPosition = new Vector2(0.0f, -slideCurve.Evaluate(time));

                yield return null;
            } while (time > 0.0f && time < 0.5f);
        }
    }
}
