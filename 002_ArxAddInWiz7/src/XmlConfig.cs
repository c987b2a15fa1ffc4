/*
 * Typed settings store. The file is the user's application-data folder\company\product\
 * baseName.xml, made on first use from baseName.xml beside this assembly. Items are found by path
 * expressions such as ".//Autodesk/Wizards/ObjectARX/FirstTime". A node's type attribute gives
 * the type that ValueAt returns: bool, int or DateTime (written M/d/yyyy, US form); without it,
 * the text. SetValueAt stores a value as text and Save writes the file. Every instance on one file
 * shares one document, so a value set through one is read through the others.
 */
namespace XmlConfigurator
{
	using System;
	using System.Collections;
	using System.Globalization;
	using System.IO;
	using System.Xml;
	using Microsoft.Win32;

	public class XmlConfig
	{
		/// <summary>
		/// The loaded documents by file name.
		/// </summary>
		private static Hashtable mDocuments = new Hashtable();
		private static CultureInfo mUSCulture = new CultureInfo("en-US");

		private string mFileName;
		private XmlDocument mDocument;

		public XmlConfig(string company, string product, string baseName)
		{
			RegistryKey userKey = Registry.CurrentUser.OpenSubKey(
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders");
			string folder = userKey.GetValue("AppData") + "\\" + company + "\\" + product;
			mFileName = folder + "\\" + baseName + ".xml";

			lock (mDocuments)
			{
				mDocument = (XmlDocument) mDocuments[mFileName];
				if (mDocument != null)
					return;

				if (!File.Exists(mFileName))
				{
					// The shipped file sits beside the add-in's assembly
					string location = typeof(XmlConfig).Assembly.Location;
					location = location.Substring(0, location.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
					Directory.CreateDirectory(folder);
					File.Copy(location + baseName + ".xml", mFileName);
				}

				mDocument = new XmlDocument();
				mDocument.XmlResolver = null;
				mDocument.Load(mFileName);
				mDocuments[mFileName] = mDocument;
			}
		}

		/// <summary>
		/// The value of the node at path, as the type its type attribute names.
		/// </summary>
		public object ValueAt(string path)
		{
			XmlElement node = (XmlElement) mDocument.SelectSingleNode(path);
			string text = node.InnerText.Trim();
			switch (node.GetAttribute("type"))
			{
				case "bool":
					return bool.Parse(text);
				case "int":
					return int.Parse(text, CultureInfo.InvariantCulture);
				case "DateTime":
					return DateTime.Parse(text, mUSCulture, DateTimeStyles.NoCurrentDateDefault);
			}
			return text;
		}

		/// <summary>
		/// Stores value as the text of the node at path; Save writes it to the file.
		/// </summary>
		public void SetValueAt(string path, object value)
		{
			XmlNode node = mDocument.SelectSingleNode(path);
			node.InnerText = Convert.ToString(value, mUSCulture);
		}

		/// <summary>
		/// The settings document, which the options page shows.
		/// </summary>
		public XmlDocument Document
		{
			get { return mDocument; }
		}

		public void Save()
		{
			mDocument.Save(mFileName);
		}
	}
}
