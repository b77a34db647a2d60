/*
 * Fills one profile from the attributes of an XML element. Read copies the profile, id, name and
 * three chip strings, and turns the vid and pid hex strings into shorts. It returns "" on success
 * and the exception message on failure, so the caller checks the string rather than catching an
 * exception.
 */
using System;
using System.Xml;


namespace MCAPUtil
{
    internal class McapProfile
    {
        public string type;//profile
        public short vid;
        public short pid;
        public string id;
        public string name;
        public string LPC3131;
        public string A3P060;
        public string A3PN060;
        public int enabled;

        public McapProfile()
        {
        }
        public string Read(XmlNode item)
        {
            string // vid and pid are read in as hex strings, not shorts as they should be
                Cvid = null,
                Cpid = null;

            // A missing attribute makes GetNamedItem return null, and .Value then throws into the
            // catch. Fields read before that point keep their new values, and enabled is left as
            // it was.
            try
            {
                type = item.Attributes.GetNamedItem("profile").Value;
                Cvid = item.Attributes.GetNamedItem("vid").Value;
                Cpid = item.Attributes.GetNamedItem("pid").Value;
                // The HexNumber style rejects a "0x" prefix, so it is dropped first. For example,
                // "0x14E3" becomes "14E3", which parses to 5347.
                if (Cvid.StartsWith("0x")) Cvid = Cvid.Remove(0, 2);
                if (Cpid.StartsWith("0x")) Cpid = Cpid.Remove(0, 2);
                vid = Int16.Parse(Cvid, System.Globalization.NumberStyles.HexNumber);
                pid = Int16.Parse(Cpid, System.Globalization.NumberStyles.HexNumber);

                id = item.Attributes.GetNamedItem("id").Value;
                name = item.Attributes.GetNamedItem("name").Value;
                LPC3131 = item.Attributes.GetNamedItem("LPC3131").Value;
                A3P060 = item.Attributes.GetNamedItem("A3P060").Value;
                A3PN060 = item.Attributes.GetNamedItem("A3PN060").Value;
            }
            catch (Exception e)
            {
                return e.Message;
            }
            // enabled is reset only when every attribute was read.
            enabled = 0;
            return "";
        }
    }// class McapProfile
} // namespace MCAPUtil
