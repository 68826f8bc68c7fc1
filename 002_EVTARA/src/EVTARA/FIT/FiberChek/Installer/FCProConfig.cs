/*
 * Keeps the settings XML in memory as one XDocument, with one root child element per setting. The
 * constructor loads it once, Save writes it back whole, and every setter saves at once. Editions
 * have two encodings: Is...Edition flags as root attributes or elements, or an Edition element.
 * GetEdition reads both, while SetEdition and UpdateLegacyFile rewrite a file into the
 * element-only form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Xml;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace EVTARA.FIT.FiberChek.Installer
{
    [ComVisible(false)]
    public class FCProConfig : IFCProConfig
    {
        private string _xdocPath;
        private XDocument _xdoc;

        /// <summary>
        /// A missing or unparsable file leaves an empty Environment root, so later reads return
        /// defaults and the first save replaces the file.
        /// </summary>
        public FCProConfig(string xdocPath)
        {
            _xdocPath = xdocPath;
            if (File.Exists(xdocPath))
            {
                try
                {
                    _xdoc = XDocument.Load(xdocPath);
                }
                catch (XmlException)
                {
                    _xdoc = null;
                }
            }
            if (_xdoc == null)
            {
                _xdoc = new XDocument(new XElement("Environment"));
            }
        }

        public void Save()
        {
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.Indent = true;
            xws.CloseOutput = true;
            xws.IndentChars = "    "; // 4 spaces
            xws.Encoding = Encoding.UTF8;

            using (XmlWriter writer = XmlWriter.Create(_xdocPath, xws))
            {
                _xdoc.Save(writer);
            }
        }

        public string GetProperty(string key)
        {
            XElement el = _xdoc.Root.Element(key);
            if (el != null)
                return el.Value ?? "";

            return "";
        }

        public void SetProperty(string key, string value)
        {
            XElement el = _xdoc.Root.Element(key);
            if (el == null)
            {
                el = new XElement(key);
                _xdoc.Root.Add(el);
            }
            // Only the text changes; attributes already on the element, such as a Type written by
            // the bool overload, are kept.
            el.Value = value;
            Save();

            // Note: We should keep this as a String type for compatibility with the legacy pre-4.2 installs
        }

        public bool GetPropertyBool(string key)
        {
            XElement el = _xdoc.Root.Element(key);
            string s = "false";
            if (el != null)
                s = el.Value ?? "false";
            
            bool result;
            // TryParse accepts True or false in any letter case with surrounding whitespace; a
            // missing element or any other text reads as false.
            if (Boolean.TryParse(s, out result))
                return result;

            return false;
        }

        public void SetProperty(string key, bool value)
        {
            XElement el = _xdoc.Root.Element(key);
            if (el == null)
            {
                el = new XElement(key);
                _xdoc.Root.Add(el);
            }
            el.Value = value.ToString();
            el.SetAttributeValue("Type", "Boolean");
            Save();
        }

        public string GetEdition()
        {
            // Prior to the introduction of the "Edition" element, a standard install had no Is*Edition properties.
            // Defaulting to the "STD" edition they can then install however they want to be
            string edition = "STD";
            // Flags are checked in this fixed order and the first true one wins, ahead of the
            // Edition element: with IsATTEdition true and Edition set to BT, the result is ATT.
            if (LegacyGetPropertyBool("IsBTEdition"))
            {
                edition = "BT";
            }
            else if (LegacyGetPropertyBool("IsDalradexEdition"))
            {
                edition = "VZ";
            }
            else if (LegacyGetPropertyBool("IsATTEdition"))
            {
                edition = "ATT";
            }
            else if (LegacyGetPropertyBool("IsMfgEdition"))
            {
                edition = "MFG";
            }
            else if (LegacyGetPropertyBool("IsScratchArtifactEdition"))
            {
                edition = "ScrArt";
            }
            else
            {
                string ed = GetProperty("Edition");
                if (!string.IsNullOrWhiteSpace(ed))
                {
                    edition = ed;
                }
            }
            return edition;
        }

        private bool LegacyGetPropertyBool(string key)
        {
            string s = "false";
            XAttribute xAttr = _xdoc.Root.Attribute(key);
            if (xAttr != null)
                s = xAttr.Value ?? "false";

            // An element overrides an attribute of the same name: an attribute of true with an
            // element of false reads as false.
            XElement el = _xdoc.Root.Element(key);
            if (el != null)
                s = el.Value ?? "false";

            bool result;
            if (Boolean.TryParse(s, out result))
                return result;

            return false;
        }

        public void SetEdition(string edition)
        {
            // ToList takes a snapshot so that removals do not disturb the live sequence. The
            // pattern needs at least one character between Is and Edition.
            foreach (var xa in _xdoc.Root.Attributes().ToList())
            {
                if (Regex.IsMatch(xa.Name.LocalName, @"^Is.+Edition$"))
                {
                    xa.Remove();
                }
            }
            foreach (var xe in _xdoc.Root.Elements().ToList())
            {
                if (Regex.IsMatch(xe.Name.LocalName, @"^Is.+Edition$"))
                {
                    xe.Remove();
                }
            }
            // Removing the flags first is what lets GetEdition reach the Edition element;
            // SetProperty also saves the file.
            SetProperty("Edition", edition);
        }

        public void UpdateLegacyFile()
        {
            // To support legacy installations:
            // If there are any attributes, they need to be converted to elements. the legacy installations should never have attributes, but it does not hurt to double-check
            foreach (var xa in _xdoc.Root.Attributes().ToList())
            {
                // Convert this attribute to an element
                string key = xa.Name.LocalName;
                string value = xa.Value;
                xa.Remove();
                // If an element with the same name already exists, a second one is appended, and
                // Element lookups read the first.
                _xdoc.Root.Add(new XElement(key, value));
            }

            {
                // Now we re-save the data using the latest convention
                string ed = GetEdition();
                // Running after the conversion lets a root Edition attribute, as written by
                // InstallerUtils.SetEdition, be read by GetEdition as an element. Afterwards the
                // attribute is gone, so InstallerUtils.GetEdition returns an empty string for this
                // file.
                SetEdition(ed);
                Save();
            }
        }

        public void MergeFrom(string otherXmlFile)
        {
            if (File.Exists(otherXmlFile))
            {
                XDocument xdoc = null;
                try
                {
                    xdoc = XDocument.Load(otherXmlFile);
                }
                catch { }
                if (xdoc != null)
                {
                    // Only root child elements are copied; the other file's root attributes are
                    // ignored, and elements present only here are kept.
                    foreach (var otherEl in xdoc.Root.Elements())
                    {
                        var thisEl = _xdoc.Root.Element(otherEl.Name);
                        if (thisEl == null)
                        {
                            thisEl = new XElement(otherEl.Name);
                            _xdoc.Root.Add(thisEl);
                        }
                        // Attributes are replaced wholesale, and assigning Value replaces any
                        // child elements with their combined text. When the other file repeats an
                        // element name, each repeat overwrites the same element here, so the last
                        // one wins.
                        thisEl.Attributes().Remove();
                        foreach (var otherAttr in otherEl.Attributes())
                        {
                            thisEl.SetAttributeValue(otherAttr.Name, otherAttr.Value);
                        }
                        thisEl.Value = otherEl.Value;
                    }
                    // Saved once, and only when the other file loaded; a missing or unreadable
                    // file changes nothing.
                    Save();
                }
            }
        }
    }
}
