/*
 * Loads every DLL in the program's folder and refreshes the decoder's plugins, then either decodes
 * a screenshot named on the command line or opens the main window. With arguments, the image is
 * read as TGA and decoded; the code goes to the clipboard on success, the clipboard is cleared
 * otherwise, and a message box reports the result.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Linq;

namespace WarcraftScreenshotReader
{
	static class Program
	{
		private const string UsageText =
@"Usage: WarcraftScreenshotReader [fileName]

Where:
  fileName is the name of the file that contains the screenshot.
";
		private const string DecodeMessage =
@"Your save code is:
{0}

It has been copied to the clipboard.";
		private const string NoCodeMessage =
@"No valid save code was found in the screenshot.

The clipboard has been cleared.";
		internal const string ProgramName = "Warcraft Text Parser";
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			Thread.CurrentThread.Name = "Program";

			// Runs before ReloadPlugins so the assemblies are already loaded when plugins are
			// refreshed.
			LoadPluginAssemblies();

			WarcraftScreenshotDecoder.ReloadPlugins();

			if (args.Length > 0)
			{
				// Rejoins arguments with spaces, so an unquoted path split at a space becomes one
				// path again.
				string fileName = string.Join(" ", args);

				if (!File.Exists(fileName))
				{
					MessageBox.Show(UsageText, ProgramName);
					return;
				}

				TgaImage screenshot;
				try
				{
					screenshot = new TgaImage(fileName);
				}
				catch (Exception e)
				{
					// Any failure reading the image ends the program after showing its message.
					MessageBox.Show(e.Message, ProgramName, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return;
				}

				bool success;
				string saveCode = WarcraftScreenshotDecoder.Decode(screenshot, out success);

				if (success)
				{
					Clipboard.SetText(saveCode);
				}
				else
				{
					Clipboard.Clear();
				}

				MessageBox.Show(success ? string.Format(DecodeMessage, saveCode) : NoCodeMessage, ProgramName);
			}
			else
			{
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new MainForm());
			}
		}

		private static void LoadPluginAssemblies()
		{
			string currentPath = AppDomain.CurrentDomain.BaseDirectory;

			foreach (var assemblyFile in Directory.GetFiles(currentPath, "*.dll"))
			{
				try
				{
					// Files that fail to load are skipped, so one bad DLL does not stop the rest.
					System.Reflection.Assembly.LoadFrom(assemblyFile);
				}
				catch
				{
				}
			}
		}
	}
}
