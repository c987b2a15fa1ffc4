using System;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Xml.XPath;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace ConfigItemsLib
{
	/// <summary>
	/// Summary description for ConfigItems.
	/// </summary>
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class ConfigItems : System.ComponentModel.Component
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Next instance ID
		/// </summary>
		private static int				NextInstanceID=0;
		public readonly int				InstanceID;
		private static Int64			ClassInstanceCount = 0;
		/// <summary>
		/// The document and its file are static, so every instance shares them, and so is the flag
		/// that the document changed. The current item's path, name, description and value are each
		/// instance's own.
		/// </summary>
		private static	XmlDataDocument	m_configXMLDocument;
		private static string			m_configXMLFileName;
		private string					m_configXMLXPath;
		private string					m_configItemName;
		private string					m_configItemDescription;
		private string					m_configItemValue;
		private static bool				m_configItemChanged;

		public static Int64 InstanceCount 
		{
			get { return ClassInstanceCount; }
		}

		public string ConfigXMLFileName
		{ 
			get {return m_configXMLFileName;}
			set {m_configXMLFileName = value;}
		}

		public XmlDataDocument ConfigXMLDocument
		{ 
			get {return m_configXMLDocument;}
			set {m_configXMLDocument = value;}
		}

		public string ConfigXMLXPath
		{ 
			get {return m_configXMLXPath;}
			set {m_configXMLXPath = value;}
		}

		public string ConfigItemName
		{ 
			get {return m_configItemName;}
			set {m_configItemName = value;}
		}

		public string ConfigItemDescription
		{ 
			get {return m_configItemDescription;}
			set {m_configItemDescription = value;}
		}

		public string ConfigItemValue
		{ 
			get {return m_configItemValue;}
			// Setting the value writes it to the document at the current ConfigXMLXPath, but does
			// not save the file.
			set {SetConfigItem(ConfigXMLXPath, ConfigItemDescription, value);
				m_configItemChanged = true;
			}
		}

		public ConfigItems()
		{
			// This call is required by the Win Form Designer.
			reset();
			InitializeComponent();
			InstanceID = NextInstanceID++;
			Interlocked.Increment(ref ClassInstanceCount);
		}

		public ConfigItems(IContainer container)
		{
			///
			/// Required for Windows.Forms Class Composition Designer support
			///
			reset();
			container.Add(this);
			InitializeComponent();
			InstanceID = NextInstanceID++;
			Interlocked.Increment(ref ClassInstanceCount);
		}

		public ConfigItems(string XMLXPath)
		{
			reset();
			InitializeComponent();
			InstanceID = NextInstanceID++;
			Interlocked.Increment(ref ClassInstanceCount);
			GetConfigItem(XMLXPath);
		}

		public ConfigItems(string XMLXPath, string configDescription, string defaultValue)
		{
			reset();
			InitializeComponent();
			InstanceID = NextInstanceID++;
			Interlocked.Increment(ref ClassInstanceCount);
			GetConfigItem(XMLXPath, configDescription, defaultValue);
		}

		public void reset()
		{
			m_configItemChanged = false;
			m_configItemName = "";
			m_configItemDescription = "";
			m_configItemValue = "";
			m_configXMLXPath = "";
			RegistryKey UserKey = Registry.CurrentUser.OpenSubKey(
					"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders");

			// The settings path comes from the per-user AppData shell folder. If the file is
			// missing, it is seeded from the wizard install's copy, overwriting any existing
			// target.
			m_configXMLFileName =  UserKey.GetValue("AppData") + @"\Autodesk\Tools\settings.xml";
			if (!File.Exists(m_configXMLFileName) ) 
			{
				RegistryKey ARXKey = Registry.LocalMachine.OpenSubKey(
					"Software\\Autodesk\\ObjectARX Wizards for AutoCAD 2004");

				Directory.CreateDirectory(UserKey.GetValue("AppData") + @"\Autodesk\Tools");
				// Without the wizard install there is nothing to copy: reading an item writes a new
				// file
				if (ARXKey != null)
				{
					File.Copy(ARXKey.GetValue("Path") + @"ArxAddInWiz7\settings.xml", m_configXMLFileName , true);
					ARXKey.Close();
				}
			}
			UserKey.Close();
		}
 
		/// <summary>
		/// Saving runs from the finalizer of the last instance, with all errors swallowed, as no
		/// other instance can then be changing the shared document. Unsaved changes are written
		/// only when the GC collects that one, so call SaveConfigXMLFile to be sure they are
		/// stored.
		/// </summary>
		~ConfigItems()
		{
			try
			{
				if (Interlocked.Decrement(ref ClassInstanceCount) == 0 && m_configXMLDocument != null)
				{
					m_configXMLDocument.Save(ConfigXMLFileName);
				}
			}
			catch
			{}
		}

		public static implicit operator bool(ConfigItems configItem)
		{ 
			// An empty value converts to false, zero or '\0' instead of throwing. Any other text
			// goes through Convert, which uses the current culture for numbers and throws on text
			// it cannot parse.
			if (configItem.ConfigItemValue.Length == 0) return false ;
			return Convert.ToBoolean(configItem.ConfigItemValue);
		}
		
		public static implicit operator char(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return '\0';
			// Convert.ToChar on a string needs exactly one character, so "ab" throws.
			return Convert.ToChar(configItem.ConfigItemValue);
		}

		public static implicit operator Decimal(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return new Decimal(0) ;
			return Convert.ToDecimal(configItem.ConfigItemValue);
		}

		public static implicit operator Double(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return new Double() ;
			return Convert.ToDouble(configItem.ConfigItemValue);
		}

		public static implicit operator Single(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return new Single();
			return Convert.ToSingle(configItem.ConfigItemValue);
		}

		public static implicit operator Int32(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return 0 ;
			return Convert.ToInt32(configItem.ConfigItemValue);
		}
		
		public static implicit operator UInt32(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return 0;
			return Convert.ToUInt32(configItem.ConfigItemValue);
		}
		
		public static implicit operator Int64(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return 0 ;
			return Convert.ToInt64(configItem.ConfigItemValue);
		}
		
		public static implicit operator UInt64(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return 0 ;
			return Convert.ToUInt64(configItem.ConfigItemValue);
		}

		public static implicit operator Int16(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return 0 ;
			return Convert.ToInt16(configItem.ConfigItemValue);
		}

		public static implicit operator UInt16(ConfigItems configItem)
		{ 
			if (configItem.ConfigItemValue.Length == 0) return 0 ;
			return Convert.ToUInt16(configItem.ConfigItemValue);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}

		public virtual string GetConfigItem(string XMLXPath)
		{
			//The 'virtual' keyword means this method can be overridden.
			return GetConfigItem(XMLXPath, "No description", "");
		}

		public virtual string GetConfigItem(string XMLXPath, string configDescription, string defaultValue)
		{
			//The 'virtual' keyword means this method can be overridden.
			// make sure the XML XPath delimiters are not '\' but instead are '/'
			ValidateConfigXPath(ref XMLXPath);

			// Returns the cached value only when path and description match and nothing has
			// changed since. Any set clears that, so the next read goes back to the document.
			if (ConfigXMLXPath == XMLXPath && 
				ConfigItemDescription == configDescription && 
				!m_configItemChanged) 
			{
				return ConfigItemValue;
			}
			else 
			{
				ConfigXMLXPath = XMLXPath;
				ConfigItemDescription = configDescription;
				//Load the Configuration Document if it is not loaded yet.
				try
				{
					if (m_configXMLDocument == null) 
					{
						m_configXMLDocument = new XmlDataDocument();
						// A null XmlResolver keeps Load from fetching anything external named by
						// the file, such as the doc type written by CreateConfigItemsFile.
						m_configXMLDocument.XmlResolver = null;
						m_configXMLDocument.Load(ConfigXMLFileName);
					}
				}
				catch
				{
					// A file that is there but cannot be loaded keeps its settings: it is left as
					// it is, the document stays unloaded and the error goes to the caller.
					if (File.Exists(ConfigXMLFileName))
					{
						m_configXMLDocument = null;
						throw;
					}
					// A missing file is written anew, holding only this one path, and the default
					// is returned as the value.
					return CreateConfigItemsFile(ConfigXMLFileName, XMLXPath, configDescription, defaultValue);
				}

				
				//Make sure we have an XML entry in the config file.

				//attomp to select the xmlnode at the xml path given
				XmlNode myNode = m_configXMLDocument.SelectSingleNode(XMLXPath);
				//If the node is null, we now need to create our node and path from the XPath

				if (myNode == null)
					myNode = CreateConfigXPathEntry(XMLXPath, configDescription, defaultValue);			
				
				//create a node reader
				XmlNodeReader myReader = new XmlNodeReader(myNode);
				// The first Read positions the reader on the element itself. ReadElementString
				// then returns its text, and fails if the node has child elements.
				myReader.Read();

				ConfigItemName = myReader.Name;
				ConfigItemDescription = myReader.GetAttribute("description");
				return m_configItemValue = myReader.ReadElementString();
			}
		}
		
		public virtual string SetConfigItem(string XMLXPath, string configDescription, string 
			configValue)
		{
			//The 'virtual' keyword means this method can be overridden.
			ValidateConfigXPath(ref XMLXPath);

			if (m_configXMLDocument == null) // if the file has not been loaded, It should be loaded
			{
				// Loading goes through GetConfigItem, which may create the node with configValue
				// already in it. In that case the InnerText comparison below finds no difference.
				GetConfigItem(XMLXPath, configDescription, configValue);
			}
			
			//attomp to select the existing node using the XMLPath given
			XmlNode myNode = m_configXMLDocument.SelectSingleNode(XMLXPath);
			
			//create the node if it does not exists
			if (myNode == null)
				myNode = CreateConfigXPathEntry(XMLXPath, configDescription, configValue);


			// Change the configDescription if the description attribute exists, and is different from the current one 
			XmlNode descriptionAttribute = myNode.Attributes.GetNamedItem("description");
			// The description is only updated when the attribute already exists. Nodes without one
			// are never given it here.
			if (descriptionAttribute != null && descriptionAttribute.Value != configDescription) 		
			{
				descriptionAttribute.Value = configDescription;
				m_configItemChanged = true;
			}
			
			//Change the configValue if the one in the file is different
			if (myNode.InnerText != configValue)
			{
				myNode.InnerText = configValue;		// This is the value (not the default)
				// The value is this instance's only when it is the current item
				if (XMLXPath == ConfigXMLXPath)
					m_configItemValue = configValue;
				
				m_configItemChanged = true;
			}
			return configValue;
		}

		public virtual string CreateConfigItemsFile(string XMLfileName, string XMLXPath, string configDescription, string defaultValue)
		{
			//The 'virtual' keyword means this method can be overridden.
			ValidateConfigXPath(ref XMLXPath);
			
			//Create the config XML file using XPath given
			XmlTextWriter xtrOutput = null;
			try 
			{
				xtrOutput = new XmlTextWriter(XMLfileName, null);

				xtrOutput.Formatting = Formatting.Indented;
				xtrOutput.WriteStartDocument(false);
				xtrOutput.WriteDocType("AutodeskConfig", null, null, null);
				xtrOutput.WriteComment("XML Config file for Autodesk Visual Studio 7 API Plugins");

				int indexStart = 0;
				int indexEnd = 0;
				int count = 0;
				// The XPath is split on '/'. Each segment opens an element and the last one
				// carries the description and value. For "a/b/c", count reaches 3 and the two
				// closing calls below end b and a, with the document end closing c.
				while (indexEnd > -1)
				{
					indexEnd = XMLXPath.IndexOf("/", indexStart);
					if(indexEnd > -1) 
					{
						string nodeName = XMLXPath.Substring(indexStart, indexEnd - indexStart);
						xtrOutput.WriteStartElement(nodeName);
					}
					else
					{
						string nodeName = XMLXPath.Substring(indexStart, XMLXPath.Length - indexStart);
						ConfigItemName = nodeName;
						xtrOutput.WriteStartElement(nodeName);
						xtrOutput.WriteAttributeString("description", configDescription);
						xtrOutput.WriteString(defaultValue);
					}
					indexStart = indexEnd + 1;
					count = count+1;
				}

				// count - 1 closes every element but one, and Close completes the rest. A leading
				// '/' adds an empty first segment, and WriteStartElement fails on it.
				for (int i = 0; i < count - 1 ; i++)
				{
					xtrOutput.WriteEndElement();
				}

				xtrOutput.Flush();
				xtrOutput.Close();

				// This reloads the shared document from the file just written. It is only reached
				// from the catch path after m_configXMLDocument was assigned.
				m_configXMLDocument.Load(XMLfileName);
				ConfigXMLFileName = XMLfileName;

			}
			catch
			{
				// Marks the file name as unusable, so later saves to this name fail. The document
				// stays unloaded, the file is closed and the error goes to the caller.
				ConfigXMLFileName = "*Invalid*";
				m_configXMLDocument = null;
				if (xtrOutput != null)
					xtrOutput.Close();
				throw;
			}
			return m_configItemValue = defaultValue;
		}

		public virtual XmlNode CreateConfigXPathEntry(string XMLXPath, string configDescription, string defaultValue)
		{
			//The 'virtual' keyword means this method can be overridden.		
			ValidateConfigXPath(ref XMLXPath);
			XmlNode rootnode = null;
			XmlNode parentNode = null;
			bool isLeafNode = false;
			int indexStart = 0;
			int indexEnd = 0;

			//Insert nodes for the XPath given
			while (indexEnd > -1)
			{
				// This walks the path one segment at a time. subPath is the prefix up to the
				// current segment, and that prefix is looked up so that only the missing levels
				// are created.
				indexEnd = XMLXPath.IndexOf("/", indexStart);

				string subPath;
				string nodeName;
				if(indexEnd > -1) 
				{
					subPath = XMLXPath.Substring(0, indexEnd);
					nodeName = XMLXPath.Substring(indexStart, indexEnd - indexStart);
				}
				else
				{
					subPath = XMLXPath;
					nodeName = XMLXPath.Substring(indexStart, XMLXPath.Length - indexStart);
					ConfigItemName = nodeName;
					isLeafNode = true;
				}

				// An empty prefix comes from a leading '/', which denotes the root. That segment
				// is skipped and the parent stays unset.
				if (subPath.Length == 0)
					indexStart = indexEnd + 1;
				
				else
				{
					rootnode = m_configXMLDocument.SelectSingleNode(subPath);

					//If the Root Element is null, we need to insert it.
					if (rootnode == null)
					{
						if (parentNode == null)
							parentNode = m_configXMLDocument.DocumentElement;

						XmlElement newElem = m_configXMLDocument.CreateElement(nodeName);

						// Only the leaf gets the description and default value. Intermediate
						// elements are created empty.
						if (isLeafNode)
						{
							//Only write down the default config value for new leaf nodes
							newElem.SetAttribute("description", configDescription);
							newElem.InnerText = defaultValue;
							m_configItemChanged = true;
						}
						parentNode = parentNode.AppendChild(newElem);
					}
					else
					{
						parentNode = rootnode;
					}
					indexStart = indexEnd + 1;
				}
			}
			// The node is selected again with the full XPath, so the result is null if the created
			// elements do not match it.
			return m_configXMLDocument.SelectSingleNode(XMLXPath);
		}

		public void SaveConfigXMLFile()
		{
			//make sure the document is loaded
			if (m_configXMLDocument != null)
			{
				m_configXMLDocument.Save(ConfigXMLFileName);
			}
		}

		/// <summary>
		/// Make sure we use '/' and not '\' for XPath info
		/// </summary>
		public void ValidateConfigXPath(ref string XPath)
		{
			XPath = XPath.Replace('\\','/');
		}
	}
}
