/*
 * ActivateScanning registers one catch-all region, subscribes to the receiver's range events and
 * starts the scan. Each later batch of sightings is checked against the objects LocationLoader has
 * loaded, which are keyed by lowercase id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Overly
{
    /// <summary>
    /// Scans for beacons and announces on beaconChannel/gotClose, as [uuid, lookRotation], the nearest
    /// configured Eddystone-UID beacon once it is within its object's range and no sphere change or turn is running.
    /// </summary>
    public class BeaconHandler : MonoBehaviour
    {
        /// <summary>
        /// Lowercase id of the last announced beacon. The same beacon is not announced twice in a
        /// row, only again after a different one has been announced.
        /// </summary>
        private string lastAnnounced;

        public void ActivateScanning()
        {
            iBeaconReceiver.regions = new iBeaconRegion[]
            {
                new iBeaconRegion("lv", new Beacon()),
            };

            iBeaconReceiver.BeaconRangeChangedEvent += OnBeaconRangeChanged;
            iBeaconReceiver.Scan();
        }

        private void OnBeaconRangeChanged(Beacon[] beacons)
        {
            Dictionary<string, ObjectDescriptor> objects = Singleton<LocationLoader>.instance.GetObjects();
            Beacon nearest = null;
            foreach (var beacon in beacons)
            {
                // Ids are compared in lowercase, so instance "0xA1" matches key "0xa1". A smaller
                // accuracy counts as nearer, and on a tie the first beacon seen is kept.
                if (beacon.type == BeaconType.EddystoneUID && objects.ContainsKey(beacon.instance.ToLower()) &&
                    (nearest == null || beacon.accuracy < nearest.accuracy))
                {
                    nearest = beacon;
                }
            }

            // Example: the nearest beacon at accuracy 1.2 with detectionRange 3 passes, while at 3
            // or more it is dropped. A missing SphereHandler or RotationHandler counts as not
            // busy, through ?? false.
            if (nearest == null || nearest.accuracy >= objects[nearest.instance.ToLower()].detectionRange ||
                nearest.instance.ToLower() == lastAnnounced ||
                (Singleton<SphereHandler>.instance?.transitionRunning ?? false) ||
                (Singleton<RotationHandler>.instance?.lockRotation ?? false))
            {
                return;
            }

            lastAnnounced = nearest.instance.ToLower();
            eventArgExtend e = new eventArgExtend();
            e.args.Add(lastAnnounced);
            e.args.Add(objects[lastAnnounced].lookRotation);
            EventHandler.Broadcast(eventChannels.beaconChannel, beaconChannelEvents.gotClose, e);
        }
    }
}
