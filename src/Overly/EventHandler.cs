/*
 * An event is named by a channel plus a value from that channel's event enum. Listeners register
 * under that pair, and Broadcast hands the same eventArgExtend to each of them in turn.
 * EventPicker lets a serialized field choose such a pair.
 */
using System;
using System.Collections.Generic;

namespace Overly
{
    public enum eventChannels
    {
        mainChannel,
        configChannel,
        beaconChannel
    }

    public enum mainChannelEvents
    {
        finishedLoad,
        downloadedFile
    }

    public enum configChannelEvents
    {
        loadedFile,
        startEditing,
        finishedEditing
    }

    public enum beaconChannelEvents
    {
        gotClose
    }

    public class eventArgExtend : EventArgs
    {
        /// <summary>
        /// Positional and untyped: the sender and its listeners must agree on the order.
        /// BeaconHandler, for example, puts the uuid at index 0 and the lookRotation at index 1.
        /// </summary>
        public List<object> args = new List<object>();
    }

    /// <summary>
    /// Names a channel and one of its events in the inspector.
    /// </summary>
    [Serializable]
    public class EventPicker
    {
        public eventChannels channel;
        public mainChannelEvents mainEvent;
        public configChannelEvents configEvent;
        public beaconChannelEvents beaconEvent;

        /// <summary>
        /// Returns the field that matches channel. Any channel other than main or config falls
        /// through to beaconEvent, and the other two fields are ignored.
        /// </summary>
        public Enum Selected
        {
            get
            {
                switch (channel)
                {
                    case eventChannels.mainChannel:
                        return mainEvent;
                    case eventChannels.configChannel:
                        return configEvent;
                    default:
                        return beaconEvent;
                }
            }
        }
    }

    /// <summary>
    /// Calls the listeners of a channel's event, in the order they were added.
    /// </summary>
    public static class EventHandler
    {
        /// <summary>
        /// Keys compare the channel and the boxed enum by type and value. So
        /// mainChannelEvents.finishedLoad and configChannelEvents.loadedFile, both 0, are different
        /// keys.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<eventChannels, Enum>, List<Action<eventArgExtend>>> listeners =
            new Dictionary<KeyValuePair<eventChannels, Enum>, List<Action<eventArgExtend>>>();

        public static void AddListener(eventChannels channel, Enum channelEvent, Action<eventArgExtend> listener)
        {
            var key = new KeyValuePair<eventChannels, Enum>(channel, channelEvent);
            if (!listeners.ContainsKey(key))
            {
                listeners.Add(key, new List<Action<eventArgExtend>>());
            }
            // Duplicates are not checked: a listener added twice is called twice.
            listeners[key].Add(listener);
        }

        public static void Broadcast(eventChannels channel, Enum channelEvent, eventArgExtend eventArgs)
        {
            List<Action<eventArgExtend>> toCall;
            if (listeners.TryGetValue(new KeyValuePair<eventChannels, Enum>(channel, channelEvent), out toCall))
            {
                // The list is copied before the loop, so a listener may add listeners during a
                // broadcast. Those added are not called until the next broadcast. An event that
                // has no listeners does nothing.
                foreach (var listener in toCall.ToArray())
                {
                    listener(eventArgs);
                }
            }
        }
    }
}
