/*
 * ConfigItems reads, creates, sets, converts and saves settings items. Each test gets its
 * own user folder and install folder, set in the registry as the OS and the installer would.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using Microsoft.Win32;
using ConfigItemsLib;
using Xunit;

namespace Tests
{
	[Collection("Settings")]
	public class ConfigItemsTests
	{
		private readonly string sUserFile;

		public ConfigItemsTests()
		{
			string sRoot = Path.Combine(Path.GetTempPath(), "ConfigItemsTests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(sRoot, "ArxAddInWiz7"));
			File.WriteAllText(Path.Combine(sRoot, "ArxAddInWiz7", "settings.xml"),
				"<Autodesk><Tools><Installed description=\"seed\">yes</Installed></Tools></Autodesk>");
			Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders")
				.SetValue("AppData", sRoot);
			Registry.LocalMachine.CreateSubKey("Software\\Autodesk\\ObjectARX Wizards for AutoCAD 2004")
				.SetValue("Path", sRoot + "/");
			sUserFile = Path.Combine(sRoot, "Autodesk", "Tools", "settings.xml");

			// The document is shared by all instances: start each test from the file
			Ide.DropSettingsDocument();
		}

		private XmlNode FileNode(string sXPath)
		{
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(sUserFile);
			return oDoc.SelectSingleNode(sXPath);
		}

		[Fact]
		public void FirstUseSeedsTheUserFileFromTheInstall()
		{
			ConfigItems oItems = new ConfigItems();

			Assert.True(File.Exists(sUserFile));
			Assert.Equal("yes", oItems.GetConfigItem("Autodesk/Tools/Installed"));
			Assert.Equal("seed", oItems.ConfigItemDescription);
		}

		[Fact]
		public void MissingItemIsCreatedWithItsDefault()
		{
			ConfigItems oItems = new ConfigItems();

			Assert.Equal("7", oItems.GetConfigItem("Autodesk\\Tools\\Sub\\Count", "A count", "7"));
			Assert.Equal("Count", oItems.ConfigItemName);
			XmlNode oNode = oItems.ConfigXMLDocument.SelectSingleNode("Autodesk/Tools/Sub/Count");
			Assert.Equal("7", oNode.InnerText);
			Assert.Equal("A count", oNode.Attributes["description"].Value);
			// An existing item keeps its value whatever default is asked
			Assert.Equal("yes", new ConfigItems().GetConfigItem("Autodesk/Tools/Installed", "seed", "no"));
		}

		[Fact]
		public void SetValueIsReadBackAndSaved()
		{
			ConfigItems oItems = new ConfigItems();
			oItems.SetConfigItem("Autodesk/Tools/Installed", "changed", "again");
			Assert.Equal("again", new ConfigItems().GetConfigItem("Autodesk/Tools/Installed", "changed", ""));

			// A read caches the item; setting ConfigItemValue writes through and is read back
			oItems.GetConfigItem("Autodesk/Tools/Name", "A name", "first");
			oItems.ConfigItemValue = "second";
			Assert.Equal("second", oItems.GetConfigItem("Autodesk/Tools/Name", "A name", "first"));

			Assert.Equal("yes", FileNode("Autodesk/Tools/Installed").InnerText);
			oItems.SaveConfigXMLFile();
			Assert.Equal("again", FileNode("Autodesk/Tools/Installed").InnerText);
			Assert.Equal("changed", FileNode("Autodesk/Tools/Installed").Attributes["description"].Value);
			Assert.Equal("second", FileNode("Autodesk/Tools/Name").InnerText);
		}

		[Fact]
		public void ValuesConvertAndEmptyGivesZero()
		{
			ConfigItems oItems = new ConfigItems();

			oItems.GetConfigItem("Autodesk/Tools/Value", "", "True");
			Assert.True(oItems);
			oItems.ConfigItemValue = "42";
			Assert.Equal(42, (int)oItems);
			Assert.Equal(42L, (long)oItems);
			Assert.Equal((ushort)42, (ushort)oItems);
			Assert.Equal(42.0, (double)oItems);
			oItems.ConfigItemValue = "x";
			Assert.Equal('x', (char)oItems);
			Assert.Throws<FormatException>(() => (int)oItems);

			oItems.ConfigItemValue = "";
			Assert.False(oItems);
			Assert.Equal(0, (int)oItems);
			Assert.Equal(0m, (decimal)oItems);
			Assert.Equal('\0', (char)oItems);
		}

		[Fact]
		public void InstancesKeepTheirOwnItemsOnOneDocument()
		{
			ConfigItems oFlag = new ConfigItems("Autodesk/Tools/Flag", "A flag", "True");
			ConfigItems oCount = new ConfigItems("Autodesk/Tools/Count", "A count", "7");
			Assert.Equal("Autodesk/Tools/Flag", oFlag.ConfigXMLXPath);
			Assert.True(oFlag);
			Assert.Equal(7, (int)oCount);

			// Setting another item leaves the current one
			oFlag.SetConfigItem("Autodesk/Tools/Count", "A count", "8");
			Assert.True(oFlag);
			Assert.Equal(8, (int)new ConfigItems("Autodesk/Tools/Count"));

			// A collected instance does not save the document the live ones change
			Collected();
			GC.Collect();
			GC.WaitForPendingFinalizers();
			Assert.Null(FileNode("Autodesk/Tools/Count"));
			GC.KeepAlive(oFlag);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void Collected()
		{
			new ConfigItems().GetConfigItem("Autodesk/Tools/Installed");
		}

		[Fact]
		public void FileThatCannotBeLoadedIsKeptAndAMissingOneWrittenAnew()
		{
			ConfigItems oItems = new ConfigItems();
			string sBroken = "<Autodesk><Tools><Installed description=\"seed\">yes & no</Installed></Tools></Autodesk>";
			File.WriteAllText(sUserFile, sBroken);
			Assert.Throws<XmlException>(() => oItems.GetConfigItem("Autodesk/Tools/Fresh", "New item", "dflt"));
			Assert.Equal(sBroken, File.ReadAllText(sUserFile));

			// Neither the user's file nor the wizard install: a read writes the file
			File.Delete(sUserFile);
			Registry.LocalMachine.DeleteSubKeyTree("Software\\Autodesk\\ObjectARX Wizards for AutoCAD 2004");
			oItems = new ConfigItems();
			// A path the file cannot be written with is an error
			Assert.ThrowsAny<SystemException>(() => oItems.GetConfigItem("/Autodesk/Tools/Fresh", "New item", "dflt"));

			File.Delete(sUserFile);
			Assert.Equal("dflt", new ConfigItems().GetConfigItem("Autodesk/Tools/Fresh", "New item", "dflt"));
			Assert.Equal("dflt", FileNode("Autodesk/Tools/Fresh").InnerText);
			Assert.Null(FileNode("Autodesk/Tools/Installed"));
			Assert.Equal("dflt", new ConfigItems().GetConfigItem("Autodesk/Tools/Fresh", "New item", ""));
		}
	}
}
