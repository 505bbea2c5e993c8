// Stand-in for the analytics service: every call is written to the log instead of being sent.
using UnityEngine;

public static class Analytics
{
    public static void LogEvent(string eventName)
    {
        Debug.Log($"Analytics.LogEvent({eventName})");
    }

    public static void LogEvent(string category, string action, string label, long value)
    {
        Debug.Log($"Analytics.LogEvent({category}, {action}, {label}, {value})");
    }

    public static void LogTiming(string category, long interval, string name, string label)
    {
        Debug.Log($"Analytics.LogTiming({category}, {interval}, {name}, {label})");
    }
}
