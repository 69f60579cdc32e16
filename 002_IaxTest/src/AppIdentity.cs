/*
 * Where the app keeps its files: the user's roaming application-data folder (%APPDATA%).
 */
namespace IaxTest;

public static class AppIdentity
{
    public static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
}
