/*
 * Keeps a flat key/value configuration in an XML file whose root Config element holds Parameter
 * elements, each with Name and Value attributes. OpenXML or ReReadXML must run first, because they
 * set or use XmlFileName and fill ConfigXML, creating an empty Config file on disk when none
 * exists. The typed getters find an entry through FindParameterNode; when it is absent they append
 * it with the given default and save at once, so a read can also write the file. The setters
 * update or append an entry and then save the whole document. Every method works on the one shared
 * in-memory ConfigXML.
 */
using System;
using System.Xml;
using System.IO;

namespace ConfigFileHandler
{
    public class t_ConifgFileHandler
    {
  
       
         /// <summary>
         /// Shared document that every lookup and save works on; it is replaced by a new object
         /// only when an empty file has to be created.
         /// </summary>
         public XmlDocument ConfigXML = new XmlDocument();
         /// <summary>
         /// Full path used by every Save; it stays unset until OpenXML assigns it.
         /// </summary>
         public string XmlFileName;
     

         /// <summary>
         /// Reloads from XmlFileName. If the file no longer exists, a fresh empty Config document
         /// is written, so the parameters held in memory are dropped rather than saved back.
         /// </summary>
         public bool ReReadXML() 
         {
             bool ret = false;
                             
             if (File.Exists(XmlFileName) == false)
             {
                         ConfigXML = new XmlDocument();
                         ConfigXML.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                            "<Config>" +
                                            "</Config>");

                         ConfigXML.Save(XmlFileName);
              }
              else
                  ConfigXML.Load(XmlFileName);
                  

             return ret;

         }

        public bool OpenXML(string CDir , string CFile)
        {
           
            bool ret=false;

            // Plain string concatenation, so the directory must end with a separator: "cfg/" and
            // "app.xml" give "cfg/app.xml", while "cfg" gives "cfgapp.xml".
            XmlFileName = CDir + CFile;
            // The directory is created first so that the Save below can write the new file into
            // it.
            if (Directory.Exists(CDir)==false)
            {

                Directory.CreateDirectory(CDir);

            }

               if (File.Exists(XmlFileName) == false)
               {
                   ConfigXML = new XmlDocument();
                   ConfigXML.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                                      "<Config>" +
                                      "</Config>");

                   ConfigXML.Save(XmlFileName);
               }
               else
                   ConfigXML.Load(XmlFileName);

