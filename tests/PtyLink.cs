using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

/// <summary>
/// A pseudo-terminal pair made by socat: the program opens Host as its serial port, the test
/// plays the BiDiB node on the other end, collecting what arrives and sending packets back.
/// </summary>
sealed class PtyLink : IDisposable
{
    public readonly string Host;
    readonly Process socat;
    readonly FileStream node;
    readonly List<byte> received = new List<byte>();

    public PtyLink()
    {
        string dir = TestFiles.NewDir();
        Host = dir + "/host";
        socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + dir + "/node pty,raw,echo=0,link=" + Host) { UseShellExecute = false });
        TestFiles.WaitFor(() => File.Exists(dir + "/node") && File.Exists(Host));
        node = new FileStream(dir + "/node", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        new Thread(() =>
        {
            byte[] buffer = new byte[256];
            int count;
            try
            {
                while ((count = node.Read(buffer, 0, buffer.Length)) > 0)
                    lock (received) received.AddRange(buffer.Take(count));
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>What the node got since the last call, in hex.</summary>
    public string Take()
    {
        lock (received)
        {
            string hex = string.Join(" ", received.Select(b => b.ToString("X2")));
            received.Clear();
            return hex;
        }
    }

    /// <summary>Waits for exactly the expected bytes, then takes them.</summary>
    public void Expect(string hex)
    {
        TestFiles.WaitFor(() => { lock (received) return received.Count >= (hex.Length + 1) / 3; });
        Thread.Sleep(100);
        Assert.Equal(hex, Take());
    }

    public void Send(string hex)
    {
        byte[] bytes = hex.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
        node.Write(bytes, 0, bytes.Length);
        node.Flush();
    }

    public void Dispose()
    {
        node.Dispose();
        socat.Kill();
    }
}
