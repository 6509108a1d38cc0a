/*
 * Tests t_ConifgFileHandler against XML files in fresh temp folders. OpenXML creates or loads a
 * document with a Config root. A getter called with a default writes that default when the name is
 * missing, and setters persist, so a second handler, or ReReadXML, sees the values. Test
 * parallelization is switched off for the whole assembly.
 */
using System.IO;
using ConfigFileHandler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ConfigFileHandlerTests
{
    [Fact]
    public void OpenXML_StoresDefaultsAndReadsBackWhatWasSet()
    {
        string dir = TestFiles.NewDir() + "/UserData/config/";
        var config = new t_ConifgFileHandler();
        // The folder doesn't exist yet, yet the handler ends up with a Config document.
        config.OpenXML(dir, "Global.bidibc");
        Assert.Equal("Config", config.ConfigXML.DocumentElement.Name);

        Assert.Equal("COM5", config.GetConfigStringValue("Comport", "COM5"));
        Assert.Equal(115200, config.GetConfigIntValue("Baudrate", 115200));
        Assert.True(config.GetConfigBoolValue("LogWindow", true));
        config.SetConfigStringParameter("Comport", "COM7");
        config.SetConfigIntParameter("Baudrate", 19200);
        config.SetConfigStringParameter("Name", "Anlage");

        var again = new t_ConifgFileHandler();
        again.OpenXML(dir, "Global.bidibc");
        Assert.Equal("COM7", again.GetConfigStringValue("Comport", "COM5"));
        Assert.Equal(19200, again.GetConfigIntValue("Baudrate", 115200));
        // LogWindow was never set, but it reads true with default false: the first read stored its
        // default.
        Assert.True(again.GetConfigBoolValue("LogWindow", false));
        Assert.Equal("Anlage", again.GetConfigStringValue("Name"));

        config.SetConfigIntParameter("Baudrate", 57600);
        // Reloads from disk what the other handler wrote after this one had opened the file.
        again.ReReadXML();
        Assert.Equal(57600, again.GetConfigIntValue("Baudrate", 0));
    }

    [Fact]
    public void Values_OnlyOneIsTrueAndAnUnparsableIntGivesTheDefault()
    {
        string dir = TestFiles.NewDir() + "/";
        File.WriteAllText(dir + "c.xml", "<Config><Parameter Name=\"A\" Value=\"true\" /><Parameter Name=\"B\" Value=\"1\" />" +
            "<Parameter Name=\"N\" Value=\"zwölf\" /></Config>");
        var config = new t_ConifgFileHandler();
        config.OpenXML(dir, "c.xml");
        // Only the value 1 counts as true; the text true reads as false.
        Assert.False(config.GetConfigBoolValue("A", true));
        Assert.True(config.GetConfigBoolValue("B", false));
        // An unparsable number yields the given default.
        Assert.Equal(12, config.GetConfigIntValue("N", 12));
        Assert.Equal("-", config.GetConfigStringValue("Missing"));
        // The one-argument string getter returns - for a missing name and, unlike the defaulted
        // getters, adds no entry.
        Assert.Null(config.ConfigXML.SelectSingleNode("/Config/Parameter[@Name='Missing']"));
    }
}
