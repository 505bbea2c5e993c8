/*
 * Holds one content item's media and texts: a main image, gallery images with per-locale captions,
 * tagged texts in several locales, AR videos, video links and an interactive type. An instance can
 * be made as an editor asset or built at runtime from JSON by LoadFromJson. ContentController
 * reads it through the getters, and ToString builds a colour-tagged summary for the console.
 */
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using System;

namespace Overly.Data
{
    [CreateAssetMenu(fileName = "External Data Holder", menuName = "Overly/Data Holder")]
    public class DataHolder : ScriptableObject
    {
        [SerializeField]
        public string mainImage;
        [SerializeField]
        public List<ImageHolder> galleryList;
        [SerializeField]
        public List<LocalizationHolder> attachedTexts = new List<LocalizationHolder>();

        public List<ArVideoHolder> arVideos = new List<ArVideoHolder>();

        [SerializeField]
        public List<string> videoPaths;

        [SerializeField]
        public InterractiveVariants interractType;

        [System.Serializable]
        public class ArVideoHolder
        {
            public string name;
            public string path;
        }

        [System.Serializable]
        public class LocalizationHolder
        {
            public string tag;
            public List<LocalizedText> textHolder = new List<LocalizedText>();
        }

        public override string ToString()
        {
            string ret = string.Empty;
            // The result uses rich-text colour tags that the Unity console renders.
            ret += "Contents of <color=yellow>" + name + "</color>:";
            if (galleryList.Count > 0)
            {
                for (int i = 0; i < galleryList.Count; i++)
                {
                    ret += "\nImage nr" + i + ": <color=#FFFFFFFF>" + galleryList[i].toUseImage + "</color>";
                }
            }

            // A missing "$title$" tag is only logged. The summary is still built.
            if (attachedTexts.Count == 0 || attachedTexts.FindIndex(x => x.tag == "$title$") < 0)
            {
                Debug.Log("<color=red>Asset has no title!</color>");
            }

            foreach (LocalizationHolder holder in attachedTexts)
            {
                ret += "\nText with tag <color=#72FFEEFF>" + holder.tag + "</color>:";
                foreach (LocalizedText text in holder.textHolder)
                {
                    string toStore = string.Empty;
                    // Texts longer than 140 characters are cut to 140 and end with "...".
                    if (text.heldText.Length > 140)
                    {
                        toStore = text.heldText.Substring(0, 140);
                        toStore += "...";
                    }
                    else
                    {
                        toStore = text.heldText;
                    }
                    ret += "\n<color=#72FFEEFF>" + text.localeName + "</color>: <color=#34655FFF>" + (toStore) + "</color>";
                }
            }

            foreach (string videoPath in videoPaths)
            {
                // Empty video paths are left out.
                if (videoPath.Length > 0)
                {
                    ret += "\nVideo link: <color=#6BF850FF>" + videoPath + "</color>";
                }
            }

            // The interactive type is listed only when it is not the enum's default value.
            if (interractType != default(InterractiveVariants))
            {
                ret += "\nInterractive content: <color=#E7F850FF>" + interractType.ToString() + "</color>";
            }

            return ret;
        }

        public List<LocalizationHolder> GetTexts()
        {
            return attachedTexts;
        }

        public ImageHolder[] GetGalleryArray()
        {
            // The array is new, but its ImageHolder entries are the same objects as in
            // galleryList.
            return galleryList.ToArray();
        }

        public string[] GetVideoPaths()
        {
            return videoPaths.ToArray();
        }

        public string GetMainImage()
        {
            return mainImage;
        }

        public InterractiveVariants GetInterractType()
        {
            return interractType;
        }

        /// <summary>
        /// Each JSON entry is read once for each of these keys, in this order, so every caption and
        /// text list gets exactly three items.
        /// </summary>
        static string[] locales = { "LV", "ENG", "RUS" };

        public static DataHolder LoadFromJson(string json)
        {
            DataHolder back = ScriptableObject.CreateInstance<DataHolder>();
            JSONNode fromNode = JSON.Parse(json);

            back.mainImage = fromNode["mainImage"].Value;
            back.galleryList = new List<ImageHolder>();
            // Each JSON array is read by index, stopping at the first index whose element compares
            // equal to null.
            for (int i = 0; fromNode["galleryList"][i] != null; i++)
            {
                ImageHolder add = new ImageHolder();
                add.caption = new List<LocalizedText>();
                add.toUseImage = fromNode["galleryList"][i]["path"].Value;
                for (int j = 0; j < locales.Length; j++)
                {
                    LocalizedText addLoc = new LocalizedText();
                    addLoc.localeName = locales[j];
                    addLoc.heldText = fromNode["galleryList"][i][locales[j]].Value;
                    add.caption.Add(addLoc);
                }
                back.galleryList.Add(add);
            }
            for (int i = 0; fromNode["attachedTexts"][i] != null; i++)
            {
                LocalizationHolder add = new LocalizationHolder();
                add.tag = fromNode["attachedTexts"][i]["tag"].Value;
                for (int j = 0; j < locales.Length; j++)
                {
                    LocalizedText addLoc = new LocalizedText();
                    addLoc.localeName = locales[j];
                    addLoc.heldText = fromNode["attachedTexts"][i][locales[j]].Value;
                    add.textHolder.Add(addLoc);
                }
                back.attachedTexts.Add(add);
            }
            for (int i = 0; fromNode["arVideos"][i] != null; i++)
            {
                ArVideoHolder addVid = new ArVideoHolder();
                JSONNode currentAR = fromNode["arVideos"][i];
                addVid.name = currentAR["name"].Value;
                addVid.path = currentAR["path"].Value;
                back.arVideos.Add(addVid);
            }

            int count = 0;
            back.videoPaths = new List<string>();
            // Stops at the first element that the JSONNode bool conversion treats as false.
            while (fromNode["videoPaths"][count])
            {
                back.videoPaths.Add(fromNode["videoPaths"][count++].Value);
            }

            // The stored integer is cast to the enum as it is.
            back.interractType = (InterractiveVariants)fromNode["interractType"].AsInt;

            return back;
        }
    }

    [System.Serializable]
    public class LocalizedText
    {
        public string localeName;
        [TextArea(3, 10)]
        public string heldText;
    }

    [System.Serializable]
    public class ImageHolder
    {
        /// <summary>
        /// Starts as a remote URL and may be replaced by a local file path in
        /// ContentController.NewContent.
        /// </summary>
        public string toUseImage;
        public List<LocalizedText> caption = new List<LocalizedText>();
    }
}
