/*
 * Lists the kinds of desktop intent, and the declaration order sets each member's integer value,
 * starting at zero for ToggleBuildMode.
 */
namespace QuariRen.Input
{
    public enum DesktopIntentKind
    {
        ToggleBuildMode,
        Stop,
        Scatter,
        SetStance,
        Unload,
        Ability,
        FocusHome,
        FocusLastAlert,
        ScoreboardShow,
        ScoreboardHide,
        ToggleUi,
        Cancel
    }
}
