/*
 * Localizes UI text. At startup it collects every object tagged "Localize", and UpdateLocales
 * replaces each collected object's Text with the string for the chosen locale. The string entry is
 * found by matching the GameObject's name against the serialized localizedStrings list.
 * Loading-finished events play the language and picture animations.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Overly
{
    public class LanguageSelector : Singleton<LanguageSelector>
    {

        [SerializeField] private Animator languageAnim;
        [SerializeField] private Animator pictureAnim;

        /// <summary>
        /// Roots of hierarchies that start inactive; they are searched by hand, because
        /// FindGameObjectsWithTag returns only active objects.
        /// </summary>
        [SerializeField] private Transform[] inactiveAtStart;

        [SerializeField] private List<LocalizationStrings> localizedStrings = new List<LocalizationStrings>();
        private List<GameObject> toLocalize = new List<GameObject>();

        /// <summary>
        /// Locale last applied by UpdateLocales; it is null until the first call.
        /// </summary>
        public string currLocale { get; private set; }

        // Use this for initialization
        private void Start()
        {
            GameObject[] gos = GameObject.FindGameObjectsWithTag("Localize");
            toLocalize.AddRange(gos);

            foreach (Transform t in inactiveAtStart)
            {
                FindTransformByTag("Localize", t, ref toLocalize);
            }

            // Registers for the main-channel finishedLoad event, which fires the "FinishedLoading"
            // triggers.
            EventHandler.AddListener(eventChannels.mainChannel, mainChannelEvents.finishedLoad, OnLoadingFinished);
        }

        private void OnLoadingFinished(eventArgExtend e)
        {
            languageAnim.SetTrigger("FinishedLoading");
            pictureAnim.SetTrigger("FinishedLoading");
        }

        /// <summary>
        /// Method is used to setup all the Things to a new Locale
        /// </summary>
        public void UpdateLocales(string newLocale)
        {
            foreach (GameObject g in toLocalize)
            {
                // Every collected object is expected to have a Text component.
                Text txt = g.GetComponent<Text>();

                // Objects whose name has no entry are logged and skipped, so the rest of the list
                // is still updated.
                if (localizedStrings.FindIndex(x => x.name == g.name) < 0)
                {
                    Debug.LogError("No localization strings for " + g.name + "! Continuing along the list");
                    continue;
                }

                var strs = localizedStrings.Find(x => x.name == g.name);
                // If the entry has no string for newLocale, the current text is kept.
                txt.text = strs.locales.Find(x => x.locale == newLocale)?.localeString ?? txt.text;
            }

            Analytics.LogEvent("Locale", "SetLocale", newLocale, 0);
            currLocale = newLocale;
        }

        /// <summary>
        /// Depth-first walk over every descendant of toTraverse; the root itself is not tested.
        /// Matches are appended to goList.
        /// </summary>
        private void FindTransformByTag(string tag, Transform toTraverse, ref List<GameObject> goList)
        {
            foreach (Transform t in toTraverse)
            {
                if (t.tag == tag)
                {
                    goList.Add(t.gameObject);
                }

                if (t.childCount > 0)
                {
                    FindTransformByTag(tag, t, ref goList);
                }
            }
        }

        /// <summary>
        /// One entry per localized object, keyed by GameObject name. It holds one string per locale
        /// code.
        /// </summary>
        [System.Serializable]
        private class LocalizationStrings
        {
            public string name;

            [SerializeField]
            public List<LocaleHolder> locales = new List<LocaleHolder>();

            public LocalizationStrings(string name)
            {
                this.name = name;
            }

            [System.Serializable]
            public class LocaleHolder
            {
                public string locale;
                [Multiline]
                public string localeString;
            }
        }


    } 
}
