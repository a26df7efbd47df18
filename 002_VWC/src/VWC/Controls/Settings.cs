/*
 * Holds string key/value pairs loaded from an XML file, where each element name becomes a key and
 * that element's text becomes the value.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace VWC.Controls
{
    public class Settings
    {
        Dictionary<string,string> entries;
        
        public Settings()
        {
            entries = new Dictionary<string, string>();
        }

        public void readSettings(string filename)
        {
            XmlReaderSettings ws = new XmlReaderSettings();
            ws.ConformanceLevel = ConformanceLevel.Document;
            ws.IgnoreWhitespace = true;
            ws.IgnoreComments = true;
            try
            {
                XmlReader reader = XmlReader.Create(filename,ws);
                reader.MoveToContent();
                string keyname = "";

                // The last element name is kept until text arrives; e.g. <Username>abc</Username>
                // stores Username=abc, while an element with no text gets no entry and its name is
                // replaced by the next element's.
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            keyname = reader.Name;
                            break;
                        case XmlNodeType.Text:
                            if (keyname.Length>0) {
                                // Add throws on a duplicate key; the catch below logs it, keeps
                                // the entries read so far and skips the rest of the file.
                                entries.Add(keyname, reader.Value);
                                keyname = "";
                            }
                            break;
                    }
                }
            } 
            catch (Exception e)
            {
                VirtualWorldCycle.getSingleton().LogErrorMessage("Could not read XML file " + filename + " " + e);
            }
        }

        public string getEntryString(string key)
        {
            entries.TryGetValue(key, out string ret);
            return ret;
        }

        public int getEntryInteger(string key)
        {
            string retstr = getEntryString(key);
            if (retstr == null) return 0;
            // A missing key gives 0, but non-numeric text makes int.Parse throw.
            return int.Parse(retstr);
        }
    }
}
