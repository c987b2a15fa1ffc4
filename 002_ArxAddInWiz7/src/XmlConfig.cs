/*
 * Typed settings store. The file is ConfigItems': the user's application-data folder\Autodesk\
 * Tools\settings.xml, made on first use from the shipped settings.xml. Its document is static in
 * ConfigItems, so every XmlConfig and every ConfigItems works on the same one. Items are found by
 * path expressions such as ".//Autodesk/Wizards/ObjectARX/FirstTime". A node's type attribute
 * gives the type that ValueAt returns: bool, int or DateTime (written M/d/yyyy, US form); without
 * it, the text. SetValueAt stores a value as text and Save writes the file.
 */
namespace XmlConfigurator
{
	using System;
	using System.Globalization;
	using System.Xml;
	using ConfigItemsLib;

	public class XmlConfig
	{
		private static CultureInfo mUSCulture = new CultureInfo("en-US");

		/// <summary>
		/// One for all: a collected ConfigItems saves the document from the finalizer thread.
		/// </summary>
		private static ConfigItems mItems = new ConfigItems();

		/// <summary>
		/// The names stay for the callers; the file is ConfigItems' one.
		/// </summary>
		public XmlConfig(string company, string product, string baseName)
		{
			// Reading an item loads ConfigItems' document if nothing has yet
			mItems.GetConfigItem("Autodesk/Wizards/ObjectARX/FirstTime");
		}

		/// <summary>
		/// The value of the node at path, as the type its type attribute names.
		/// </summary>
		public object ValueAt(string path)
		{
			XmlElement node = (XmlElement) Document.SelectSingleNode(path);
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
			XmlNode node = Document.SelectSingleNode(path);
			node.InnerText = Convert.ToString(value, mUSCulture);
		}

		/// <summary>
		/// The settings document, which the options page shows.
		/// </summary>
		public XmlDocument Document
		{
			get { return mItems.ConfigXMLDocument; }
		}

		public void Save()
		{
			mItems.SaveConfigXMLFile();
		}
	}
}
