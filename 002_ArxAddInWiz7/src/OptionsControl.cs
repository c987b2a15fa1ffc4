/*
 * The add-in's page of Tools > Options: the XmlConfig settings as a tree, a node for each element
 * and "Name = Value" for each value, which OptionsControlTreeView edits in place. OK saves the
 * settings; Cancel puts back the values the page showed at first.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using EnvDTE;

namespace ArxAddInWiz7
{
	public class OptionsControl : UserControl, IDTToolsOptionsPage
	{
		private OptionsControlTreeView tree;
		private XmlConfigurator.XmlConfig mConfig = null;
		/// <summary>
		/// The values at the page's opening, by path.
		/// </summary>
		private Hashtable mOriginalValues = new Hashtable();

		public OptionsControl()
		{
			tree = new OptionsControlTreeView();
			tree.Dock = DockStyle.Fill;
			Controls.Add(tree);
		}

		public void OnAfterCreated(DTE DTEObject)
		{
			mConfig = new XmlConfigurator.XmlConfig(Connect.AddInCompany, Connect.AddInProductName, Connect.AddInBaseConfigName);
			tree.Nodes.Clear();
			tree.Nodes.Add(CreateNode(mConfig.Document.DocumentElement, ".//"));
			tree.ExpandAll();
		}

		/// <summary>
		/// A node for the element: its children below it, or "Name = Value" for a value.
		/// </summary>
		private TreeNode CreateNode(XmlElement element, string path)
		{
			path += element.Name;
			if (element.SelectSingleNode("*") == null)
			{
				mOriginalValues[path] = element.InnerText.Trim();
				return new TreeNode(element.Name + " = " + element.InnerText.Trim());
			}

			TreeNode node = new TreeNode(element.Name);
			foreach (XmlNode child in element.ChildNodes)
				if (child is XmlElement)
					node.Nodes.Add(CreateNode((XmlElement) child, path + "/"));
			return node;
		}

		public void GetProperties(ref object PropertiesObject)
		{
			PropertiesObject = null;
		}

		public void OnOK()
		{
			mConfig.Save();
		}

		public void OnCancel()
		{
			foreach (DictionaryEntry value in mOriginalValues)
				mConfig.SetValueAt((string) value.Key, value.Value);
		}

		public void OnHelp()
		{
		}
	}
}
