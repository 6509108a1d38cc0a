/*
 * Checks how BiDiBMsgHandler frames outgoing messages and how its serial receiver handles incoming
 * bytes. Each test gets a fresh handler, initialised after the base directory is given a trailing
 * separator. Send results are compared as log lines holding the whole frame. The receive test
 * feeds bytes through a PtyLink and waits on the handler's input and message counters.
 */
using System;
using System.Linq;
using BiDiBLib;
using Xunit;

public class BiDiBMsgHandlerTests
{
    readonly BiDiBMsgHandler handler = new BiDiBMsgHandler();

    public BiDiBMsgHandlerTests()
    {
        TestFiles.EndBaseDirectoryWithSeparator();
        handler.Init();
    }

    [Fact]
    public void Send_EscapesFrameBytesTakesTheAddressUpToItsZeroAndNeedsAnOpenPort()
    {
        // The parameter 0xfe goes out as FD DE (0xfe xor 0x20). Length 04 counts the address byte
        // 00, MSG_NUM, the type and the parameter. The all-zero address array yields just the
        // single 00.
        Assert.Equal("OUT -- : MSG_SYS_PING FE 04 00 00 07 FD DE 1A FE\n", handler.SendMsgOneParam(new byte[4], "MSG_SYS_PING", 0xfe, true, 0, true));
        // The address is taken up to and including its first zero, so {1,2,0,4} gives 01 02 00 and
        // the 4 is dropped. The length is 05: three address bytes plus MSG_NUM and type.
        Assert.Equal("OUT -- : MSG_SYS_GET_MAGIC FE 05 01 02 00 00 01 7F FE\n",
            handler.SendMsgNoParam(new byte[] { 1, 2, 0, 4 }, "MSG_SYS_GET_MAGIC", true, 0, true));
        // With the third argument false the call returns an empty string.
        Assert.Equal("", handler.SendMsgNoParam(new byte[4], "MSG_SYS_GET_MAGIC", false, 0, true));

        // With the last argument false the result is a single %%ERROR line.
        string notOpen = handler.SendMsgNoParam(new byte[4], "MSG_SYS_GET_MAGIC", true, 0, false);
        Assert.StartsWith("%%ERROR", notOpen);
        Assert.EndsWith("\n", notOpen);
        // A code with no message name maps to -Not valid-.
        Assert.Equal("-Not valid-", handler.GetMsgString(0x7f));
    }

    [Fact]
    public void Receiver_KeepsPacketsWithAGoodCrcAcrossReadsAndDropsOthers()
    {
        using (var link = new PtyLink())
        {
            handler.InitSerPort(link.Host, 115200);
            handler.BiDiBSerPort.BiDiBPort.Open();
            try
            {
                // This packet's CRC byte doesn't match, so it is counted in InputHead but never
                // reaches MsgFiFo.
                link.Send("FE 05 00 00 81 FD DE AF 88 FE");
                TestFiles.WaitFor(() => handler.InputHead == 1);
                // A packet split over reads: its start comes here, and EE FC plus the closing FE
                // arrive in the next chunk.
                link.Send("FE 04 00 01 82");
                TestFiles.WaitFor(() => handler.InputHead == 2);
                link.Send("EE FC FE");
                TestFiles.WaitFor(() => handler.InputHead == 3);
                TestFiles.WaitFor(() => handler.MsgHead == 1);

                // MsgFiFo holds the joined packet without frame markers, led by its byte count 6
                // (04 00 01 82 EE FC).
                Assert.Equal(new byte[] { 6, 0x04, 0x00, 0x01, 0x82, 0xee, 0xfc }, handler.MsgFiFo[0]);
                // InputFiFo keeps each read chunk as received, frame marker included.
                Assert.Equal(new byte[] { 0xee, 0xfc, 0xfe }, handler.InputFiFo[2]);
            }
            finally
            {
                handler.BiDiBSerPort.BiDiBPort.Close();
            }
        }
    }
}
