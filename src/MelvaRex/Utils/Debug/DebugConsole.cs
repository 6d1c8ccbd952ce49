/*
 * Extends DebugConsoleBase, inheriting its rolling log, FPS readout and indicators, and adds
 * further public button handlers and a Show(bool) entry point.
 */
using UnityEngine;

namespace MelvaRex.Utils.Debug {

    public class DebugConsole : DebugConsoleBase {
        
        int mapIndex = -1;
        
        int count;

        #region BUTTON_EVENTS

        public void OnButtonTest() {
            
        }

        public void OnButtonTest4() {
           
        }

        public void OnButtonTest5() {
            
        }

        public void OnButtonTest6() {
           
        }

        #endregion

        #region public

        public void Show(bool show) {
            
        }
        #endregion
    }
}