               return ret;
        }

        /// <summary>
        /// Only Parameter elements directly under the root Config are searched. If several share a
        /// name, the first in document order wins. Elements without a Name attribute are skipped.
        /// </summary>
        private XmlNode FindParameterNode(string Parameter)
        {
            // A null name is matched as "", so it finds an entry whose Name attribute is empty.
            string name = Parameter ?? "";
            XmlNodeList nodes = ConfigXML.SelectNodes("/Config/Parameter");

            if (nodes != null)
                foreach (XmlNode node in nodes)
                {
                    XmlAttribute nameAttribute = node.Attributes["Name"];
                    if (nameAttribute != null && nameAttribute.Value == name)
                        return node;
                }

            return null;
        }

        public string GetConfigStringValue(string Parameter)
        {
            // "-" marks a missing entry or a missing Value attribute; this overload never adds to
            // or saves the file.
            string ret = "-";
            XmlNode cnode;

            cnode = FindParameterNode(Parameter);

            if(cnode!=null)
             if (cnode.Attributes["Value"] != null)
                  ret =  cnode.Attributes["Value"].Value;

              return ret;

        }

        public string GetConfigStringValue(string Parameter, string DefaultValue)
        {
            string ret=null;
            XmlNode cnode;

            cnode = FindParameterNode(Parameter);

            // If the entry exists but has no Value attribute, the result stays null rather than
            // falling back to DefaultValue.
            if (cnode != null)
            {
                if (cnode.Attributes["Value"] != null)
                    ret= cnode.Attributes["Value"].Value;
                
            }
               

            else
            {
                XmlElement listemElement;
                XmlAttribute pname, pvalue;

                listemElement = ConfigXML.CreateElement("Parameter");
                pname = ConfigXML.CreateAttribute("Name");
                pname.Value = Parameter;
                pvalue = ConfigXML.CreateAttribute("Value");
                pvalue.Value = DefaultValue;

                listemElement.Attributes.Append(pname);
                listemElement.Attributes.Append(pvalue);

                // The new entry goes at the end of the root, and the file is saved immediately, so
                // the default persists for later reads.
                cnode = ConfigXML.SelectSingleNode("/Config");
                cnode.AppendChild(listemElement);
                ConfigXML.Save(XmlFileName);

                ret = DefaultValue;

            }

            return ret;
        
        
        }

        public int GetConfigIntValue(string Parameter, int DefaultValue)
        {
            // An existing entry without a Value attribute returns this 0, not DefaultValue.
            int ret=0;
            XmlNode cnode;

            cnode = FindParameterNode(Parameter);

            if (cnode != null)
            {
                if (cnode.Attributes["Value"] != null)
                {


                    // Text that does not parse, such as "abc", yields DefaultValue, but the stored
                    // text is left as it is.
                    if (int.TryParse(cnode.Attributes["Value"].Value, out ret) == false)
                        ret = DefaultValue;
                }

            }
            else
            {
                XmlElement listemElement;
                XmlAttribute pname, pvalue;

                listemElement = ConfigXML.CreateElement("Parameter");
                pname = ConfigXML.CreateAttribute("Name");
                pname.Value = Parameter;
                pvalue = ConfigXML.CreateAttribute("Value");
                pvalue.Value = Convert.ToString(DefaultValue);

                listemElement.Attributes.Append(pname);
                listemElement.Attributes.Append(pvalue);

                cnode = ConfigXML.SelectSingleNode("/Config");
                cnode.AppendChild(listemElement);
                ConfigXML.Save(XmlFileName);

                ret = DefaultValue;

            }

            return ret;


        }

        public bool GetConfigBoolValue(string Parameter, bool DefaultValue)
        {
            // An existing entry without a Value attribute reads as false whatever the default.
            bool ret=false;
            XmlNode cnode;

            cnode = FindParameterNode(Parameter);

            if (cnode != null)
            {
                if (cnode.Attributes["Value"] != null)
                {

                    // Only the exact text "1" is true; "true", "yes" or "01" all read as false.
                    if (cnode.Attributes["Value"].Value == "1")
                        ret = true;
                    else
                        ret = false;

                }
               

            }
            else
            {
                XmlElement listemElement;
                XmlAttribute pname, pvalue;

                listemElement = ConfigXML.CreateElement("Parameter");
                pname = ConfigXML.CreateAttribute("Name");
                pname.Value = Parameter;
                pvalue = ConfigXML.CreateAttribute("Value");
                // Booleans are stored as "1" or "0", so a written default reads back correctly
                // through the check above.
                if (DefaultValue == true)
                    pvalue.Value = "1";
                else
                pvalue.Value = "0";

                listemElement.Attributes.Append(pname);
                listemElement.Attributes.Append(pvalue);

                cnode = ConfigXML.SelectSingleNode("/Config");
                cnode.AppendChild(listemElement);
                ConfigXML.Save(XmlFileName);

                ret = DefaultValue;

            }

            return ret;


        }

        public void SetConfigStringParameter(string Parameter, string NewValue)
        {
           

            XmlNode cnode;

            cnode = FindParameterNode(Parameter);

            if (cnode != null)
            {
                // An existing entry that lacks a Value attribute is left unchanged; no attribute
                // is added.
                if (cnode.Attributes["Value"] != null)
                    cnode.Attributes["Value"].Value = NewValue;
              
            }
            else
            {
                XmlElement listemElement;
                XmlAttribute pname, pvalue;

                listemElement = ConfigXML.CreateElement("Parameter");
                pname = ConfigXML.CreateAttribute("Name");
                pname.Value = Parameter;
                pvalue = ConfigXML.CreateAttribute("Value");
                pvalue.Value = NewValue;

                listemElement.Attributes.Append(pname);
                listemElement.Attributes.Append(pvalue);

                cnode = ConfigXML.SelectSingleNode("/Config");
                cnode.AppendChild(listemElement);
               

            }
            // Saving happens on both branches, so every call rewrites the whole file, even when
            // nothing changed.
            ConfigXML.Save(XmlFileName);




        }

        /// <summary>
        /// Same update-or-append flow as the string setter, with the number stored as text that
        /// GetConfigIntValue parses back.
        /// </summary>
        public void SetConfigIntParameter(string Parameter, int NewValue)
        {
            XmlNode cnode;

            cnode = FindParameterNode(Parameter);

            if (cnode != null)
            {
                if (cnode.Attributes["Value"] != null)
                    cnode.Attributes["Value"].Value = Convert.ToString(NewValue);

            }
            else
            {
                XmlElement listemElement;
                XmlAttribute pname, pvalue;

                listemElement = ConfigXML.CreateElement("Parameter");
                pname = ConfigXML.CreateAttribute("Name");
                pname.Value = Parameter;
                pvalue = ConfigXML.CreateAttribute("Value");
                pvalue.Value = Convert.ToString(NewValue);

                listemElement.Attributes.Append(pname);
                listemElement.Attributes.Append(pvalue);

                cnode = ConfigXML.SelectSingleNode("/Config");
                cnode.AppendChild(listemElement);


            }
            ConfigXML.Save(XmlFileName);




        }








    }
}
