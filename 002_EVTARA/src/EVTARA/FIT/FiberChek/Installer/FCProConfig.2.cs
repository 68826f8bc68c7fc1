/*
 * Keeps an Environment XML settings file in memory as an XDocument whose root child elements are
 * named properties. Each setter edits the tree and saves it straight back to the path given at
 * construction. Older files kept flags as root attributes: GetEdition and LegacyGetPropertyBool
 * still read them, and UpdateLegacyFile and SetEdition turn them into elements. Feature packs live
 * in one comma-separated InstalledFeaturePacks element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

namespace EVTARA.FIT.FiberChek.Installer
{
	[System.Runtime.InteropServices.ComVisibleAttribute(false)]
	public class FCProConfig : IFCProConfig
	{
		#region members

		private string _xdocPath;
		private XDocument _xdoc;		

		#endregion

		#region construction

		/// <summary>
		/// A missing or malformed file gives an empty Environment root, so every later call can
		/// rely on _xdoc.Root existing; other load errors propagate.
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
				catch (XmlException) { }
			}

			if (_xdoc == null)
			{
				_xdoc = new XDocument(
					new XElement("Environment"));
			}
		}
		/// <summary>
		/// Overwrites the file at the construction path with four-space indented UTF-8 XML.
		/// </summary>
		public void Save()
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.CloseOutput = true;
			settings.IndentChars = "    ";
			settings.Encoding = Encoding.UTF8;

			using (XmlWriter writer = XmlWriter.Create(_xdocPath, settings))
			{
				_xdoc.Save(writer);
			}
		}
		#endregion

		#region properties

		public string GetProperty(string key)
		{
			XElement el = _xdoc.Root.Element(key);
			// A missing element reads as an empty string.
			return el != null ? (el.Value ?? "") : "";
		}

		public void SetProperty(string key, string value)
		{
			XElement el = _xdoc.Root.Element(key);
			if (el == null)
			{
				el = new XElement(key);
				_xdoc.Root.Add(el);
			}
			el.Value = value;
			// Saves on every call, so several sets in a row rewrite the file each time.
			Save();
		}		

		public bool GetPropertyBool(string key)
		{
			XElement el = _xdoc.Root.Element(key);
			// A missing element, or a value that is not true/false in any case, e.g. "yes", reads
			// as false.
			string s = "false";
			if (el != null)
			{
				s = el.Value ?? "false";
			}

			bool b;
			if (bool.TryParse(s, out b))
			{
				return b;
			}
			else
			{
				return false;
			}
		}

		public void SetProperty(string key, bool value)
		{
			XElement el = _xdoc.Root.Element(key);
			if (el == null)
			{
				el = new XElement(key);
				_xdoc.Root.Add(el);
			}
			// bool.ToString gives "True"/"False", which bool.TryParse reads back
			// case-insensitively; the Type attribute marks the element as Boolean.
			el.Value = value.ToString();
			el.SetAttributeValue("Type", "Boolean");
			Save();
		}
		#endregion

		#region utility

		/// <returns>Standard: STD, 
		/// 		 BT: BT, 
		/// 		 VZ: VZ, 
		/// 		 ATT: ATT, 
		/// 		 MFG: MFG, 
		/// 		 Scratch Artifact: ScrArt</returns>
		public string GetEdition()
		{
			// Legacy flags are checked in a fixed order and the first true one wins, e.g.
			// IsBTEdition and IsATTEdition both true gives "BT"; only when none is set does the
			// Edition element apply, and a blank one leaves "STD".
			string edition = "STD";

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
				string editProp = GetProperty("Edition");
				if(!string.IsNullOrWhiteSpace(editProp))
				{
					edition = editProp;
				}
			}

			return edition;
		}

		/// <summary>
		/// Reads a flag in either form; when a root attribute and a child element both exist, the
		/// element's value wins.
		/// </summary>
		private bool LegacyGetPropertyBool(string key)
		{
			string value = "false";

			XAttribute attr = _xdoc.Root.Attribute(key);
			if (attr != null)
			{
				value = attr.Value ?? "false";
			}

			XElement elem = _xdoc.Root.Element(key);
			if (elem != null)
			{
				value = elem.Value ?? "false";
			}

			bool boolVal;
			if(bool.TryParse(value, out boolVal))
			{
				return boolVal;
			}
			else
			{
				return false;
			}
		}

		public void SetEdition(string edition)
		{
			//remove legacy edition attrs
			foreach (XAttribute attr in _xdoc.Root.Attributes().ToList())
			{
				// ToList takes a snapshot so items can be removed during the loop; the pattern
				// needs at least one character between Is and Edition, so "IsBTEdition" matches
				// and "IsEdition" does not.
				if (Regex.IsMatch(attr.Name.LocalName, @"^Is.+Edition$"))
				{
					attr.Remove();
				}
			}

			//remove legacy edition elements
			foreach (XElement elem in _xdoc.Root.Elements().ToList())
			{
				if (Regex.IsMatch(elem.Name.LocalName, @"^Is.+Edition$"))
				{
					elem.Remove();
				}
			}

			//set edition
			SetProperty("Edition", edition);
		}

		/// <summary>
		/// changes env xml file to new format
		/// </summary>
		public void UpdateLegacyFile()
		{
			//make all attribs of root element into child elements
			foreach (XAttribute attr in _xdoc.Root.Attributes().ToList())
			{
				// Each root attribute becomes a child element with the same name and text.
				string key = attr.Name.LocalName;
				string value = attr.Value;
				attr.Remove();
				_xdoc.Root.Add(new XElement(key, value));
			}

			//make sure edition is correct
			string edition = GetEdition();
			// GetEdition must run first, because SetEdition deletes the Is...Edition flags it
			// reads.
			SetEdition(edition);

			//save
			Save();
		}


		/// <summary>
		/// update this environment with elements from another xml file.  that file can be the response file
		/// and will update corresponding properties.
		/// </summary>
		/// <param name="otherXmlFile"></param>
		public void MergeFrom(string otherXmlFile)
		{
			// A missing or unreadable file leaves this one unchanged and unsaved. Only top-level
			// elements are copied, each replacing the attributes and text of the same-named
			// element here, and elements absent from the other file are kept.
			if (File.Exists(otherXmlFile))
			{
				XDocument xdoc2 = null;
				try
				{
					xdoc2 = XDocument.Load(otherXmlFile);
				}
				catch { }

				if (xdoc2 != null)
				{
					foreach (XElement el2 in xdoc2.Root.Elements())
					{
						XElement el = this._xdoc.Root.Element(el2.Name);
						if (el == null)
						{
							el = new XElement(el2.Name);
							this._xdoc.Root.Add(el);
						}
						el.Attributes().Remove();
						foreach (var a2 in el2.Attributes())
						{
							el.SetAttributeValue(a2.Name, a2.Value);
						}
						el.Value = el2.Value;
					}

					Save();
				}
			}
		}

		public string[] GetInstalledFeaturePacks()
		{
            string prop = GetProperty("InstalledFeaturePacks");
            // Example: "A, B,,C" becomes A, B and C.
            string[] props = prop.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            return props.Select(s => s.Trim()).ToArray();
		}

		public bool HasInstalledFeaturePack(string id)
		{
			// Exact, case-sensitive match against the trimmed ids.
			return GetInstalledFeaturePacks().Contains(id);
		}

		public void AddFeaturePack(string id)
		{
			var list = new List<string>(GetInstalledFeaturePacks());
			// Adding an id that is already present does nothing; otherwise the list is rewritten
			// joined by commas with no spaces.
			if (!list.Contains(id))
			{
				list.Add(id);
				SetProperty("InstalledFeaturePacks", string.Join(",", list));
				Save();
			}
		}

		public void RemoveFeaturePack(string id)
		{
			var list = new List<string>(GetInstalledFeaturePacks());
			if (list.Contains(id))
			{
				// Removes every copy of the id.
				list.RemoveAll(s => s == id);
				SetProperty("InstalledFeaturePacks", string.Join(",", list));
				Save();
			}
		}

		#endregion


	}
}
