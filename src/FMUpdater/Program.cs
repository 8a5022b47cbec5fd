using System;
using System.Windows.Forms;
using System.Reflection;
using Jalterex.Logging;

namespace FMUpdater
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			// Logging is configured before MainForm, whose constructor and fields obtain loggers.
			LogManager.Configure(Assembly.GetExecutingAssembly());

			Application.Run(new MainForm());
		}
	}
}
