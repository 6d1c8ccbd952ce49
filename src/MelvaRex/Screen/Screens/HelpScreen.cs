/*
 * Shows a static help page; its button and the inherited back hook share one handler that fades to
 * the main menu.
 */
using MelvaRex.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MelvaRex.Screen.Screens
{
    /// <summary>
    /// Simple static informational screen. Back returns to the main menu.
    /// </summary>
    public class HelpScreen : BaseScreen
    {
        [SerializeField] private Button backButton;

        /// <summary>
        /// Set on the first back press so clicks during the fade don't request another switch; Init
        /// clears it when the screen is shown again.
        /// </summary>
        private bool _leaving;

        public override BaseScreen.Type type => BaseScreen.Type.HELP;

        public void Awake()
        {
            backButton.onClick.AddListener(HandleBack);
        }

        public override void Init(System.Action completed)
        {
            _leaving = false;
            // Nothing to load, so completion is reported at once.
            completed();
        }

        private void HandleBack()
        {
            if (_leaving)
                return;

            _leaving = true;
            Singleton<ScreenManager>.Instance.SwitchScreen(BaseScreen.Type.MAIN_MENU, ScreenManager.TransitionType.FADE);
        }

        protected override void HandleBackButton()
        {
            HandleBack();
        }
    }
}
