/*
 * Checks whether the configured web address can be reached and whether Bluetooth LE is on, tints
 * the matching icon images, and lets the user move on only when both links are available. Start
 * launches a loop that repeats the web request every ten seconds until one succeeds.
 * CheckBluetooth subscribes to Bluetooth state changes and reads the current state at once; when
 * an active state is seen before scanning has been recorded, ActivateBluetooth starts the beacon
 * handler's scanning and records it. AdvanceIfActive reads both flags and either opens the next
 * screen or plays a hint animation for each missing link.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Overly
{
    public class ConnectionCheck : MonoBehaviour
    {
        /// <summary>
        /// Tints given to the icon images while each link is up; a down link is always shown as
        /// plain white.
        /// </summary>
        [SerializeField] private Color bluetoothActive, wifiActive;

        [SerializeField] private Image[] bluetoothImages, wifiImages;

        [SerializeField] private BeaconHandler handler;
        [SerializeField] private InstructionAnimationDriver animDriver;

        [SerializeField] private string addressToReach;

        [SerializeField] private bool skipCheck;

        /// <summary>
        /// isInternet is written only by InternetCheck and isScanning only by ActivateBluetooth;
        /// AdvanceIfActive reads both.
        /// </summary>
        bool isInternet, isScanning;

        // Start is called before the first frame update
        void Start()
        {
            StartCoroutine(ConstantInternetCheck());
        }

        /// <summary>
        /// Handler for state-change events and for the first check. After isScanning is true, later
        /// active states do not start scanning again.
        /// </summary>
        void CheckBluetoothState(BluetoothLowEnergyState state)
        {
            bool isActive = CheckBluetoothStateBool(state);
            if (isActive && !isScanning)
            {
                ActivateBluetooth();
            }
        }

        /// <summary>
        /// Besides returning whether Bluetooth is usable, this recolours every Bluetooth icon.
        /// TURNING_ON already counts as active, and UNSUPPORTED logs an error and then gets the
        /// same white, false result as UNKNOWN.
        /// </summary>
        bool CheckBluetoothStateBool(BluetoothLowEnergyState state)
        {
            switch (state)
            {
                case BluetoothLowEnergyState.UNSUPPORTED:
                    Debug.LogError("Unsuppored");
                    goto case BluetoothLowEnergyState.UNKNOWN;

                case BluetoothLowEnergyState.UNKNOWN:
                case BluetoothLowEnergyState.UNAUTHORIZED:
                case BluetoothLowEnergyState.POWERED_OFF:
                case BluetoothLowEnergyState.TURNING_OFF:
                    foreach (Image img in bluetoothImages)
                    {
                        img.color = Color.white;
                    }
                    return false;

                case BluetoothLowEnergyState.POWERED_ON:
                case BluetoothLowEnergyState.TURNING_ON:
                    foreach (Image img in bluetoothImages)
                    {
                        img.color = bluetoothActive;
                    }
                    return true;

                default:
                    Debug.LogError("Got To default switch case: " + BluetoothState.GetBluetoothLEStatus().ToString());
                    return false;
            }
        }

        public void CheckBluetooth()
        {
            // Each call adds one more subscription to the static event.
            BluetoothState.BluetoothStateChangedEvent += CheckBluetoothState;
            BluetoothState.Init();
            CheckBluetoothState(BluetoothState.GetBluetoothLEStatus());
            // Repaints the Wi-Fi icons from the last stored result without sending a new request.
            foreach (Image img in wifiImages)
            {
                img.color = isInternet ? wifiActive : Color.white;
            }
        }

        public void ActivateWiFi()
        {
            StartCoroutine(InternetCheck());
        }

        /// <summary>
        /// Stops after the first successful check, so a later loss of connection is seen only if
        /// ActivateWiFi runs another check.
        /// </summary>
        private IEnumerator ConstantInternetCheck()
        {
            do
            {
                yield return StartCoroutine(InternetCheck());
                yield return new WaitForSeconds(10.0f);
            }
            while (!isInternet);
        }

        IEnumerator InternetCheck()
        {
            using (UnityWebRequest req = UnityWebRequest.Get(addressToReach))
            {
                yield return req.Send();

                // Only connection-level failures count as offline; a reply with an HTTP error
                // status still sets isInternet to true.
                if (req.isNetworkError)
                {
                    isInternet = false;
                }
                else
                {
                    isInternet = true;
                }
                foreach (Image img in wifiImages)
                {
                    img.color = isInternet ? wifiActive : Color.white;
                }
            }
        }

        public void ActivateBluetooth()
        {
            handler.ActivateScanning();
            bool isActive = CheckBluetoothStateBool(BluetoothState.GetBluetoothLEStatus());
            // Debug builds count as scanning even when Bluetooth is off, so they are never blocked
            // here.
            isScanning = Debug.isDebugBuild || isActive;
        }

        public void AdvanceIfActive()
        {
            // && binds tighter than ||, so a debug build always advances and other builds need
            // both scanning and internet.
            if (Debug.isDebugBuild || isScanning && isInternet)
            {
                ScreenHandler.instance.NextState();
                LocationLoader.instance.LoadFomFile();
                animDriver.OpenThing();
            }
            else
            {
                // Check what we are missing and activate silent animation
                if (!isScanning)
                {
                    // Both triggers fire when both links are missing.
                    GetComponent<Animator>().SetTrigger("BluetoothTrigger");
                }

                if (!isInternet)
                {
                    GetComponent<Animator>().SetTrigger("WiFiTrigger");
                }
            }
        }
    }
}
