/*
 * A system-type popup with a store-link button and a continue button. The link button records a
 * stat tagged with StatsSource and then opens steamUrl. Continue asks the DialogManager to close
 * the popup unconfirmed. The callback given to UpdateUI runs when Close finishes, before the
 * caller's own completion action.
 */
using MelvaRex.Stats;
using MelvaRex.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.UI.Dialog
{
    public class DemoEndPopup : BaseDialog, DialogInterface
    {
        [Tooltip(
            "URL Steam obchodni stranky, kam tlacitko Steam odkazuje - PRED VYDANIM DEMA SEM DOPLN SKUTECNY ODKAZ (zatim prazdne, tlacitko je neaktivni).")]
        [SerializeField] private string steamUrl = "";
        [SerializeField] private Button steamButton;
        [SerializeField] private Button continueButton;

        private System.Action closed;

        public void Awake()
        {
            Type = DialogType.SYSTEM;

            // With no URL the link button is left non-interactable, and HandleSteamButton also
            // returns early, so an empty steamUrl opens nothing and logs no stat.
            if (steamButton != null)
            {
                steamButton.onClick.AddListener(HandleSteamButton);
                // steamUrl nema placeholder pri vytvoreni - bez skutecneho
                // odkazu je to tlacitko prazdne i v hernim UI.
                steamButton.interactable = !string.IsNullOrEmpty(steamUrl);
            }

            if (continueButton != null)
            {
                continueButton.onClick.AddListener(HandleContinueButton);
            }
        }

        /// <summary>
        /// Replaces any previously stored callback; calling it with no argument clears it.
        /// </summary>
        public void UpdateUI(System.Action closed = null)
        {
            this.closed = closed;
        }

        private void HandleSteamButton()
        {
            if (string.IsNullOrEmpty(steamUrl))
            {
                return;
            }

            GameStats.SteamLinkClicked(StatsSource);
            Application.OpenURL(steamUrl);
        }

        /// <summary>
        /// Odkud otevreni pochazelo ("demo_start"/"demo_end") - pouziva se v
        /// <see cref="GameStats.SteamLinkClicked"/>, aby telemetrie
        /// rikala, ktery popup hrac zrovna videl.
        /// </summary>
        protected virtual string StatsSource => "demo_end";

        private void HandleContinueButton()
        {
            // Passes false as the confirmed flag, so a continue press reports an unconfirmed
            // close.
            Singleton<DialogManager>.Instance.CloseDialog(this, false);
        }

        public virtual void Close(bool confirmed, System.Action completed)
        {
            base.Close(confirmed, () =>
            {
                closed?.Invoke();

                completed.Invoke();
            });
        }
    }
}
