/*
 * Runs an on-screen debug overlay as a singleton: a rolling text log, a smoothed frame-rate
 * readout, and colored, labeled indicator images for network requests, disconnection and control
 * status. Start hides both network indicators and seeds the log with device details. After that,
 * other code pushes lines through AddDebugText and drives the indicators through the setters. Each
 * of these writes straight to inspector-assigned UI fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Utils.Debug {
    #region debug console

    public class DebugConsoleBase : Singleton<DebugConsoleBase> {
        public enum NetworkIndicatorState {
            OFF,
            WAITING_FOR_RESPONSE,
            RETRY_COUNTDOWN,
            RETRY_COUNTDOWN_SESSION_TIMEOUT,
            WAITING_FOR_RESPONSE_AFTER_RETRY,
        }

        /// <summary>
        /// Used as a modulus in Update: the FPS text is rewritten only on frames whose frameCount
        /// divides evenly by it. So 1 updates every frame, 10 every tenth frame, and 0 would throw
        /// a DivideByZeroException.
        /// </summary>
        [SerializeField] int framesPerUpdate = 1;
        /// <summary>
        /// AddDebugText trims when the count equals this value, so the log settles at one line
        /// fewer: with 10, the tenth add drops the oldest line and leaves 9. A value of 0 or less
        /// is never matched, so nothing is trimmed.
        /// </summary>
        [SerializeField] int textLineLimit = 10;

        [SerializeField] Text textFPS;
        float fpsDeltaTime;
        [SerializeField] Text textMonoMem;
        [SerializeField] Text textUnityMem;
        [SerializeField] Text textRam;
        [SerializeField] Text textVRam;
        [SerializeField] Text textTxt;

        [SerializeField] ScrollRect scrollRectConsole;

        readonly List<string> textLines = new List<string>();

        [SerializeField] Image networkIndicatorImage;
        [SerializeField] Image disconnectedIndicatorImage;

        [SerializeField] GameObject exitPanel;

        [SerializeField] Image controlIndicatorImage;

        protected void Start() {
            networkIndicatorImage.gameObject.SetActive(false);
            disconnectedIndicatorImage.gameObject.SetActive(false);
            textFPS.gameObject.SetActive(true);
            textTxt.gameObject.SetActive(true);
            textTxt.text = "";

            AddDebugText("deviceModel: " + SystemInfo.deviceModel);
            AddDebugText("deviceName: " + SystemInfo.deviceName);
            AddDebugText("deviceType: " + SystemInfo.deviceType);
            AddDebugText("version: 4");
        }

        #region public

        /// <summary>
        /// Appends the line and trims the oldest if the limit is hit. It then rebuilds the whole
        /// text from the list, so each call costs time proportional to the number of stored lines.
        /// </summary>
        public void AddDebugText(string text) {
            textLines.Add(text);
            if (textLines.Count == textLineLimit) {
                textLines.RemoveAt(0);
            }

            StringBuilder stringBuilder = new StringBuilder();
            foreach (string s in textLines) {
                stringBuilder.Append(s + "\n");
            }

            textTxt.text = stringBuilder.ToString();
            // A normalized position of 0 is the bottom, which keeps the newest line in view after
            // every add.
            scrollRectConsole.verticalNormalizedPosition = 0;
        }

        #endregion

        private void Update() {
            // Moving average of unscaled frame time, pulled 10% toward each new frame: an average
            // of 0.016 s and a 0.026 s frame gives 0.016 + 0.1 × 0.010 = 0.017 s. Unscaled time
            // keeps it independent of Time.timeScale.
            fpsDeltaTime += (Time.unscaledDeltaTime - fpsDeltaTime) * .1f;
            float ms = fpsDeltaTime * 1000f;
            float fps = 1f / fpsDeltaTime;
            if (Time.frameCount % framesPerUpdate == 0) {
                // Argument 1 (fps) prints first with no decimals and argument 0 (ms) second with
                // one decimal: 0.017 s shows as "59 fps (17.0 ms)".
                textFPS.text = string.Format("{1:0.} fps ({0:0.0} ms)", ms, fps);
            }
        }

        #region NETWORK_ACTIVITY

        /// <summary>
        /// OFF only hides the image and leaves the last color and label as they were. Every other
        /// state sets the color and the first Text found under the image, then shows the image.
        /// </summary>
        public void SetNetworkIndicatorState(NetworkIndicatorState state) {
            switch (state) {
                case NetworkIndicatorState.OFF:
                    networkIndicatorImage.gameObject.SetActive(false);
                    break;
                case NetworkIndicatorState.WAITING_FOR_RESPONSE:
                    networkIndicatorImage.color = Color.green;
                    networkIndicatorImage.GetComponentInChildren<Text>().text = "http";
                    networkIndicatorImage.gameObject.SetActive(true);
                    break;
                case NetworkIndicatorState.WAITING_FOR_RESPONSE_AFTER_RETRY:
                    networkIndicatorImage.color = Color.red;
                    networkIndicatorImage.GetComponentInChildren<Text>().text = "retry";
                    networkIndicatorImage.gameObject.SetActive(true);
                    break;
                case NetworkIndicatorState.RETRY_COUNTDOWN:
                    networkIndicatorImage.color = Color.magenta;
                    networkIndicatorImage.GetComponentInChildren<Text>().text = "cretry";
                    networkIndicatorImage.gameObject.SetActive(true);
                    break;
                case NetworkIndicatorState.RETRY_COUNTDOWN_SESSION_TIMEOUT:
                    networkIndicatorImage.color = Color.cyan;
                    networkIndicatorImage.GetComponentInChildren<Text>().text = "csretry";
                    networkIndicatorImage.gameObject.SetActive(true);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("state", state, null);
            }
        }

        /// <summary>
        /// reconnect takes precedence over intentional; with the defaults the indicator turns black
        /// with "fdc". It stays shown until DeactivateNetworkDisconnectedIndicator hides it.
        /// </summary>
        public void ActivateNetworkDisconnectedIndicator(bool intentional = true, bool reconnect = false) {
            if (reconnect) {
                disconnectedIndicatorImage.color = Color.yellow;
                disconnectedIndicatorImage.GetComponentInChildren<Text>().text = "rec";
            } else {
                if (intentional) {
                    disconnectedIndicatorImage.color = Color.black;
                    disconnectedIndicatorImage.GetComponentInChildren<Text>().text = "fdc";
                } else {
                    disconnectedIndicatorImage.color = Color.white;
                    disconnectedIndicatorImage.GetComponentInChildren<Text>().text = "dc";
                }
            }
            disconnectedIndicatorImage.gameObject.SetActive(true);
        }

        public void DeactivateNetworkDisconnectedIndicator() {
            disconnectedIndicatorImage.gameObject.SetActive(false);
        }
        #endregion

        public void SetControlIndicator(bool enabled) {
            controlIndicatorImage.color = enabled ? Color.green : Color.red;
            controlIndicatorImage.GetComponentInChildren<Text>().text = enabled ? "ctrl on" : "ctrl off";
        }

        #region BUTTON_EVENTS

        public void OnButtonExit() {
            // Toggles from activeInHierarchy, not activeSelf, so while a parent is inactive this
            // always sets the panel active.
            exitPanel.SetActive(!exitPanel.activeInHierarchy);
        }

        public void OnButtonClear() {
            textLines.Clear();
            textTxt.text = "";
        }
        #endregion
    }
    #endregion
}
