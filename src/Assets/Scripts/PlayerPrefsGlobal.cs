/*
 * A shared string constant whose value matches its name, so callers spell it once.
 */
namespace App
{
    public static class PlayerPrefsGlobal
    {
        public const string REMEMBER_USER_CREDENTIALS = "REMEMBER_USER_CREDENTIALS";
    }
}
