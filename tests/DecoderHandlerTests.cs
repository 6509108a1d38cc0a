/*
 * Tests DecoderHandler's catalogues: a DCC manufacturer list, and vendor lists built from a
 * built-in and a user vendor file whose Decoder entries point to VendorCV files. It also covers
 * binding a decoder list to a combo box, and ReadDecoderFileInfo reading one VendorCV header. Each
 * test writes its files into a fresh temp folder. Decoder files sit under a folder named after the
 * vendor id, inside DecoderBaseDir or DecoderUserBaseDir.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BiDiBLib;
using Xunit;

public class DecoderHandlerTests
{
    static string VendorCV(string pom, string lastupdate)
    {
        // A minimal VendorCV document in its namespace with a single Version element; only POM and
        // Lastupdate vary between uses.
        return "<VendorCV xmlns=\"http://www.bidib.org/jbidibc/vendorcv\"><Version Version=\"1.2\" Author=\"Autor\" Description=\"Lokdecoder\" " +
            "Url=\"http://example.org\" Vendor=\"13\" POM=\"" + pom + "\" Lastupdate=\"" + lastupdate + "\" /></VendorCV>";
    }

    static void WriteDecoder(string baseDir, string vendor, string file, string pom)
    {
        Directory.CreateDirectory(baseDir + vendor);
        File.WriteAllText(baseDir + vendor + "/" + file, VendorCV(pom, "20190315"));
    }

    [Fact]
    public void Catalogues_LoadBuiltInThenMergeUserDecodersAndBindTheList()
    {
        string dir = TestFiles.NewDir() + "/";
        var handler = new DecoderHandler { DecoderBaseDir = dir + "builtin/", DecoderUserBaseDir = dir + "user/" };

        // The entry without an Id is left out, and the rest are sorted by name, so Alpha (13)
        // comes before Zeta (62).
        File.WriteAllText(dir + "dcc.xml", "<DCCManufacturer><M Id=\"62\" Name=\"Zeta\" /><M Name=\"ohne Id\" /><M Id=\"13\" Name=\"Alpha\" /></DCCManufacturer>");
        Assert.True(handler.FillDCCVendorList(dir, "dcc.xml"));
        Assert.Equal(new[] { "Alpha", "Zeta" }, handler.DCCVendorList.Select(v => v.Name));
        Assert.Equal(13, handler.DCCVendorList[0].id);

        // Each file's path is base dir, vendor id, file name; the ids match the Vendor Id
        // attributes in the vendor files below.
        WriteDecoder(handler.DecoderBaseDir, "13", "b.xml", "1");
        WriteDecoder(handler.DecoderBaseDir, "13", "a.xml", "1");
        WriteDecoder(handler.DecoderUserBaseDir, "13", "c.xml", "1");
        WriteDecoder(handler.DecoderUserBaseDir, "99", "d.xml", "1");
        File.WriteAllText(dir + "vendors.xml", "<DecoderVendor><Vendor Id=\"13\" Name=\"DIY\"><Decoder Name=\"Beta\" File=\"b.xml\" />" +
            "<Decoder Name=\"Alpha\" File=\"a.xml\" /></Vendor></DecoderVendor>");
        File.WriteAllText(dir + "uservendors.xml", "<DecoderVendor><Vendor Id=\"13\"><Decoder Name=\"Gamma\" File=\"c.xml\" /></Vendor>" +
            "<Vendor Id=\"99\"><Decoder Name=\"Delta\" File=\"d.xml\" /></Vendor></DecoderVendor>");

        // The third argument tags the source; the user file's decoders are then merged into the
        // list built from the first file.
        Assert.True(handler.FillVendorList(dir, "vendors.xml", "Local"));
        Assert.True(handler.FillVendorList(dir, "uservendors.xml", "User"));

        // Vendor 99 appears only in the user file and has no name, so it joins the local list as
        // N.N.
        Assert.Equal(new[] { "DIY", "N.N." }, handler.VendorList_local.Select(v => v.Name));
        var diy = handler.VendorList_local[0];
        // Built-in decoders are sorted by name, and the user decoder follows them with (U)
        // appended.
        Assert.Equal(new[] { "Alpha", "Beta", "Gamma (U)" }, diy.DecoderList.Select(d => d.Name));
        // Built-in ids keep file order (Beta 0, Alpha 1); the user decoder gets 10000.
        Assert.Equal(new[] { 1, 0, 10000 }, diy.DecoderList.Select(d => d.id));
        var user = diy.DecoderList[2];
        Assert.Equal("User", user.DefinedBy);
        // The user decoder's DecoderName is the VendorCV Description with (U) appended, while
        // built-in ones keep it plain.
        Assert.Equal("Lokdecoder (U)", user.DecoderName);
        Assert.Equal("Lokdecoder", diy.DecoderList[0].DecoderName);
        Assert.Equal(new[] { 13, 99 }, handler.VendorList_user.Select(v => v.id));

        // Without a form the ComboBox needs its own BindingContext for data binding to work.
        handler._CB_Decoder = new ComboBox { BindingContext = new BindingContext() };
        handler.FillDecoderList(diy.DecoderList);
        Assert.Equal(3, handler._CB_Decoder.Items.Count);
        Assert.Equal("Alpha", ((DecoderInfo)handler._CB_Decoder.SelectedItem).Name);
        // After binding, the first item is selected and ChangeDecoderListActive is false again.
        Assert.False(handler.ChangeDecoderListActive);
    }

    [Fact]
    public void ReadDecoderFileInfo_PomOnlyForTrueOrOneAndDateByLanguage()
    {
        string dir = TestFiles.NewDir() + "/";
        var handler = new DecoderHandler();
        var info = new DecoderInfo { Filename = dir + "a.xml" };

        // POM yes is not one of the accepted values, and only the first eight digits of Lastupdate
        // form the date.
        File.WriteAllText(info.Filename, VendorCV("yes", "20190315120000"));
        // delang true gives day.month.year with dots.
        handler.delang = true;
        handler.ReadDecoderFileInfo(info, "Local", true);
        Assert.False(info.POM);
        Assert.Equal("15.03.2019", info.Lastchange);
        Assert.Equal(13, info.VendorID);
        Assert.Equal("1.2", info.FileVersion);
        Assert.Equal("Autor", info.Author);
        Assert.Equal("http://example.org", info.URL);

        File.WriteAllText(info.Filename, VendorCV("true", "20190315"));
        // With delang false the same date comes out as day-month-year with dashes.
        handler.delang = false;
        handler.ReadDecoderFileInfo(info, "Local", true);
        Assert.True(info.POM);
        Assert.Equal("15-03-2019", info.Lastchange);
    }
}
