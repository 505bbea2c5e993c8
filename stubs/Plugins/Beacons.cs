// Stand-in for the Bluetooth LE beacon plugin (iBeacon/Eddystone): there is no radio; the host
// sets the adapter state and reports sightings through BeaconRadio.
using System;

public enum BluetoothLowEnergyState
{
    UNKNOWN, UNSUPPORTED, UNAUTHORIZED, POWERED_OFF, POWERED_ON, TURNING_OFF, TURNING_ON
}

public enum BeaconType
{
    Any, iBeacon, EddystoneUID, EddystoneURL
}

public static class BluetoothState
{
    public delegate void BluetoothStateChanged(BluetoothLowEnergyState state);
    public static event BluetoothStateChanged BluetoothStateChangedEvent;
    internal static BluetoothLowEnergyState state;
    internal static bool initialized;

    public static void Init()
    {
        initialized = true;
        BluetoothStateChangedEvent?.Invoke(state);
    }

    public static BluetoothLowEnergyState GetBluetoothLEStatus()
    {
        return state;
    }

    internal static void Set(BluetoothLowEnergyState newState)
    {
        state = newState;
        if (initialized)
            BluetoothStateChangedEvent?.Invoke(state);
    }

    internal static void Reset()
    {
        state = BluetoothLowEnergyState.UNKNOWN;
        initialized = false;
        BluetoothStateChangedEvent = null;
    }
}

public static class iBeaconReceiver
{
    public delegate void BeaconRangeChanged(Beacon[] beacons);
    public static event BeaconRangeChanged BeaconRangeChangedEvent;
    public static iBeaconRegion[] regions = new iBeaconRegion[0];
    internal static bool scanning;

    public static void Scan()
    {
        scanning = true;
    }

    /// <summary>
    /// Every sighting reaches the listeners once Scan has run, whatever regions holds. The plugin
    /// only reports beacons that match its scanned regions.
    /// </summary>
    internal static void See(Beacon[] beacons)
    {
        if (scanning)
            BeaconRangeChangedEvent?.Invoke(beacons);
    }

    internal static void Reset()
    {
        regions = new iBeaconRegion[0];
        scanning = false;
        BeaconRangeChangedEvent = null;
    }
}

public class iBeaconRegion
{
    public string regionName;
    public Beacon beacon;

    public iBeaconRegion(string regionName, Beacon beacon)
    {
        this.regionName = regionName;
        this.beacon = beacon;
    }
}

// Two beacons are equal when type and instance match (src finds earlier sightings by Contains/IndexOf).
public class Beacon
{
    public BeaconType type;
    public string instance;
    public double accuracy;
    public DateTime lastSeen = DateTime.Now;

    public override bool Equals(object obj)
    {
        return obj is Beacon other && other.type == type && other.instance == instance;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(type, instance);
    }
}

// Host hook: plays the radio for tests and the example.
public static class BeaconRadio
{
    public static void SetState(BluetoothLowEnergyState state)
    {
        BluetoothState.Set(state);
    }

    public static void See(params Beacon[] beacons)
    {
        iBeaconReceiver.See(beacons);
    }

    public static void Reset()
    {
        BluetoothState.Reset();
        iBeaconReceiver.Reset();
    }
}
