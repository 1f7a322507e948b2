/*
 * Company options: the auto-logout delay and the late-activity threshold in hours.
 */
namespace App
{
    public enum AutoLogoutSettings
    {
        Never, Minutes15, Minutes30, Hour
    }

    public enum LateActivitySettings
    {
        Hours12, Hours24, Hours48, Hours72
    }
}
