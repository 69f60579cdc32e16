/*
 * Where the app keeps its files: the user's roaming application-data folder (%APPDATA%), made if
 * it does not exist yet (without that, a missing folder would give "" and a relative path).
 */
namespace IaxTest;

public static class AppIdentity
{
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
}
