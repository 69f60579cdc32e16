/*
 * Test-wide set-up. Before any test runs, the user's application-data folder points at a fresh
 * temporary folder (.NET reads XDG_CONFIG_HOME for ApplicationData on every call), so AppSettings
 * never touches the real home; the folder goes when the test run ends. NewDir gives a test its own
 * folder inside it. Tests that use the library's shared state (settings.json, RecordTap.Active)
 * join the "Shared state" collection, which runs alone.
 */
using System.Runtime.CompilerServices;

namespace IaxTest.Tests;

static class TestHome
{
    public static string Root { get; private set; } = "";

#pragma warning disable CA2255 // the whole test assembly needs the redirect before its first test
    [ModuleInitializer]
    internal static void Init()
    {
        Root = Directory.CreateTempSubdirectory("iaxtest-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch { } };
    }
#pragma warning restore CA2255

    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
}

[CollectionDefinition("Shared state", DisableParallelization = true)]
public sealed class SharedStateCollection { }
