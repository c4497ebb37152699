using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lector.Tests
{
	[CollectionDefinition("Lector")]
	public class LectorCollection : ICollectionFixture<LectorFixture> {}

	/// <summary>
	/// Form1 reads userdata beside the program that runs it, here the test host: this links the shipped
	/// userdata there, and starts the web stand-in with http_proxy pointing at it, as the README does.
	/// </summary>
	public class LectorFixture : IDisposable
	{
		readonly Process stub;

		public LectorFixture()
		{
			string here = AppDomain.CurrentDomain.BaseDirectory;
			string link = Path.Combine(Application.StartupPath, "userdata");
			if (Path.GetFullPath(Path.Combine(here, "userdata")) != Path.GetFullPath(link))
				Process.Start("ln", "-sfn \"" + Path.Combine(here, "userdata") + "\" \"" + link + "\"").WaitForExit();

			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(here, "../../../../stubs/webstub.py") + "\" " + port + " 2000-01-01");
			psi.UseShellExecute = false;
			psi.RedirectStandardError = true;
			stub = Process.Start(psi);
			stub.BeginErrorReadLine();
			for (int i = 0; i < 100; i++)
			{
				try { new TcpClient("127.0.0.1", port).Close(); break; }
				catch (SocketException) { Thread.Sleep(100); }
			}
			Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + port);
		}

		public void Dispose() { stub.Kill(); }

		internal static Form1 NewForm()
		{
			Form1 form = new Form1();
			form.Show();
			return form;
		}

		internal static T Get<T>(Form form, string name) where T : Control { return (T)form.Controls[name]; }

		internal static void Choose(Form1 form, string language)
		{
			ComboBox box = Get<ComboBox>(form, "comboBox1");
			for (int i = 0; i < box.Items.Count; i++)
				if (box.Items[i].ToString() == language) box.SelectedIndex = i;
		}

		/// <summary>
		/// Runs open, which shows a modal box, and closes the box from a timer with its accept button
		/// where it has one. Returns the box's caption, or null when none opened.
		/// </summary>
		internal static string CloseModal(Action open)
		{
			string caption = null;
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form f in Application.OpenForms)
				{
					if (!f.Modal) continue;
					timer.Stop();
					caption = f.Text;
					if (f.AcceptButton != null) f.AcceptButton.PerformClick();
					else f.Close();
					return;
				}
			};
			timer.Start();
			open();
			timer.Dispose();
			return caption;
		}
	}
}
