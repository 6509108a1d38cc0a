/*
 * Loads decoder catalogues from XML into lists that feed WinForms combo boxes. A manufacturer file
 * fills a Name-sorted list of DCC manufacturers. A vendor index is read one vendor element at a
 * time by AddVendorToList, which builds each decoder entry and then opens that decoder's own
 * description file through ReadDecoderFileInfo to fill in version, author, POM and date details.
 * The local index must be loaded before the user index: a user load starts from the local vendor
 * list, adds its decoders to matching vendors marked with " (U)", and also collects the user
 * vendors into a separate list. TempVL and TempUVL are scratch lists shared by these calls and
 * only mean something during a fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace BiDiBLib
{
    /// <summary>
    /// Decoder entry built by AddVendorToList and completed from the decoder's own file by
    /// ReadDecoderFileInfo. id is the combo box value, numbered per vendor from 0 for local entries
    /// and from 10000 for user entries.
    /// </summary>
    public class DecoderInfo
    {
        public int id { get; set; }
        public string Name { get; set; }
        public string DecoderName { get; set; }
        /// <summary>
        /// Full path formed as base directory + vendor Id + "\\" + the File attribute.
        /// </summary>
        public string Filename { get; set; }
        public bool POM { get; set; }
        public string DefinedBy { get; set; }
        public byte VendorID { get; set; }
        public string VendorName { get; set; }
        /// <summary>
        /// Holds the Lastupdate text, reordered by ReadDecoderFileInfo when it has at least eight
        /// characters.
        /// </summary>
        public string Lastchange { get; set; }
        public string Author { get; set; }
        public string URL { get; set; }
        public string FileVersion { get; set; }
        public XmlDocument xdoc { get; set; }
        public bool WaitForMSGVendor { get; set; }
    }

    /// <summary>
    /// One node of a decoder tree with its child list; the constructor creates Children empty, and
    /// from outside only its contents can change.
    /// </summary>
    public class DecoderTreeNode
    {
        public int id { get; set; }
        public string Name { get; set; }
        public string DecoderName { get; set; }
        public string Filename { get; set; }
        public bool POM { get; set; }
        public string DefinedBy { get; set; }
        public bool Vendor { get; set; }
        public byte VendorID { get; set; }
        public string VendorName { get; set; }
        public string Lastchange { get; set; }
        public string Author { get; set; }
        public string URL { get; set; }
        public string FileVersion { get; set; }
        public List<DecoderTreeNode> Children
        {
            get;
            private set;
        }
        
        /// <summary>
        /// Copies every argument into the matching property; _Lastchange comes before _VendorName
        /// in the argument list, unlike the property order.
        /// </summary>
        public DecoderTreeNode(int _id, string _Name, string _DecoderName, string _filename, bool _POM, string _DefinedBy, bool _Vendor, byte _VendorID, string _Lastchange, string _VendorName, string _Author, string _URL, string _FileVersion)
        {
            id = _id;
            Name = _Name;
            DecoderName = _DecoderName;
            Filename = _filename;
            POM = _POM;
            DefinedBy = _DefinedBy;
            Vendor = _Vendor;
            VendorID = _VendorID;
            VendorName = _VendorName;
            Lastchange = _Lastchange;
            Author = _Author;
            URL = _URL;
            FileVersion = _FileVersion;
            Children = new List<DecoderTreeNode>();
        }
    }

    /// <summary>
    /// A vendor with its decoders, which AddVendorToList keeps sorted by Name.
    /// </summary>
    public class VendorInfo
    {
        public int id { get; set; }
        public string Name { get; set; }
        public List<DecoderInfo> DecoderList  { get; set; }
    }

    public class DCCVendorInfo
    {
        /// <summary>
        /// Parsed with Convert.ToInt16, so the Id attribute must fit a 16-bit signed value or
        /// loading throws.
        /// </summary>
        public int id { get; set; }
        public string Name { get; set; }
    }

    public class DecoderHandler
    {
        /// <summary>
        /// Selects the date layout ReadDecoderFileInfo writes: dots when true, dashes when false.
        /// </summary>
        public bool delang = false;
        /// <summary>
        /// Vendors from the local index; after a user load it also holds the user decoders and any
        /// vendors that only the user index names.
        /// </summary>
        public List<VendorInfo> VendorList_local = new List<VendorInfo>();
        /// <summary>
        /// Vendors named in the user index; for vendors also present locally, these are the same
        /// objects as in VendorList_local.
        /// </summary>
        public List<VendorInfo> VendorList_user = new List<VendorInfo>();
        /// <summary>
        /// Scratch lists that AddVendorToList fills during one FillVendorList call and that are
        /// sorted into the public lists when it ends.
        /// </summary>
        List<VendorInfo> TempVL = new List<VendorInfo>();
        List<VendorInfo> TempUVL = new List<VendorInfo>();

        public List<DCCVendorInfo> DCCVendorList = new List<DCCVendorInfo>();
        List<DCCVendorInfo> DCCTempVL = new List<DCCVendorInfo>();

        /// <summary>
        /// Must be set before FillDecoderList is called; _CB_Vendor is optional and only bound when
        /// it is not null.
        /// </summary>
        public ComboBox _CB_Decoder;
        public ComboBox _CB_Vendor;
        /// <summary>
        /// The vendor Id is appended directly to these prefixes, so they need a trailing directory
        /// separator.
        /// </summary>
        public string DecoderBaseDir;
        public string DecoderUserBaseDir;
        /// <summary>
        /// True only while FillDecoderList rebinds _CB_Decoder.
        /// </summary>
        public bool ChangeDecoderListActive = false;

        /// <summary>
        /// Returns true only when the file exists and its root's children were read; in every other
        /// case DCCVendorList ends up empty because it is cleared first.
        /// </summary>
        public bool FillDCCVendorList(string Folder, string FileName)
        {
            XmlDocument xd = new XmlDocument();
            // With no resolver, the loader does not fetch external DTDs or entities the file
            // refers to.
            xd.XmlResolver = null;
            bool ret = false;

            DCCVendorList.Clear();
            DCCTempVL.Clear();

            // Folder and FileName are joined without a separator, so Folder has to end with one.
            if (File.Exists(Folder + FileName))
            {
                String Filename = Folder + FileName;
                xd.Load(Filename);
                if (xd != null)
                {
                    XmlNodeList xn = xd.SelectNodes("/DCCManufacturer/*");
                    if (xn != null)
                    {
                        foreach (XmlNode xdn in xn)
                        {
                            AddDCCVendorToList(xdn, xd);
                        }
                        // Replaces the list with a new Name-sorted copy; entries with no Name sort
                        // first as null.
                        DCCVendorList = DCCTempVL.OrderBy(item => item.Name).ToList();
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Child elements without an Id attribute are skipped; Name stays null when that attribute
        /// is missing.
        /// </summary>
        public void AddDCCVendorToList(XmlNode xdn, XmlDocument xd)
        {
            DCCVendorInfo vi = new DCCVendorInfo();

            if (xdn.Attributes["Id"] != null)
            {
                vi.id = Convert.ToInt16(xdn.Attributes["Id"].Value);
                if (xdn.Attributes["Name"] != null) { vi.Name = xdn.Attributes["Name"].Value; }
                DCCTempVL.Add(vi);
            }
        }



        /// <summary>
        /// Call once with any ComesFrom other than "User" for the local index, then with "User" for
        /// the user index, which merges into the vendors already in VendorList_local. Returns false
        /// when the file is missing; VendorList_local then stays as it was for a user pass but is
        /// empty for a local pass.
        /// </summary>
        public bool FillVendorList(string Folder, string FileName, string ComesFrom)
        {
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            bool ret = false;

            TempVL.Clear();
            TempUVL.Clear();

            if (ComesFrom != "User")
            {
                VendorList_local.Clear();
            }
            else
            {
                VendorList_user.Clear();
                // Seeds the scratch list with the existing local vendors, so known vendors stay in
                // the result and new user vendors are added alongside them.
                TempVL = VendorList_local.OrderBy(item => item.Name).ToList();
            }

            if (File.Exists(Folder + FileName))
            {
                String Filename = Folder + FileName;
                xd.Load(Filename);
                if (xd != null)
                {
                    XmlNodeList xn = xd.SelectNodes("/DecoderVendor/*");
                    if (xn != null)
                    {
                        foreach (XmlNode xdn in xn)
                        {
                            AddVendorToList(xdn, xd, ComesFrom);
                        }
                        // For a local pass this holds the freshly read vendors; for a user pass it
                        // holds the old local list plus vendors found only in the user file, all
                        // sorted by Name.
                        VendorList_local = TempVL.OrderBy(item => item.Name).ToList();
                        if (ComesFrom == "User") { VendorList_user = TempUVL.OrderBy(item => item.Name).ToList(); }
                        if (_CB_Vendor != null)
                        {
                            // The vendor box shows Name and yields id as its value.
                            _CB_Vendor.DataSource = new BindingSource(VendorList_local, null);
                            _CB_Vendor.DisplayMember = "Name";
                            _CB_Vendor.ValueMember = "id";
                        }
                        ret = true;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Merges one vendor element into the scratch lists, creating a new VendorInfo only when
        /// VendorList_local has no vendor with the same Id.
        /// </summary>
        public void AddVendorToList(XmlNode xdn, XmlDocument xd, string ComesFrom)
        {
            VendorInfo vi;
            List<DecoderInfo> di;
            int iDecId;
            bool bNewVendor = false;

            vi = new VendorInfo();
            di = new List<DecoderInfo>();

            iDecId = 0;
            // User decoders are numbered from 10000 so their ids stay apart from the local ones of
            // the same vendor, which start at 0; numbering restarts with each vendor element.
            if (ComesFrom == "User") { iDecId = 10000; }

            if (xdn.Attributes["Id"] != null)
            {
                // The lookup reads VendorList_local as it stood before this fill, not TempVL, so
                // an Id repeated within one file produces a second, separate VendorInfo.
                vi = VendorList_local.Find(Item => Item.id == Convert.ToInt32(xdn.Attributes["Id"].Value));
                if (vi == null)
                {
                    vi = new VendorInfo();
                    vi.DecoderList = new List<DecoderInfo>();
                    vi.id = Convert.ToInt32(xdn.Attributes["Id"].Value);
                    if (xdn.Attributes["Name"] != null) { vi.Name = xdn.Attributes["Name"].Value; }
                    else { vi.Name = "N.N."; }
                    di.Clear();
                    vi.DecoderList.Clear();
                    bNewVendor = true;
                }
                else 
                {
                    // For a known vendor, new decoders are appended to its existing list, so a
                    // user pass adds to the local decoders instead of replacing them.
                    di = vi.DecoderList;
                }

                XmlNodeList xndl = xdn.ChildNodes;
                if (xndl != null)
                {
                    // di still refers to the earlier list here; after the loop the property is set
                    // to the sorted result.
                    vi.DecoderList = new List<DecoderInfo>();
                    foreach (XmlNode xdn2 in xndl)
                    {
                        // ChildNodes also yields text and comment nodes; only Decoder elements are
                        // taken, and only when they carry both File and Name.
                        if (xdn2.Name == "Decoder")
                        {
                            DecoderInfo dix = new DecoderInfo();
                            dix.id = iDecId;

                            if (xdn2.Attributes["File"] != null)
                            {
                                // Example: base "Decoders\", vendor Id 13 and File "a.xml" give
                                // "Decoders\13\a.xml"; user entries use DecoderUserBaseDir
                                // instead.
                                if (ComesFrom == "User") { dix.Filename = DecoderUserBaseDir + xdn.Attributes["Id"].Value + "\\" + xdn2.Attributes["File"].Value; }
                                else { dix.Filename = DecoderBaseDir + xdn.Attributes["Id"].Value + "\\" + xdn2.Attributes["File"].Value; }
                                if (xdn2.Attributes["Name"] != null)
                                {
                                    dix.DefinedBy = ComesFrom;
                                    dix.Name = xdn2.Attributes["Name"].Value;
                                    if (ComesFrom == "User") { dix.Name = dix.Name + " (U)"; }
                                    ReadDecoderFileInfo(dix, ComesFrom, true);
                                    di.Add(dix);

                                    // Only accepted decoders take an id, so ids within a vendor
                                    // run without gaps.
                                    iDecId++;
                                }
                            }
                        }
                    }
                    vi.DecoderList =  di.OrderBy(item => item.Name).ToList();
                }

                if (bNewVendor) { TempVL.Add(vi); }
                // Every vendor in the user file goes into TempUVL, new or already local, so
                // VendorList_user mirrors the user index.
                if (ComesFrom == "User") { TempUVL.Add(vi); }
            }
        }

        /// <summary>
        /// Reads the Version element of the decoder's own XML under the namespace bound to the
        /// VendorCV prefix; if the file exists but has no such element, nothing is changed.
        /// </summary>
        public void ReadDecoderFileInfo(DecoderInfo di, string ComesFrom, bool addusermark)
        {
            XmlDocument xd = new XmlDocument();
            xd.XmlResolver = null;
            if (File.Exists(di.Filename)) 
            {
                xd.Load(di.Filename);
                XmlNamespaceManager mgr = new XmlNamespaceManager(xd.NameTable);
                mgr.AddNamespace("VendorCV", "http://www.bidib.org/jbidibc/vendorcv");
                if (xd != null)
                {
                    XmlNode xn = xd.SelectSingleNode("/VendorCV:VendorCV/VendorCV:Version", mgr);

                    if (xn != null)
                    {
                        di.POM = false;
                        if (xn.Attributes["POM"] != null)
                        {
                            // Only the exact texts "true" and "1" turn POM on; any other value, or
                            // a missing attribute, leaves it false.
                            if (xn.Attributes["POM"].Value == "true" || xn.Attributes["POM"].Value == "1") { di.POM = true; }
                        }
                        if (xn.Attributes["Version"] != null) { di.FileVersion = xn.Attributes["Version"].Value; }
                        if (xn.Attributes["Author"] != null) { di.Author = xn.Attributes["Author"].Value; }
                        if (xn.Attributes["Description"] != null) 
                        {
                            di.DecoderName = xn.Attributes["Description"].Value;
                            if (ComesFrom == "User")
                            {
                                // With addusermark set, user decoders get the same " (U)" marker
                                // here that their Name already carries.
                                if (addusermark) { di.DecoderName = di.DecoderName + " (U)"; }
                            }
                        }
                        if (xn.Attributes["Url"] != null) { di.URL = xn.Attributes["Url"].Value; }
                        // Convert.ToByte throws for text that is not a number from 0 to 255.
                        if (xn.Attributes["Vendor"] != null) { di.VendorID = Convert.ToByte(xn.Attributes["Vendor"].Value); }
                        if (xn.Attributes["Lastupdate"] != null) { di.Lastchange = xn.Attributes["Lastupdate"].Value; }
                        // Takes characters 6–7, 4–5 and 0–3 in that order: "ABCDEFGH" becomes
                        // "GH.EF.ABCD" with delang set or "GH-EF-ABCD" without. Shorter texts stay
                        // unchanged, and characters after the eighth are dropped.
                        if (di.Lastchange != null && di.Lastchange.Length >= 8)
                        {
                            if (delang)
                            {
                                di.Lastchange = di.Lastchange.Substring(6, 2) + "." + di.Lastchange.Substring(4, 2) + "." + di.Lastchange.Substring(0, 4);
                            }
                            else
                            {
                                di.Lastchange = di.Lastchange.Substring(6, 2) + "-" + di.Lastchange.Substring(4, 2) + "-" + di.Lastchange.Substring(0, 4);
                            }
                        }
                    }
                }
            }
            else
            {
                // A missing decoder file is reported to the user, and the entry keeps only the
                // values its caller set; AddVendorToList still adds it to the list.
                MessageBox.Show("%%ERROR: File not found\n" + di.Filename);
            }
        }

        /// <summary>
        /// Binds dl to the decoder box, which shows Name and yields the per-vendor id.
        /// </summary>
        public void FillDecoderList(List<DecoderInfo> dl)
        {
            // Setting DataSource can change the selection and raise the box's change events, so
            // the flag marks that window.
            ChangeDecoderListActive = true;
            _CB_Decoder.DataSource = new BindingSource(dl, null);
            _CB_Decoder.DisplayMember = "Name";
            _CB_Decoder.ValueMember = "id";
            ChangeDecoderListActive = false;
        }
    }
}
