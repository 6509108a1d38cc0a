using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

static class TestFiles
{
    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "bidibtest-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        return dir;
    }

    // The code appends "data\..." and "UserData\..." to AppDomain.BaseDirectory, which ends
    // with a separator for a program; xunit under Mono sets the test domain's base without one.
    public static void EndBaseDirectoryWithSeparator()
    {
        var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(AppDomain.CurrentDomain);
        if (!setup.ApplicationBase.EndsWith("/")) setup.ApplicationBase += "/";
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10);
        Assert.True(condition());
    }
}
