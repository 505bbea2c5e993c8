/*
 * Runs a full-screen image viewer that swaps the center image for a neighbour on a swipe or arrow
 * call, and lets the center image be pinch-zoomed. SetNewGallery replaces the entry list, destroys
 * the old textures and starts GalleryLoad, which reads each file from disk in turn and puts the
 * first one in the center with its localized caption. UpdateXOffset adds up swipe distance,
 * shrinking the center panel and shifting its pivot, and past a threshold calls Left or Right.
 * Their coroutines run Transition and then copy the new image into the center panel. The letDrag
 * flag blocks further swipes until Transition finishes, and Update toggles scrolling, the swipe
 * catcher and the buttons depending on whether the image is zoomed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections;
using System;
using Overly.Data;

namespace Overly{
    public class GalleryControll : Singleton<GalleryControll>{
        /// <summary>
        /// Gallery entries. The used texture stays null until GalleryLoad reaches that entry, and
        /// swipes are ignored while any entry is still null.
        /// </summary>
        [SerializeField] HereImage[] contentSprites;
        [SerializeField] RectTransform leftTransform;
        [SerializeField] RectTransform rightTransform;
        [SerializeField] RectTransform centerTransform;
        [SerializeField] AnimationCurve transitionCurve;
        [SerializeField] AnimationCurve pivotCurve;
        [SerializeField] AnimationCurve scaleCurve;
        [SerializeField] Image centerImage;

        [SerializeField] Text caption;
        [SerializeField] Text hiddenCaption;
        [SerializeField] float zoomSpeed = 0.5f;
        [SerializeField] CatchSwipe catcher;

        [SerializeField] ScrollRect scrollRekt;

        [SerializeField] GameObject[] buttons;

        [SerializeField] RectTransform parentTrans;

        /// <summary>
        /// Swipe distance gathered since the last reset; once it passes 0.15 its sign picks Left
        /// (positive) or Right (negative).
        /// </summary>
        float xOffset;
        Vector2 leftPivot = new Vector2(0, 0.5f);
        Vector2 rightPivot = new Vector2(1, 0.5f);
        Vector2 fullScale = Vector2.one;
        Vector2 noScale = Vector2.zero;
        /// <summary>
        /// True once the center image's scale exceeds 1.01; it is recomputed at the end of every
        /// Update.
        /// </summary>
        bool isZoomed;
        /// <summary>
        /// Pinch zoom runs only while this is set; SetCenterImageAspect sets it to the opposite of
        /// its open argument.
        /// </summary>
        bool isActive;
        bool letDrag = true;
        /// <summary>
        /// SmoothDamp velocity for easing the scale back to 1; each pinch frame zeroes it, so the
        /// easing starts again from rest.
        /// </summary>
        Vector2 lastPos;
        /// <summary>
        /// Position in contentSprites; the arrow coroutines wrap it at both ends.
        /// </summary>
        int index;
        Coroutine loader;

        private void Update(){
            scrollRekt.enabled = isZoomed;
            catcher.gameObject.SetActive(!isZoomed);
            foreach(var button in buttons){
                button.SetActive(!isZoomed);
            }

            // The first child of the center panel is the image that gets zoomed.
            var curImage = centerTransform.GetChild(0).GetComponent<RectTransform>();
            if(isActive && Input.touchCount > 1){
                centerTransform.GetComponentInChildren<AspectRatioFitter>().enabled = false;
                var firstTouch = Input.GetTouch(0);
                var secondTouch = Input.GetTouch(1);
                var firstPos = ScreenToCanvas(firstTouch.position);
                var firstDelta = ScreenToCanvas(firstTouch.deltaPosition);
                var secondPos = ScreenToCanvas(secondTouch.position);
                var secondDelta = ScreenToCanvas(secondTouch.deltaPosition);

                // Subtracting each touch's delta rebuilds last frame's finger positions, so the
                // zoom follows how much the finger gap changed in one frame.
                var prevPosOfFirst = firstPos - firstDelta;
                var prevPosOfSecond = secondPos - secondDelta;

                var prevDif = (prevPosOfFirst - prevPosOfSecond).magnitude;
                var curDif = (firstPos - secondPos).magnitude;

                // A positive value means the fingers moved together, so the image shrinks;
                // multiplying by the current scale keeps the step proportional to the zoom level.
                var fullChange = (prevDif - curDif) * 0.05f * curImage.localScale.x;

                // Scale has a floor of 0.75. For example, at scale 2, fingers closing by 20 canvas
                // units give 20 × 0.05 × 2 = 2; 2 − 2 = 0 is not above 0.75, so the scale is
                // clamped to 0.75.
                if((curImage.localScale - new Vector3(fullChange, fullChange)).x > 0.75f){
                    // The offset is divided by the old scale and multiplied by the new one, so it
                    // shrinks or grows with the image; offset 100 at scale 2 becomes 50 at scale
                    // 1.
                    var or = curImage.anchoredPosition / curImage.localScale.x;
                    curImage.anchoredPosition = or * (curImage.localScale.x - fullChange);
                    curImage.localScale -= new Vector3(fullChange, fullChange);
                }else{
                    curImage.localScale = new Vector2(0.75f, 0.75f);
                }
                lastPos = Vector2.zero;

                // Scrolling is switched off during a pinch so the scroll rect does not move the
                // image at the same time.
                scrollRekt.enabled = false;
            }else{
                // Without a pinch, a scale below 1 eases back to 1 over about 0.1 seconds.
                if(curImage.localScale.x < 1){
                    curImage.localScale = Vector2.SmoothDamp(curImage.localScale, Vector2.one, ref lastPos, 0.1f, 10000, Time.deltaTime);
                }
                // The aspect fitter is off while zoomed so it does not override the enlarged
                // image's size.
                centerTransform.GetComponentInChildren<AspectRatioFitter>().enabled = !isZoomed;
                if(isZoomed){
                    curImage.pivot = new Vector2(0.5f, 0.5f);
                }
            }
            isZoomed = curImage.localScale.x > 1.01f;
        }
        /// <summary>
        /// Scales each axis by the ratio of the parent RectTransform's size to the screen size. On
        /// a 1080-pixel-wide screen with a 540-unit canvas, x = 540 maps to 270. The mapping has no
        /// offset, so it works for touch deltas as well as positions.
        /// </summary>
        Vector2 ScreenToCanvas(Vector2 screenCoordinates){
            Vector2 canvasCoordinates = Vector2.zero;
            int screenX = Screen.width;
            int screenY = Screen.height;
            
            var parent = transform.parent.GetComponent<RectTransform>();
            var canvasX = parent.sizeDelta.x;
            var canvasY = parent.sizeDelta.y;

            canvasCoordinates = new Vector2(screenCoordinates.x/screenX * canvasX, screenCoordinates.y/screenY * canvasY);

            return canvasCoordinates;
        }

        public void OnControllDrag(BaseEventData data){

        }
        //for dragging things around
        public void UpdateXOffset(float x){
            // Swipes are ignored during a transition and until every texture has loaded.
            if(letDrag && Array.TrueForAll(contentSprites, s => s.used != null)){
                xOffset += x;
                // The curves of xOffset shrink the center panel and slide its pivot toward the
                // side the swipe moves it.
                centerTransform.localScale = Vector2.Lerp(noScale, fullScale, scaleCurve.Evaluate(xOffset));
                centerTransform.pivot = Vector2.Lerp(leftPivot, rightPivot, pivotCurve.Evaluate(xOffset));

                // Crossing ±0.15 commits the swipe. The unused part of the scale curve becomes
                // Transition's start time, so the animation picks up from where the drag left it.
                if(xOffset > 0.15f){
                    Left(1-scaleCurve.Evaluate(xOffset));
                    letDrag = false;
                    ResetXOffset();
                }else if(xOffset < -0.15f){
                    Right(1- scaleCurve.Evaluate(xOffset));
                    letDrag = false;
                    ResetXOffset();
                }    
            }                        
        }
        //reset swipe action
        public void ResetXOffset(){
            xOffset = 0;
        }
        public void ScrollThing(Vector2 pos){

        }

        /// <summary>
        /// Builds a sprite that covers the whole current texture with a centered pivot and shows it
        /// on centerImage. The child scale is reset first so zoom from the previous view does not
        /// carry over.
        /// </summary>
        public void SetBackgroundImage(){
            centerTransform.GetChild(0).localScale = Vector2.one;
            
            var toSetTexture = Sprite.Create(contentSprites[index].used, new Rect(0,0,contentSprites[index].used.width, contentSprites[index].used.height), new Vector2(.5f, .5f ));
            centerImage.GetComponent<Image>().sprite = toSetTexture;            
            StartCoroutine(SetCenterImageAspect(true));
        }
        public void Right(float start){
            StartCoroutine(RightArrow(start));
        }
        public IEnumerator RightArrow(float start){
            // Moves forward, wrapping from the last entry back to 0.
            if(++index > contentSprites.Length-1){
                index = 0;
            }
            // The next image and its aspect are loaded into the right panel before it grows into
            // view.
            rightTransform.GetComponentInChildren<RawImage>().texture = contentSprites[index].used;
            rightTransform.GetComponentInChildren<AspectRatioFitter>().aspectRatio = contentSprites[index].used.width/(float)contentSprites[index].used.height;
            // Waits for the whole animation. The right panel is then collapsed back to zero scale
            // at its right-edge pivot, and the center panel is restored showing the same texture,
            // so the swap cannot be seen.
            yield return StartCoroutine(Transition(rightTransform, 3, start));
            
            rightTransform.localScale = new Vector2(0, 0);
            rightTransform.pivot = new Vector2(1, 0.5f);
            centerTransform.localScale = Vector2.one;
            centerTransform.pivot = new Vector2(0.5f, 0.5f);

            centerTransform.GetComponentInChildren<RawImage>().texture = contentSprites[index].used;
            centerTransform.GetComponentInChildren<AspectRatioFitter>().aspectRatio = contentSprites[index].used.width/(float)contentSprites[index].used.height;
            centerTransform.sizeDelta = Vector2.zero;
            // The caption is the entry whose locale matches the currently selected locale.
            var setString = contentSprites[index].caption.Find(x => x.localeName == LanguageSelector.instance.currLocale).heldText;
            caption.text = setString;
            hiddenCaption.text = setString;
        }
        
        /// <summary>
        /// Destroys the outgoing textures, then copies captions and file paths into new entries
        /// that have no texture yet. A load still running is stopped before a new one starts, so
        /// only one loader fills the entries.
        /// </summary>
        public void SetNewGallery(ImageHolder[] sprites){
            foreach(var obj in contentSprites){
                if(obj.used != null){
                    Destroy(obj.used);
                }
            }
            index = 0;
            var newSprites = new HereImage[sprites.Length];
            for(int i = 0; i < sprites.Length; ++i){
                newSprites[i] = new HereImage();
                newSprites[i].caption = sprites[i].caption;
                newSprites[i].toUseImage = sprites[i].toUseImage;
            }
           
            contentSprites = newSprites;
            if(loader != null){
                StopCoroutine(loader);
            }
            loader = StartCoroutine(GalleryLoad());
            // Each positioner recomputes its parent size for the new gallery.
            var rawPos = GetComponentsInChildren<RawImagePositioner>();
            foreach(var raw in rawPos){
                raw.SetParentSize();
            }
        }

        IEnumerator GalleryLoad(){
            // Waits one second, then loads each file in order through a file URL.
            yield return new WaitForSeconds(1);
            for(int i = 0; i < contentSprites.Length; ++i){
                WWW www = new WWW("file://" + contentSprites[i].toUseImage);
                yield return www;
                // The 2×2 texture is only a starting size; LoadImageIntoTexture resizes it to the
                // image's dimensions.
                Texture2D tex = new Texture2D(2, 2);
                www.LoadImageIntoTexture(tex);
                www.Dispose();

                if(tex != null){
                    contentSprites[i].used = tex;
                    tex.name = string.Empty + i;
                    // The first image is shown in the center as soon as it loads, before the
                    // others are read.
                    if(i == 0){
                        centerTransform.GetComponentInChildren<RawImage>().texture = contentSprites[i].used;
                        centerTransform.GetComponentInChildren<AspectRatioFitter>().aspectRatio = contentSprites[i].used.width/(float)contentSprites[i].used.height;
                        
                        centerTransform.GetComponentInChildren<RawImagePositioner>().uiRekt = transform.parent.GetComponent<RectTransform>();

                        var setString = contentSprites[index].caption.Find(x => x.localeName == LanguageSelector.instance.currLocale).heldText;
                        caption.text = setString;
                        hiddenCaption.text = setString;
                    }
                }else{
                    --i;
                }
                // Waits four frames between files to spread the decoding over several frames.
                for(int j = 0; j < 4; ++j){
                    yield return null;
                }
            }
        }
        /// <summary>
        /// Loads one entry through ContentController.LoadTexture. After 0.3 seconds, entry 0 goes
        /// to the center panel with its caption, as in GalleryLoad; the parameter hides the index
        /// field.
        /// </summary>
        IEnumerator LoadFile(int index){
            var tex = ContentController.LoadTexture(contentSprites[index].toUseImage);
            contentSprites[index].used = tex;
            yield return new WaitForSeconds(0.3f);
            if(index == 0){
                centerTransform.GetComponentInChildren<RawImage>().texture = contentSprites[index].used;
                centerTransform.GetComponentInChildren<AspectRatioFitter>().aspectRatio = contentSprites[index].used.width/(float)contentSprites[index].used.height;
                
                centerTransform.GetComponentInChildren<RawImagePositioner>().uiRekt = transform.parent.GetComponent<RectTransform>();

                var setString = contentSprites[index].caption.Find(x => x.localeName == LanguageSelector.instance.currLocale).heldText;
                caption.text = setString;
                hiddenCaption.text = setString;
            }
        }
        public void Left(float start){
            StartCoroutine(LeftArrow(start));
        }
        public IEnumerator LeftArrow(float start){
            // Moves back, wrapping from 0 to the last entry.
            if(--index < 0){
                index = contentSprites.Length-1;
            }
            leftTransform.GetComponentInChildren<RawImage>().texture = contentSprites[index].used;
            leftTransform.GetComponentInChildren<AspectRatioFitter>().aspectRatio = contentSprites[index].used.width/(float)contentSprites[index].used.height;
            // Same sequence as RightArrow, mirrored: the left panel grows in, then collapses back
            // to its left-edge pivot.
            yield return StartCoroutine(Transition(leftTransform, 3, start));
            
            leftTransform.localScale = new Vector2(0, 0);
            leftTransform.pivot = new Vector2(0, 0.5f);
            centerTransform.localScale = Vector2.one;
            centerTransform.pivot = new Vector2(0.5f, 0.5f);

            centerTransform.GetComponentInChildren<RawImage>().texture = contentSprites[index].used;
            centerTransform.GetComponentInChildren<AspectRatioFitter>().aspectRatio = contentSprites[index].used.width/(float)contentSprites[index].used.height;
            var setString = contentSprites[index].caption.Find(x => x.localeName == LanguageSelector.instance.currLocale).heldText;
            caption.text = setString;
            hiddenCaption.text = setString;
        }
        /// <summary>
        /// Animates two panels together. The expanding panel grows from its current scale to 1
        /// while its pivot moves to the center, and the center panel shrinks to zero. Time starts
        /// at startValue and advances by speed times the smoothed frame time through
        /// transitionCurve, so at speed 3 a full run takes about a third of a second.
        /// </summary>
        IEnumerator Transition(RectTransform expanding, float speed, float startValue){
            var start = expanding.localScale;
            var start0 = new Vector2(0, 0);
            var end = centerTransform.localScale;
            var end0 = new Vector2(1, 1);
            
            var startPivot = expanding.pivot;
            // Mirrors the pivot. A panel coming in from the left (pivot x 0) pushes the center
            // panel out toward x = 1, and one from the right pushes it toward x = 0.
            var targetPivot = new Vector2(Mathf.Abs(startPivot.x-1), 0.5f);
            var centerPivot = new Vector2(0.5f, 0.5f);
            float time = startValue;
            do{
                time += Time.smoothDeltaTime * speed;
                var fromCurve = transitionCurve.Evaluate(time);
                expanding.localScale = Vector2.Lerp(start, end0, fromCurve);
                expanding.pivot = Vector2.Lerp(startPivot, centerPivot, fromCurve);

                centerTransform.localScale = Vector2.Lerp(end, start0, fromCurve);
                centerTransform.pivot = Vector2.Lerp(centerPivot, targetPivot, fromCurve);
                yield return null;
            }
            while(time < 1);
            // Swipes are allowed again only after the animation ends.
            letDrag = true;
        }
        /// <summary>
        /// Lerps centerImage's aspect ratio between the parent's ratio and the sprite texture's
        /// ratio over about half a second. Open goes from parent to texture, and closed goes the
        /// other way.
        /// </summary>
        public IEnumerator SetCenterImageAspect(bool open){            
            var spr = centerImage.sprite;
            float sprWidth = spr.texture.width;
            float sprHeight = spr.texture.height;
            var targetRatio = sprWidth/sprHeight;

            var parent = transform.parent.GetComponent<RectTransform>();
            var startRatio = parent.sizeDelta.x/parent.sizeDelta.y;
            isActive = !open;
            
            float time = 0;
            do{
                time += Time.smoothDeltaTime * 2;
                centerImage.GetComponent<AspectRatioFitter>().aspectRatio = Mathf.Lerp(open ? startRatio : targetRatio, open ? targetRatio : startRatio, time);
                yield return null;
            }    
            while(time < 1);
        }

        /// <summary>
        /// A gallery entry: ImageHolder's caption and file path plus the texture loaded from that
        /// path.
        /// </summary>
        [Serializable]
        private class HereImage : ImageHolder{
            public Texture2D used;
        }
    }
}
