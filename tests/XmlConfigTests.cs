/*
 * XmlConfig, the typed settings store of ArxAddInWiz7: the user's file is made from the shipped
 * settings.xml, values come back as the types the file gives, and instances share one document.
 */
using System;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using XmlConfigurator;
using Xunit;

namespace Tests
{
	[Collection("Settings")]
	public class XmlConfigTests
	{
		private const string sItems = ".//Autodesk/Wizards/ObjectARX/";
		private readonly string sAppData;

		public XmlConfigTests()
		{
			sAppData = Path.Combine(Path.GetTempPath(), "XmlConfigTests", Guid.NewGuid().ToString("N"));
			Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders")
				.SetValue("AppData", sAppData);
		}

		[Fact]
		public void ValuesAreTypedAndSharedByInstances()
		{
			XmlConfig oConfig = new XmlConfig("Co", "Prod", "settings");
			string sFile = Path.Combine(sAppData, "Co", "Prod", "settings.xml");
			Assert.True(File.Exists(sFile));

			Assert.Equal(true, oConfig.ValueAt(sItems + "FirstTime"));
			Assert.Equal(30, oConfig.ValueAt(sItems + "LiveUpdate/Frequency"));
			Assert.Equal(new DateTime(2005, 1, 1), oConfig.ValueAt(sItems + "LiveUpdate/LastDate"));
			Assert.Equal("On", oConfig.ValueAt(sItems + "LiveUpdate/Active"));

			oConfig.SetValueAt(sItems + "FirstTime", false);
			oConfig.SetValueAt(sItems + "LiveUpdate/LastTry", "12/18/2026");
			XmlConfig oOther = new XmlConfig("Co", "Prod", "settings");
			Assert.Equal(false, oOther.ValueAt(sItems + "FirstTime"));
			Assert.Equal(new DateTime(2026, 12, 18), oOther.ValueAt(sItems + "LiveUpdate/LastTry"));

			oOther.Save();
			XmlDocument oDoc = new XmlDocument();
			oDoc.Load(sFile);
			Assert.Equal("False", oDoc.SelectSingleNode(sItems + "FirstTime").InnerText);
			Assert.Equal("12/18/2026", oDoc.SelectSingleNode(sItems + "LiveUpdate/LastTry").InnerText);
		}

		[Fact]
		public void AnExistingUserFileIsKept()
		{
			string sFolder = Path.Combine(sAppData, "Co", "Prod");
			Directory.CreateDirectory(sFolder);
			File.WriteAllText(Path.Combine(sFolder, "kept.xml"),
				"<Autodesk><Wizards><ObjectARX><GenerateAcadRx type=\"bool\">True</GenerateAcadRx></ObjectARX></Wizards></Autodesk>");

			Assert.Equal(true, new XmlConfig("Co", "Prod", "kept").ValueAt(sItems + "GenerateAcadRx"));
		}
	}
}
