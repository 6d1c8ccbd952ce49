/*
 * Static helpers for a difficulty figure derived from a duration, remaining-time countdowns, the
 * version string, quitting the process and toggling buttons.
 */
using System;
using System.Diagnostics;
using MelvaRex.Utils.TimeUtil;
using UnityEngine;
using UnityEngine.UI;
using Debug = System.Diagnostics.Debug;

namespace MelvaRex.Utils
{
    public class GameUtils
    {

        public static int TimeToHard(long sec)
        {
            // Minutes are weighted in bands: the first 10 count fully, the next 50 per 5, the rest
            // per 10 (capped at 60000). For 3600 s: 60 min gives 10 + 10 + 0 = 20, 20/8 = 2.5,
            // Convert.ToInt32 rounds to even giving 2, plus 1 is 3; for 0 s the result is 1.
            var toMinute = Convert.ToInt32(Math.Ceiling(sec / Convert.ToDouble(60)));
            var to10Minute = Math.Min(10, toMinute);
            var to1Hour = Math.Max(0, toMinute - 10);
            var to5Hour = Convert.ToInt32(Math.Ceiling(Math.Min(50, to1Hour) / Convert.ToDouble(5)));
            var to24Hour = Math.Max(0, to1Hour - 50);
            var toDay = Convert.ToInt32(Math.Ceiling(Math.Min(60 * 1000, to24Hour) / Convert.ToDouble(10)));
            return Convert.ToInt32((to10Minute + to5Hour + toDay) / (double) 8) + 1;
        }
        
        public static long ComputeRemainingTimeSec(DateTime serverFinishTime)
        {
            // MinValue and MaxValue act as "no finish time" and give 0.
            if (serverFinishTime.Equals(DateTime.MinValue) || serverFinishTime.Equals(DateTime.MaxValue)) return 0L;
            var now = TimeManager.Instance.GetClientTime();
            var countdownDiff = TimeManager.Instance.ToClientTime(serverFinishTime).Subtract(now);
            // The cast truncates toward zero before adding 1, e.g. 4.7 s gives 5 and a finish 3.2
            // s in the past gives -2.
            return (long) (countdownDiff.TotalSeconds) + 1;
        }
        
        public static string GetGameVersion()
        {
            return Application.version + " ";
        }
        
        public static void ShowStoreApplicationDetailPage()
        {
        }

        public static void QuitApplication()
        {
            // Preferences are saved first because killing the process ends it without a normal
            // shutdown.
            PlayerPrefs.Save();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Process.GetCurrentProcess().Kill();
        }
        
        public static void DisableButton(Button button)
        {
            button.interactable = false;
            button.enabled = false;
        }

        public static void EnableButton(Button button)
        {
            button.interactable = true;
            button.enabled = true;
        }
    }
}
