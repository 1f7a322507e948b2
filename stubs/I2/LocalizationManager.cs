// Stand-in for I2 Localization (I2.Loc): the project only imports the namespace; the app is not localized.
namespace I2.Loc
{
    public static class LocalizationManager
    {
    }
}
