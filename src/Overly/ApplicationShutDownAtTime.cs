/*
 * Quits the application once per day after a configured time of day. Every checkInterval seconds
 * the current time of day is compared with the target, and a PlayerPrefs flag records that the
 * quit already happened. For example, with a target of 18:30:00, a check at 18:30:05 quits only
 * when the flag is 0. A restart that evening sees flag 1 and keeps running. The first check before
 * 18:30 the next day resets the flag to 0.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Overly
{
    public class ApplicationShutDownAtTime : MonoBehaviour
    {
        [SerializeField] int shutDown_hours;
        [SerializeField] int shutDown_minutes;
        [SerializeField] int shutDown_seconds;
        [SerializeField] float checkInterval;

        System.DateTime shutDown_time;

        void Start()
        {
            // The date is arbitrary; only TimeOfDay is compared. OnEnable runs before Start, but
            // the coroutine waits before its first comparison.
            shutDown_time = new System.DateTime(2017, 1, 1, shutDown_hours, shutDown_minutes, shutDown_seconds);
        }

        private void OnEnable()
        {
            StartCoroutine(ReReadTime());
        }

        public IEnumerator ReReadTime()
        {
            while (true)
            {
                yield return new WaitForSeconds(checkInterval);
                var current = System.DateTime.Now;
                if (System.TimeSpan.Compare(current.TimeOfDay, shutDown_time.TimeOfDay) > 0)
                {
                    if (!PlayerPrefs.HasKey("HasShutDown") || PlayerPrefs.GetInt("HasShutDown") == 0)
                    {
                        PlayerPrefs.SetInt("HasShutDown", 1);
                        PlayerPrefs.Save();
                        Application.Quit();
                    }
                }
                else
                {
                    if (!PlayerPrefs.HasKey("HasShutDown") || PlayerPrefs.GetInt("HasShutDown") > 0)
                    {
                        PlayerPrefs.SetInt("HasShutDown", 0);
                        PlayerPrefs.Save();
                    }
                }
            }
        }
    }
}
