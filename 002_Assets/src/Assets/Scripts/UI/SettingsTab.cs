/*
 * Settings screen tabs in declared order; Video is the zero value.
 */
namespace Eltedor.UI
{
    public enum SettingsTab
    {
        Video,
        Audio,
        Controls,
        Gameplay,
        Accessibility,
        Account,
    }
}
