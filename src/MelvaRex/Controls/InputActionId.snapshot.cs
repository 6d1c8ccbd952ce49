/*
 * Input actions the controls layer binds, grouped into menu and game actions.
 */
namespace MelvaRex.Controls
{
    public enum InputActionId
    {
        // Menu
        MenuUp,
        MenuDown,
        MenuLeft,
        MenuRight,
        MenuConfirm,
        MenuCancel,

        // Game
        GameUp,
        GameDown,
        GameLeft,
        GameRight,
        GameConfirm,
        GameCancel,

        // New Menu Actions
        MenuDelete,
        MenuTabPrev,
        MenuTabNext,
        MenuSubTabPrev,
        MenuSubTabNext,

        //New Game Actions
        GameUltimate,
        GameHistory,
        GameToggleHud,
        GameHistoryPageUp,
        GameHistoryPageDown
    }
}
