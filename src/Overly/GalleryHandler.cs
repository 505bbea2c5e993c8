/*
 * Lays out a carousel of RectTransforms along a horizontal strip, all driven by one phase value,
 * alpha. Each image keeps a fixed offset from alpha. Each frame, Update adds the swipe input to
 * alpha, or, when there is no swipe, a magnetic pull toward the nearest multiple of alphaStep.
 * Images are laid out again only when alpha has changed. refreshImages passes each image's wrapped
 * phase through curves to get its position, scale and draw order, and records the image in the
 * selection area as selected.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

namespace Overly{
    public class GalleryHandler : MonoBehaviour {
        #region Serialized Fields
        [Header("Curves for gallery view")]
        [SerializeField] AnimationCurve zoomCurve;
        [SerializeField] AnimationCurve positionCurve;
        [SerializeField] AnimationCurve orderFactor;
        [SerializeField] AnimationCurve selectionArea;

        [Header("Gallery RectTransforms")]
        public RectTransform[] imageGallery;
        public RectTransform edgeLeft;
        public RectTransform edgeRight;
        #endregion
        #region Public Fields
        [Header("\"Constants\"")]
        public float rotationSensibility = 1.0f;
        public RectTransform selected {get; protected set;}
        #endregion
        #region Protected Fields
        protected float alphaStep = 10f;
        [SerializeField]
        protected float alpha;
        protected float lastFrameAlpha;
        public CatchSwipe inputSource;
        protected float magneticForce;
        #endregion
        #region Private Fields
        private float swipeFieldWidth = 300f;
        Dictionary<RectTransform, float> alphaoff = new Dictionary<RectTransform, float>();
        #endregion
        #region Magnetism Settings
        [Header("Magnetizaiton Parameters")]
        public bool doMagnetize = true;
        public float magnetizationMaxForceFactor = 0.09f;
        public float magnetizationRangeAlphaStepFraction = 0.5f;
        #endregion
        #region Overridable Methods
        public virtual void Start(){
            StartCoroutine(Init());     
        }

        /// <summary>
        /// Offsets are set before the first layout; the layout waits one frame.
        /// </summary>
        public IEnumerator Init(){
            alphaInitialization();
            yield return null;
            refreshImages();
        }
        protected virtual void Update(){
            // The strip width is the sum of both edges' distances from the origin.
            swipeFieldWidth = Mathf.Abs(edgeLeft.localPosition.x) + Mathf.Abs(edgeRight.localPosition.x);
            updateMagnetization();
            updateAlpha();
            if (Mathf.Abs(lastFrameAlpha - alpha) > 1e-6f)
            {
                refreshImages();
            }
            lastFrameAlpha = alpha;            
        }
        /// <summary>
        /// Spreads the offsets evenly around zero. With 5 images, alphaStep is 0.25 and the offsets
        /// are −0.5, −0.25, 0, 0.25 and 0.5. With one image, alphaStep keeps its default of 10 and
        /// the offset is 0.
        /// </summary>
        protected virtual void alphaInitialization(){
            alpha = 1;
            if (imageGallery.Length > 1){
                alphaStep = 1f / (imageGallery.Length - 1f);
            }
            float alphaOffForIndex = -(imageGallery.Length - 1) * alphaStep / 2f;
            alphaoff.Clear();
            foreach (RectTransform o in imageGallery)
            {
                alphaoff.Add(o, alphaOffForIndex);
                alphaOffForIndex += alphaStep;
            }
            lastFrameAlpha = alpha;
        }
        protected virtual void updateAlpha()
        {
            // A non-zero swipe takes priority over the magnetic pull.
            alpha += Mathf.Abs(inputSource.NetSwipe.x) > 0f ? inputSource.NetSwipe.x * rotationSensibility : magneticForce * magnetizationMaxForceFactor;
            // Adds ten wrap periods, so alpha becomes positive again without changing the layout,
            // because refreshImages wraps by 1 + alphaStep.
            if (alpha < 0)
                alpha += ( 1 + alphaStep) * 10;
        }
        protected virtual void updateMagnetization()
        {
            // The force is recomputed only while no swipe is active; otherwise magneticForce keeps
            // its last value.
            if (Mathf.Abs(inputSource.NetSwipe.x) <= 0.001 && doMagnetize)
            {
                // alphaDiff is how far alpha is past the last snap point. With alphaStep 0.25 and
                // alpha 1.3 it is 0.05, which is below the half-step range of 0.125, so the force
                // is −0.05 and updateAlpha adds −0.05 × 0.09.
                var alphaDiff = alpha % alphaStep;
                if (alphaDiff < magnetizationRangeAlphaStepFraction * alphaStep)
                {
                    if (alphaDiff < rotationSensibility)
                    {
                        magneticForce = -alphaDiff;
                    }
                    else
                    {
                        magneticForce = -alphaDiff * magnetizationMaxForceFactor;

                    }

                }
                else if (alphaDiff > alphaStep * (1 - magnetizationRangeAlphaStepFraction))
                {
                    if (alphaDiff < rotationSensibility)
                    {
                        magneticForce = alphaDiff;
                    }
                    else
                    {
                        magneticForce = (alphaStep - alphaDiff) * magnetizationMaxForceFactor;
                    }
                }
            }
        }
        protected virtual void refreshImages()
        {
            List<KeyValuePair<RectTransform, float>> zpositionAndSibling = new List<KeyValuePair<RectTransform, float>>(); 
            foreach (RectTransform trans in imageGallery)
            {
                // Wraps each image's phase into the range 0 to 1 + alphaStep, so images leaving
                // one end come back in at the other.
                var localAlpha = (alpha + alphaoff[trans]) % (1 + alphaStep);
                if (localAlpha < 0)
                    localAlpha = 1 + alphaStep + localAlpha;
                var curvePos = positionCurve.Evaluate(localAlpha);
                trans.name = (curvePos + string.Empty);
                // A curve value from 0 to 1 maps across the strip, centered on zero.
                trans.localPosition = Vector3.right * (curvePos * swipeFieldWidth - swipeFieldWidth / 2);
                trans.localScale = Vector3.one * zoomCurve.Evaluate(curvePos);
                zpositionAndSibling.Add(new KeyValuePair<RectTransform, float>(trans, orderFactor.Evaluate(localAlpha)));
                // When several images are in the selection area, the last one checked wins.
                if (selectionArea.Evaluate(curvePos) >= 0.75f)
                {
                    selected = trans;
                }
            }

            // Images are moved to last sibling in ascending orderFactor order, so the highest
            // value ends up last and is drawn on top.
            var sorted = zpositionAndSibling.OrderBy(kvp => kvp.Value);
            foreach (var pair in sorted)
            {
                pair.Key.SetAsLastSibling();
            }
        }
        #endregion
    }
}
