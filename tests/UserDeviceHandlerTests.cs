/*
 * Tests UserDeviceHandler reading a UserDevice XML file of Decoder entries into UserDeviceList and
 * a combo box, and creating that file when it is missing. It also checks the hex strings
 * UserDeviceInfo builds from DID and CID bytes.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BiDiBLib;
using Xunit;

public class UserDeviceHandlerTests
{
    [Fact]
    public void FillUserDeviceList_ReadsSortsAndSelectsTheLastDevice()
    {
        string dir = TestFiles.NewDir() + "/";
        File.WriteAllText(dir + "devices.xml", "<UserDevice>" +
            "<Decoder Filename=\"z.xml\" VendorID=\"13\" DecoderName=\"Z\" PomAddress=\"7\" DecoderType=\"Loco\">Zug</Decoder>" +
            "<Decoder Filename=\"w.xml\" VendorID=\"13\" DecoderName=\"W\" DecoderType=\"Loco\">ohne Adresse</Decoder>" +
            "<Decoder Filename=\"w.xml\" VendorID=\"13\" DecoderName=\"W\" PomAddress=\"3\" DecoderType=\"Accessory\">Weiche</Decoder>" +
            "<Decoder Filename=\"a.xml\" VendorID=\"62\" DecoderName=\"A\" PomAddress=\"12\" DecoderType=\"loco\">Ampel</Decoder>" +
            "</UserDevice>");
        var handler = new UserDeviceHandler { _CB_UserDevice = new ComboBox { BindingContext = new BindingContext() } };

        // With Weiche given as the last argument, the combo box ends with that device selected.
        handler.FillUserDeviceList(dir, "devices.xml", true, "Weiche");

        // The entry without PomAddress is dropped; the rest show as their text plus the address in
        // parentheses, sorted by name.
        Assert.Equal(new[] { "Ampel (12)", "Weiche (3)", "Zug (7)" }, handler.UserDeviceList.Select(d => d.Name));
        // ids are positions among the kept entries in file order: Zug 0, Weiche 1, Ampel 2.
        Assert.Equal(new[] { 2, 1, 0 }, handler.UserDeviceList.Select(d => d.id));
        // Only DecoderType Loco gives true: lowercase loco and Accessory give false.
        Assert.Equal(new[] { false, false, true }, handler.UserDeviceList.Select(d => d.LocoDecoder));
        Assert.Equal(3, handler._CB_UserDevice.Items.Count);
        // SelectedValue is the id of Weiche, 1.
        Assert.Equal(1, handler._CB_UserDevice.SelectedValue);
        Assert.True(handler.xdAlreadyRead);
    }

    [Fact]
    public void FillUserDeviceList_CreatesAMissingFile()
    {
        string dir = TestFiles.NewDir() + "/new/";
        var handler = new UserDeviceHandler();
        // The folder and file don't exist, so both are created with an empty UserDevice root.
        handler.FillUserDeviceList(dir, "devices.xml", false, "");
        Assert.Empty(handler.UserDeviceList);
        Assert.Equal("UserDevice", handler.xd.DocumentElement.Name);
        Assert.True(File.Exists(dir + "devices.xml"));
    }

    [Fact]
    public void SetDIDAndSetCID_GiveHexStrings()
    {
        var device = new UserDeviceInfo();
        device.SetDID(new byte[] { 0x01, 0x0a, 0xff, 0x10 });
        device.SetCID(new byte[] { 1, 2, 3, 4, 0xab });
        // DIDstr puts a space after every byte, trailing one included; CIDstr puts spaces only
        // between bytes.
        Assert.Equal("01 0A FF 10 ", device.DIDstr);
        Assert.Equal("01 02 03 04 AB", device.CIDstr);
        // DID keeps the bytes as given.
        Assert.Equal(0xff, device.DID[2]);
    }
}
