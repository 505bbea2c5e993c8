/*
 * Drives the editing panel for a single beacon: URL and range fields, interaction toggles, a
 * panorama sphere with its texture and rotation, and a draggable blip. StartEditing, fired by
 * BeaconList.ConfigureThis, either resets the panel for a new id or fills it from stored values.
 * SaveEdit packs the panel back into a list and broadcasts finishedEditing. Interaction types
 * travel as a string of '0' and '1' characters, one per toggle, in array order.
 */
namespace Overly.Configuration
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using System.Collections;
    
    public class Configurator : MonoBehaviour
    {
        [SerializeField] private List<Texture2D> textures = null;
        [SerializeField] private Renderer sphereRend      = null;
        [SerializeField] private Transform sphereTrans    = null;
        [SerializeField] private InputField url           = null;
        [SerializeField] private InputField range         = null;
        [SerializeField] private Toggle[] interractTypes  = null;
        [SerializeField] private RectTransform blip       = null;
        [SerializeField] private InputField uuidHolder    = null;

        /// <summary>
        /// Id of the beacon being edited; SaveEdit does nothing while it is null or empty.
        /// </summary>
        private string currentConfig;

        void Start()
        {
            // The returned string is discarded here; the call only logs the current toggle
            // pattern.
            ConcatVals();
            EventHandler.AddListener(eventChannels.configChannel, configChannelEvents.startEditing, StartEditing);
        }

        private void StartEditing(eventArgExtend e)
        {
            // Element 0 says whether the beacon is configured, which decides how many elements
            // follow.
            if ((bool) e.args[0])
            {
                string uuid = (string) e.args[1];
                string texName = (string) e.args[2];
                string url = (string) e.args[3];
                string action = (string) e.args[4];
                Quaternion rotation = (Quaternion) e.args[5];
                // The range arrives as a float and is turned into text for the input field.
                string range = ((float) e.args[6]) + string.Empty;
                Vector3 blipPosition = (Vector3) e.args[7];

                StartCoroutine(ConfigExisting(uuid, texName, url, action, rotation, range, blipPosition));
            } else
            {
                string uuid = (string) e.args[1];
                ConfigNew(uuid);
            }
        }
        
        /// <summary>
        /// Starts new config for a new uuid and resetss variables
        /// </summary>
        public void ConfigNew()
        {
            // An id typed by hand gets the "0x" prefix before it becomes the current id.
            ConfigNew("0x" + uuidHolder.text);
        }
        
        private void ConfigNew(string uuid)
        {
            url.text = string.Empty;
            range.text = string.Empty;
            // Switches off the first four toggles. DecodeValues indexes the toggles by character
            // position, so a string longer than the toggle array throws, and a shorter one leaves
            // the remaining toggles unchanged.
            DecodeValues("0000");
            sphereRend.material.mainTexture = textures[0];
            sphereTrans.rotation = Quaternion.identity;
            currentConfig = uuid;
            // A new configuration always puts the marker at canvas position (100, 100).
            blip.anchoredPosition = new Vector2(100, 100);
        }
        
        /// <summary>
        /// Starts configuration for existing uuid and resets variables to the matching values
        /// </summary>
        /// <param name="uuid">the beacon's uuid</param>
        /// <param name="texName"> the background texture's name</param>
        /// <param name="url">the url to the website</param>
        /// <param name="action">the actions to be executed on interract</param>
        /// <param name="rotation">the background environment's rotation</param>
        /// <param name="range">the detection range for this beacon</param>
        /// <param name="blipPosition">the position of the props' blip</param>
        private IEnumerator ConfigExisting(string uuid, string texName, string url,
            string action, Quaternion rotation, string range, Vector3 blipPosition)
        {
            currentConfig = uuid;
            this.url.text = url;
            DecodeValues(action);
            this.range.text = range;
            
            // Matches by asset name. With no match, Find returns null and the material is left
            // without a texture.
            var tex = textures.Find(x => x.name == texName);
            sphereRend.material.mainTexture = tex;
            sphereTrans.rotation = rotation;
            // Waits one frame before positioning the blip.
            yield return null;
            // The stored position is local to the sphere, as BlipPosition reports
            // realBlip.localPosition. It is converted to world space with the sphere's new
            // rotation, then to screen pixels for PositionBlip, and BlipDragger.Update turns that
            // back into realBlip's position.
            blipPosition = sphereTrans.TransformPoint(blipPosition);
            Debug.Log(Camera.main.WorldToScreenPoint(blipPosition));
            blip.GetComponent<BlipDragger>().PositionBlip(Camera.main.WorldToScreenPoint(blipPosition));
        }
        
        /// <summary>
        /// Called when Saving an Edit of an existing object
        /// </summary>
        public void SaveEdit()
        {
            if (string.IsNullOrEmpty(currentConfig)) return;
            
            // The order of these entries is the index order that BeaconList.FinishedEditing reads.
            List<object> result = new List<object>();
            result.Add(currentConfig);
            result.Add(url.text);
            result.Add(ConcatVals());
            result.Add(sphereRend.material.mainTexture.name);
            result.Add(sphereTrans.rotation);
            // The range is sent as the raw field text, not parsed.
            result.Add(range.text);
            result.Add(blip.GetComponent<BlipDragger>().BlipPosition());

            eventArgExtend e = new eventArgExtend();
            e.args = result;
            EventHandler.Broadcast(eventChannels.configChannel, configChannelEvents.finishedEditing, e);
        }
        
        /// <summary>
        /// Builds one character per toggle in array order, e.g. on, off, on, on gives "1011"; with
        /// no toggles it returns an empty string.
        /// </summary>
        private string ConcatVals()
        {
            string result = string.Empty;
            for (int i = 0; i < interractTypes.Length; i++)
            {
                result += interractTypes[i].isOn ? 1 : 0;
            }
            Debug.Log(result);
            
            return result;
        }

        private void DecodeValues(string val)
        {
            for (int i = 0; i < val.Length; i++)
            {
                interractTypes[i].isOn = (val[i] == '1');
            }
        }
    }
}
