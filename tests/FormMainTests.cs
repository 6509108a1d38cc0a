/*
 * Drives the example's main form end to end. Each test deletes or writes GlobalConfig.bidibc under
 * the base directory, then runs FormMain on its own STA thread and works it through Invoke. A
 * PtyLink plays the node on the port named in the config. Private controls and the message handler
 * are reached by reflection, and expected traffic is given as whole frame strings. Dispose closes
 * the form on its thread, joins the thread and then kills the link.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BiDiBLib;
using BiDiBLibBeispiel;
using Xunit;

public class FormMainTests : IDisposable
{
    const string GetMagic = "FE 03 00 00 01 D6 FE";
    const string Magic = "FE 05 00 00 81 FD DE AF 89 FE";
    /// <summary>
    /// What the form sends after the first magic answer. Its final 20 characters, the last frame,
    /// are what the log shows as MSG_SYS_ENABLE.
    /// </summary>
    const string StartUpSequence = "FE 03 00 00 09 14 FE FE 03 00 01 01 12 FE FE 04 00 02 07 EE C8 FE FE 03 00 03 05 E2 FE FE 03 00 04 03 51 FE";
    const string DisableAndReset = "FE 03 00 00 04 E9 FE FE 03 00 00 09 14 FE";

    readonly string configFile;
    PtyLink link;
    FormMain form;
    Thread ui;

    public FormMainTests()
    {
        TestFiles.EndBaseDirectoryWithSeparator();
        configFile = AppDomain.CurrentDomain.BaseDirectory + "UserData/config/GlobalConfig.bidibc";
        // Deleted so that a test started without StartWithNode sees the form create the file with
        // defaults.
        File.Delete(configFile);
    }

    void StartWithNode()
    {
        link = new PtyLink();
        Directory.CreateDirectory(Path.GetDirectoryName(configFile));
        // Names the host end of the pseudo-terminal as Comport, so that Connect opens it.
        File.WriteAllText(configFile, "<Config><Parameter Name=\"Comport\" Value=\"" + link.Host + "\" /></Config>");
        Start();
    }

    // As Program does: the form on a thread of its own, run by Application.Run.
    void Start()
    {
        var shown = new ManualResetEvent(false);
        // WinForms needs an STA thread running its own message loop. Shown signals that the form
        // is up, and the test fails if that takes over 20 s.
        ui = new Thread(() =>
        {
            form = new FormMain();
            form.Shown += (s, e) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.WaitOne(20000));
    }

    T Field<T>(string name)
    {
        // Reads a private instance field of FormMain by its exact name.
        return (T)typeof(FormMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    void Click(string button)
    {
        // PerformClick runs on the UI thread through Invoke.
        form.Invoke(new Action(Field<Button>(button).PerformClick));
    }

    string Log
    {
        get { return (string)form.Invoke(new Func<string>(() => Field<RichTextBox>("RTBLog").Text)); }
    }

    bool PortOpen
    {
        get { return Field<BiDiBMsgHandler>("BiDiBMsg").BiDiBSerPort.BiDiBPort.IsOpen; }
    }

    void ConnectAndAnswerMagic()
    {
        Click("buttonConnect");
        // Connect sends GetMagic twice before any answer.
        link.Expect(GetMagic + " " + GetMagic);
        link.Send(Magic);
        link.Expect(StartUpSequence);
    }

    public void Dispose()
    {
        if (form != null && !form.IsDisposed) form.Invoke(new Action(form.Close));
        // Waits up to 10 s for the UI thread to end before the link is killed.
        if (ui != null) ui.Join(10000);
        if (link != null) link.Dispose();
    }

    [Fact]
    public void Start_CreatesTheConfigAndSetsUpThePort()
    {
        Start();
        string config = File.ReadAllText(configFile);
        Assert.Contains("Name=\"Comport\" Value=\"COM5\"", config);
        Assert.Contains("Name=\"Baudrate\" Value=\"115200\"", config);
        // The default LogWindow value is stored as 1, which the config getter reads as true.
        Assert.Contains("Name=\"LogWindow\" Value=\"1\"", config);
        Assert.Contains("COM5, 115200 Baud", Log);
    }

    [Fact]
    public void Connect_SendsGetMagicAndTheFirstMagicStartsTheSequenceOnce()
    {
        StartWithNode();
        ConnectAndAnswerMagic();
        Assert.Contains("Input  : |" + Magic + " |", Log);
        Assert.Contains("IN --- : MSG_SYS_MAGIC 05 00 00 81 FE AF", Log);
        Assert.Contains("MSG_SYS_ENABLE " + StartUpSequence.Substring(StartUpSequence.Length - 20), Log);

        link.Send(Magic);
        // Waits until a second MSG_SYS_MAGIC entry is logged, then checks that it set off no
        // further sending.
        TestFiles.WaitFor(() => Log.IndexOf("IN --- : MSG_SYS_MAGIC") != Log.LastIndexOf("IN --- : MSG_SYS_MAGIC"));
        Thread.Sleep(300);
        Assert.Equal("", link.Take());
    }

    [Fact]
    public void Disconnect_SendsDisableAndResetClosesThePortAndConnectWorksAgain()
    {
        StartWithNode();
        ConnectAndAnswerMagic();
        Click("button_DisConnect");
        link.Expect(DisableAndReset);
        // Disconnect sends disable and reset, then closes the port; connecting again repeats the
        // full exchange.
        Assert.False(PortOpen);

        ConnectAndAnswerMagic();
        Assert.True(PortOpen);
    }

    [Fact]
    public void Exit_SendsDisableAndResetAndClosesPortAndWindow()
    {
        StartWithNode();
        Click("buttonConnect");
        link.Expect(GetMagic + " " + GetMagic);
        Click("buttonExit");
        link.Expect(DisableAndReset);
        // Exit ends Application.Run, so the UI thread finishes, the form is disposed and the port
        // is closed.
        Assert.True(ui.Join(5000));
        Assert.True(form.IsDisposed);
        Assert.False(PortOpen);
    }
}
