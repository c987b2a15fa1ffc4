/*
 * Example of ConfigItemsLib: sets one item of the user's settings and reads it back.
 * The registry values ConfigItems reads are set first, as the OS and the installer would: the
 * user's application-data folder, and the install path whose ArxAddInWiz7\settings.xml seeds the
 * user's file.
 */
using System;
using Microsoft.Win32;
using ConfigItemsLib;

namespace ConfigItemsExample
{
	class Example
	{
		static void Main(string[] args)
		{
			// The OS and installer's part
			Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders")
				.SetValue("AppData", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
			Registry.LocalMachine.CreateSubKey("Software\\Autodesk\\ObjectARX Wizards for AutoCAD 2004")
				.SetValue("Path", AppDomain.CurrentDomain.BaseDirectory);

			string sValue = args.Length > 0 ? args[0] : "Hello";

			ConfigItems oSetItems = new ConfigItems();
			oSetItems.SetConfigItem("Autodesk/Tools/Example/Greeting", "Set by the example", sValue);
			oSetItems.SaveConfigXMLFile();

			ConfigItems oGetItems = new ConfigItems();
			Console.WriteLine(oGetItems.ConfigXMLFileName);
			Console.WriteLine("Autodesk/Tools/Example/Greeting = " + oGetItems.GetConfigItem("Autodesk/Tools/Example/Greeting"));
		}
	}
}
