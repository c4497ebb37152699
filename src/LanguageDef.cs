/*
 * Holds one language's interface texts and moves them to and from a fourteen-line text file. The
 * first line is a code page number and each later line is one text, in an order that the fill and
 * save methods share.
 */
using System;

namespace Lector
{
	internal class LanguageDef
	{
		/// <summary>
		/// Only dir is set here; every text stays null and codepage stays 0 until a FillFromFile
		/// call.
		/// </summary>
		internal LanguageDef(string inDir) {dir = inDir;}

		internal string dir;
		internal string name;
		internal string findButtonText;
		internal string showLogText;
		internal string hideLogText;
		internal string stopButtonText;
		internal string curOperText;
		internal string operProgrText;
		internal string overProgrText;
		internal string statusReady;
		internal string statusDownloading;
		internal string statusAnalyzingPage;
		internal string statusFormattingOutput;
		internal string showTrashText;
		internal int codepage;

		internal void FillFromFile(string fn)
		{

			System.IO.StreamReader sr = new System.IO.StreamReader(fn);

			// The first line holds only digits, so it is read with the reader's default decoding
			// before the real encoding is known.
			string firstLine = sr.ReadLine();

			sr.Close();
			codepage = Convert.ToInt32(firstLine);
			sr = new System.IO.StreamReader(fn, System.Text.Encoding.GetEncoding(codepage));

			// The second reader starts at the top again, so the code page line is skipped before
			// the texts are read.
			sr.ReadLine();
			// If the file has fewer lines, ReadLine returns null and the remaining texts become
			// null.
			name = sr.ReadLine();
			findButtonText = sr.ReadLine();
			showLogText = sr.ReadLine();
			hideLogText = sr.ReadLine();
			stopButtonText = sr.ReadLine();
			curOperText = sr.ReadLine();
			operProgrText = sr.ReadLine();
			overProgrText = sr.ReadLine();
			statusReady = sr.ReadLine();
			statusDownloading = sr.ReadLine();
			statusAnalyzingPage = sr.ReadLine();
			statusFormattingOutput = sr.ReadLine();
			showTrashText = sr.ReadLine();

			sr.Close();
		}

		internal void FillFromFile()
		{
			// Same reading as the overload above, but the path is language.def inside dir.
			System.IO.StreamReader sr = new System.IO.StreamReader(dir + "\\language.def");

			string firstLine = sr.ReadLine();
			sr.Close();
			codepage = Convert.ToInt32(firstLine);
			sr = new System.IO.StreamReader(dir + "\\language.def", System.Text.Encoding.GetEncoding(codepage));

			sr.ReadLine();
			name = sr.ReadLine();
			findButtonText = sr.ReadLine();
			showLogText = sr.ReadLine();
			hideLogText = sr.ReadLine();
			stopButtonText = sr.ReadLine();
			curOperText = sr.ReadLine();
			operProgrText = sr.ReadLine();
			overProgrText = sr.ReadLine();
			statusReady = sr.ReadLine();
			statusDownloading = sr.ReadLine();
			statusAnalyzingPage = sr.ReadLine();
			statusFormattingOutput = sr.ReadLine();
			showTrashText = sr.ReadLine();

			sr.Close();
		}

		internal void SaveToFile(string fn)
		{
			// Passing false overwrites any existing file, and the texts are encoded with codepage
			// so a later FillFromFile decodes them the same way.
			System.IO.StreamWriter sw = new System.IO.StreamWriter(fn, false, System.Text.Encoding.GetEncoding(codepage));

			// The number goes first and the texts follow in FillFromFile's exact order.
			sw.WriteLine(codepage.ToString() );
			sw.WriteLine(name);
			sw.WriteLine(findButtonText);
			sw.WriteLine(showLogText);
			sw.WriteLine(hideLogText);
			sw.WriteLine(stopButtonText);
			sw.WriteLine(curOperText);
			sw.WriteLine(operProgrText);
			sw.WriteLine(overProgrText);
			sw.WriteLine(statusReady);
			sw.WriteLine(statusDownloading);
			sw.WriteLine(statusAnalyzingPage);
			sw.WriteLine(statusFormattingOutput);
			sw.WriteLine(showTrashText);

			sw.Close();
		}

		internal void SaveToFile()
		{
			System.IO.StreamWriter sw = new System.IO.StreamWriter(dir + "\\language.def", false, System.Text.Encoding.GetEncoding(codepage));

			sw.WriteLine(codepage.ToString() );
			sw.WriteLine(name);
			sw.WriteLine(findButtonText);
			sw.WriteLine(showLogText);
			sw.WriteLine(hideLogText);
			sw.WriteLine(stopButtonText);
			sw.WriteLine(curOperText);
			sw.WriteLine(operProgrText);
			sw.WriteLine(overProgrText);
			sw.WriteLine(statusReady);
			sw.WriteLine(statusDownloading);
			sw.WriteLine(statusAnalyzingPage);
			sw.WriteLine(statusFormattingOutput);
			sw.WriteLine(showTrashText);

			sw.Close();
		}

		public override string ToString() { return name; }
	}
}
