/*
 * Reads the list of user-defined devices from an XML file into UserDeviceList and can bind it to a
 * combo box. Each Decoder element becomes a UserDeviceInfo only when it has all five required
 * attributes; accepted entries are numbered in file order and then sorted by display name. A
 * missing file is created with an empty root, so after a fill the handler's xd document holds what
 * was loaded, and two flags record that. UserDeviceInfo also keeps node identifiers as byte arrays
 * together with hex strings built by SetDID and SetCID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace BiDiBLib
{
    public class UserDeviceInfo
    {
        public int id { get; set; }
        public byte SID;
        public byte MID;
        public string Name { get; set; }
        public string Filename { get; set; }
        public string DeviceName { get; set; }
        /// <summary>
        /// Fixed four- and five-byte buffers that SetDID and SetCID overwrite in place.
        /// </summary>
        public byte[] DID = new byte[4];
        public byte[] CID = new byte[5];
        public string VendorID { get; set; }
        public string DecoderName { get; set; }
        public string POMAdr { get; set; }
        public int SpeedSteps { get; set; }
        public bool LocoDecoder { get; set; }
        public string Manufacturer { get; set; }
        public string DecoderModel { get; set; }
        public string FWVersion { get; set; }
        public bool POM { get; set; }
        public string DIDstr { get; set; }
        public string CIDstr { get; set; }

        /// <summary>
        /// Copies the first four bytes of NewDID, which needs at least four, and writes each as two
        /// uppercase hex digits plus a space; bytes 0A 01 FF 10 give "0A 01 FF 10 " with a trailing
        /// space.
        /// </summary>
        public void SetDID(byte[] NewDID)
        {
            DID[0] = NewDID[0];
            DIDstr = String.Format("{0:X2}", DID[0]) + " ";
            DID[1] = NewDID[1];
            DIDstr += String.Format("{0:X2}", DID[1]) + " ";
            DID[2] = NewDID[2];
            DIDstr += String.Format("{0:X2}", DID[2]) + " ";
            DID[3] = NewDID[3];
            DIDstr += String.Format("{0:X2}", DID[3]) + " ";
        }

        /// <summary>
        /// Works the same way for five bytes, but the last byte gets no trailing space, so the
        /// string is 14 characters long.
        /// </summary>
        public void SetCID(byte[] NewCID)
        {
            CID[0] = NewCID[0];
            CIDstr = String.Format("{0:X2}", CID[0]) + " ";
            CID[1] = NewCID[1];
            CIDstr += String.Format("{0:X2}", CID[1]) + " ";
            CID[2] = NewCID[2];
            CIDstr += String.Format("{0:X2}", CID[2]) + " ";
            CID[3] = NewCID[3];
            CIDstr += String.Format("{0:X2}", CID[3]) + " ";
            CID[4] = NewCID[4];
            CIDstr += String.Format("{0:X2}", CID[4]);
        }
    }

    public class CVReadWriteStatus
    {
        public DateTime DTStart {get;set;}
        public DateTime DTStop { get; set; }
        public DateTime DTCurrent { get; set; }
        public int NumberOfCVMax { get; set; }
        public int NumberOfCVCurrent { get; set; }
    }

    /// <summary>
    /// xd and _UserDeviceFile stay set after FillUserDeviceList, holding the loaded document and
    /// its path.
    /// </summary>
    public class UserDeviceHandler
    {
        public bool delang = false;
        public List<UserDeviceInfo> UserDeviceList = new List<UserDeviceInfo>();
        public List<UserDeviceInfo> TempUDL = new List<UserDeviceInfo>();
        /// <summary>
        /// FillUserDeviceList sets both to true at the end of every call; nothing here resets them.
        /// </summary>
        public bool xdAlreadyRead = false;
        public bool xdReRead = false;

        public XmlDocument xd = new XmlDocument();
        public ComboBox _CB_UserDevice;
        public string _UserDeviceFile;
         
        /// <summary>
        /// CB_Aktive decides whether _CB_UserDevice, which must then be set, is bound;
        /// LastUserDeviceName picks the entry to preselect.
        /// </summary>
        public void FillUserDeviceList(string Folder, string FileName, bool CB_Aktive, string LastUserDeviceName) 
        {
            XmlNodeList xn;
            int id;
            bool nodeok;
            UserDeviceInfo newInfo;
            
            // Folder and FileName are joined directly, so Folder needs a trailing separator.
            _UserDeviceFile = Folder + FileName;

            UserDeviceList.Clear();
            TempUDL.Clear();
            id = 0;
            xd.XmlResolver = null;

            if (File.Exists(_UserDeviceFile))
            {
                xd.Load(_UserDeviceFile);
                xn = xd.SelectNodes("/UserDevice/Decoder");
                if (xn != null)
                {
                    foreach (XmlNode xdn in xn)
                    {
                        nodeok = true;
                        newInfo = new UserDeviceInfo();
                        newInfo.id = id;
                        // InnerText gathers all text inside the element and gives the device name.
                        newInfo.DeviceName = xdn.InnerText;
                        newInfo.Name = newInfo.DeviceName;

                        if (xdn.Attributes["Filename"] != null) { newInfo.Filename = xdn.Attributes["Filename"].Value; }
                        else { nodeok = false; }
                        if (xdn.Attributes["VendorID"] != null) { newInfo.VendorID = xdn.Attributes["VendorID"].Value; }
                        else { nodeok = false; }
                        if (xdn.Attributes["DecoderName"] != null) { newInfo.DecoderName = xdn.Attributes["DecoderName"].Value; }
                        else { nodeok = false; }
                        // The display name gets the POM address added: text "Loco1" with
                        // PomAddress "3" gives "Loco1 (3)".
                        if (xdn.Attributes["PomAddress"] != null) { newInfo.POMAdr = xdn.Attributes["PomAddress"].Value; newInfo.Name = newInfo.DeviceName + " (" + newInfo.POMAdr + ")"; }
                        else { nodeok = false; }
                        if (xdn.Attributes["DecoderType"] != null) 
                        {
                            // Only the exact value "Loco" sets LocoDecoder.
                            if (xdn.Attributes["DecoderType"].Value == "Loco") { newInfo.LocoDecoder = true; }
                            else { newInfo.LocoDecoder = false; }
                        }
                        else { nodeok = false; }
                        // A node missing any of the five attributes is dropped and uses no id, so
                        // ids run 0, 1, 2 in file order.
                        if (nodeok) 
                        {
                            TempUDL.Add(newInfo);
                            id++;
                        }
                    }
                }
            }
            else 
            {
                // A missing file is written with an empty UserDevice root and then loaded, which
                // leaves the list empty.
                CreateEmptyXMLFile(_UserDeviceFile, "<UserDevice></UserDevice>");
                xd.Load(_UserDeviceFile);
            }

            //sort the decoderlist
            UserDeviceList = TempUDL.OrderBy(item => item.Name).ToList();

            if (CB_Aktive) 
            {
                // Ids follow file order while the list is sorted by Name, so an id differs from
                // its list position; SelectedValue matches by id.
                _CB_UserDevice.DataSource = new BindingSource(UserDeviceList, null);
                _CB_UserDevice.DisplayMember = "Name";
                _CB_UserDevice.ValueMember = "id";

                //select the last used userdevice
                UserDeviceInfo UDIPom;
                // Matches on DeviceName without the POM suffix; if names repeat, the first in
                // sorted order wins, and with no match the box keeps its default selection.
                UDIPom = UserDeviceList.Find(Item => Item.DeviceName == LastUserDeviceName);
                if (UDIPom != null) { _CB_UserDevice.SelectedValue = UDIPom.id; }
            }

            xdAlreadyRead = true;
            xdReRead = true;
        }

        /// <summary>
        /// Creates the parent folder when needed, then writes an XML declaration followed by
        /// xmlFrame, replacing any file already at Filename.
        /// </summary>
        public void CreateEmptyXMLFile(string Filename, string xmlFrame)
        {
            XmlDocument xdoc = new XmlDocument();

            if (!Directory.Exists(Path.GetDirectoryName(Filename))) { Directory.CreateDirectory(Path.GetDirectoryName(Filename)); }
            xdoc.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8""?>" + xmlFrame);
            xdoc.Save(Filename);
        }


    }
}
