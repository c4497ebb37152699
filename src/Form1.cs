/*
 * Searches a set of configured web sources for a word and builds an HTML report from what they say
 * about it. Settings are loaded per language from subfolders of userdata, and the Find button runs
 * RunSearch on a worker thread while the UI thread polls, repaints the progress bars and honours
 * Stop. For each checked place, the worker downloads a results page either directly or through the
 * embedded WebBrowser, and follows matched links when the place calls for it. It then makes the
 * links absolute, cuts out meaning fragments with templates and classifies them as report entries.
 * MakeResult cleans the entries, groups them by source and fills the language's report.html
 * template into result.html. The worker and UI share plain fields (statusText, progress,
 * opProgress, thread_pageBody and the sip_* arrays), and the worker reaches controls only through
 * Invoke wrappers.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.Reflection;



namespace Lector
{
	/// <summary>
	/// Summary description for Form1.
	/// </summary>
	public class Form1 : Form
	{
		private TextBox textBox1;
		private Button button1;
		private TextBox textBox2;
		private ComboBox comboBox1;
		private Label label1;
		private CheckedListBox checkedListBox1;
		private Label label2;
		private Label status_lbl;
		private Label label3;
		private Label label4;
		private Panel panel1;
		private Panel panel2;
		private Button button2;
		private Button button3;
		private CheckBox checkBox1;

		/// <summary>
		/// Status caption that the worker sets and RefreshStatus copies into status_lbl on the UI
		/// thread.
		/// </summary>
		internal string statusText;
		/// <summary>
		/// Overall progress in percent, drawn by panel2_Paint; RunSearch gives 90 points to the
		/// places and the last 10 to building the report.
		/// </summary>
		internal double progress;
		/// <summary>
		/// opProgress is the current operation's percent, drawn by panel1_Paint; opProgrStart and
		/// opProgrStep map WebBrowser load progress into a slice of it, see
		/// webBrowser1_ProgressChanged.
		/// </summary>
		internal double opProgress, opProgrStep, opProgrStart;
		/// <summary>
		/// Copy of the selected language index that the worker thread uses instead of reading
		/// comboBox1.
		/// </summary>
		internal int curLanguage;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private WebBrowser webBrowser1;
		/// <summary>
		/// Start of the current run, used for the elapsed time printed in the report.
		/// </summary>
		internal DateTime timeStart;
		internal LanguageDef[] languages;
		/// <summary>
		/// Folder holding one subfolder per language, built from the startup path.
		/// </summary>
		internal string userdataPath;
		/// <summary>
		/// Search places for the current language, in the same order as the items of
		/// checkedListBox1.
		/// </summary>
		internal SearchPlaces places;
		/// <summary>
		/// Collected fragments: MergeText fills it, ReAnalyzeEntry classifies the entries and
		/// ConsolidateReport rebuilds them per source.
		/// </summary>
		internal ReportEntries report;
		/// <summary>
		/// textTempl classifies report entries in GetTextType; meanTempl cuts meaning fragments out
		/// of pages in GetMeaningPart.
		/// </summary>
		internal TextTemplates textTempl, meanTempl;

		/// <summary>
		/// Lowercased search word taken from textBox1 by GetWord at the start of each run;
		/// queryRegex matches it literally, ignoring case.
		/// </summary>
		internal string query;
		internal Regex queryRegex;
		/// <summary>
		/// True while the form is expanded to show the log text box.
		/// </summary>
		private bool showLogState;

		/// <summary>
		/// Set by the Stop button and polled by button1_Click and GetPage; it is cleared again once
		/// the run ends.
		/// </summary>
		private bool cancelFlag;

		/// <summary>
		/// Per-link work slots for the current place: thread i has the Name i, downloads
		/// sip_urls[i] and stores the result in sip_pages[i].
		/// </summary>
		internal Thread [] sip_threads;
		internal string [] sip_urls, sip_pages;
		/// <summary>
		/// Page HTML handed from webBrowser1 events to the waiting worker; an empty string means
		/// the worker is still waiting.
		/// </summary>
		internal string thread_pageBody;
		private PictureBox pictureBox1;
		private ContextMenuStrip contextMenuStrip1;
		private ToolStripMenuItem aboutToolStripMenuItem;
		private ToolStripMenuItem checkForUpdatesToolStripMenuItem;

		/// <summary>
		/// Set just before a programmatic navigation and cleared when the browser reports
		/// Navigated.
		/// </summary>
		private bool userNavigated;

		public Form1()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			statusText = "Ready";
			progress = 0.0;
			userdataPath = Application.StartupPath + @"\userdata\";
			places = new SearchPlaces();
			report = new ReportEntries();
			textTempl = new TextTemplates();
			meanTempl = new TextTemplates();
			showLogState = false;
			cancelFlag = false;

			Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.BelowNormal;
			Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;

			// Must come last: setting comboBox1.SelectedIndex inside it raises
			// SelectedIndexChanged, which reads languages, places and the templates created above.
			LoadLanguages();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.textBox2 = new System.Windows.Forms.TextBox();
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.checkedListBox1 = new System.Windows.Forms.CheckedListBox();
			this.label2 = new System.Windows.Forms.Label();
			this.status_lbl = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.panel1 = new System.Windows.Forms.Panel();
			this.panel2 = new System.Windows.Forms.Panel();
			this.button2 = new System.Windows.Forms.Button();
			this.button3 = new System.Windows.Forms.Button();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
			this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.checkForUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.contextMenuStrip1.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBox1
			// 
			this.textBox1.Location = new System.Drawing.Point(104, 171);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(192, 20);
			this.textBox1.TabIndex = 14;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(16, 171);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 13;
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// textBox2
			// 
			this.textBox2.Location = new System.Drawing.Point(8, 304);
			this.textBox2.Multiline = true;
			this.textBox2.Name = "textBox2";
			this.textBox2.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.textBox2.Size = new System.Drawing.Size(360, 272);
			this.textBox2.TabIndex = 12;
			// 
			// comboBox1
			// 
			this.comboBox1.Location = new System.Drawing.Point(147, 6);
			this.comboBox1.Name = "comboBox1";
			this.comboBox1.Size = new System.Drawing.Size(221, 21);
			this.comboBox1.TabIndex = 11;
			this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(69, 9);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(72, 16);
			this.label1.TabIndex = 10;
			this.label1.Text = "Language:";
			// 
			// checkedListBox1
			// 
			this.checkedListBox1.CheckOnClick = true;
			this.checkedListBox1.Location = new System.Drawing.Point(8, 51);
			this.checkedListBox1.Name = "checkedListBox1";
			this.checkedListBox1.Size = new System.Drawing.Size(360, 94);
			this.checkedListBox1.TabIndex = 9;
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(8, 200);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(120, 16);
			this.label2.TabIndex = 8;
			this.label2.Text = "Current";
			// 
			// status_lbl
			// 
			this.status_lbl.Location = new System.Drawing.Point(144, 200);
			this.status_lbl.Name = "status_lbl";
			this.status_lbl.Size = new System.Drawing.Size(224, 16);
			this.status_lbl.TabIndex = 7;
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(8, 224);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(120, 16);
			this.label3.TabIndex = 6;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(8, 248);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(120, 16);
			this.label4.TabIndex = 5;
			// 
			// panel1
			// 
			this.panel1.Location = new System.Drawing.Point(144, 224);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(224, 16);
			this.panel1.TabIndex = 4;
			this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
			// 
			// panel2
			// 
			this.panel2.Location = new System.Drawing.Point(144, 248);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(224, 16);
			this.panel2.TabIndex = 3;
			this.panel2.Paint += new System.Windows.Forms.PaintEventHandler(this.panel2_Paint);
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(104, 272);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(160, 24);
			this.button2.TabIndex = 2;
			this.button2.Text = "Show log";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// button3
			// 
			this.button3.Enabled = false;
			this.button3.Location = new System.Drawing.Point(304, 171);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(75, 23);
			this.button3.TabIndex = 1;
			this.button3.Text = "Stop";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// checkBox1
			// 
			this.checkBox1.Location = new System.Drawing.Point(16, 148);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(240, 16);
			this.checkBox1.TabIndex = 0;
			this.checkBox1.Text = "Show trash";
			// 
			// webBrowser1
			// 
			this.webBrowser1.IsWebBrowserContextMenuEnabled = false;
			this.webBrowser1.Location = new System.Drawing.Point(21, 54);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.ScriptErrorsSuppressed = true;
			this.webBrowser1.Size = new System.Drawing.Size(70, 43);
			this.webBrowser1.TabIndex = 15;
			this.webBrowser1.WebBrowserShortcutsEnabled = false;
			this.webBrowser1.Navigated += new System.Windows.Forms.WebBrowserNavigatedEventHandler(this.webBrowser1_Navigated);
			this.webBrowser1.ProgressChanged += new System.Windows.Forms.WebBrowserProgressChangedEventHandler(this.webBrowser1_ProgressChanged);
			this.webBrowser1.Navigating += new System.Windows.Forms.WebBrowserNavigatingEventHandler(this.webBrowser1_Navigating);
			this.webBrowser1.NewWindow += new System.ComponentModel.CancelEventHandler(this.webBrowser1_NewWindow);
			this.webBrowser1.DocumentCompleted += new System.Windows.Forms.WebBrowserDocumentCompletedEventHandler(this.webBrowser1_DocumentCompleted);
			// 
			// pictureBox1
			// 
			this.pictureBox1.ContextMenuStrip = this.contextMenuStrip1;
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(8, 1);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(48, 48);
			this.pictureBox1.TabIndex = 16;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseUp);
			// 
			// contextMenuStrip1
			// 
			this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem,
            this.checkForUpdatesToolStripMenuItem});
			this.contextMenuStrip1.Name = "contextMenuStrip1";
			this.contextMenuStrip1.Size = new System.Drawing.Size(174, 70);
			// 
			// aboutToolStripMenuItem
			// 
			this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
			this.aboutToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
			this.aboutToolStripMenuItem.Text = "About...";
			this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
			// 
			// checkForUpdatesToolStripMenuItem
			// 
			this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
			this.checkForUpdatesToolStripMenuItem.Size = new System.Drawing.Size(173, 22);
			this.checkForUpdatesToolStripMenuItem.Text = "Check for updates";
			this.checkForUpdatesToolStripMenuItem.Click += new System.EventHandler(this.checkForUpdatesToolStripMenuItem_Click);
			// 
			// Form1
			// 
			this.AcceptButton = this.button1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(384, 303);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.checkBox1);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.status_lbl);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.checkedListBox1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.comboBox1);
			this.Controls.Add(this.textBox2);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.webBrowser1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "Form1";
			this.Text = "Lector";
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.contextMenuStrip1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.Run(new Form1());
		}

		delegate void NavigateCallback(string url);
		/// <summary>
		/// Moves navigation onto the UI thread because the worker calls it; Invoke blocks until the
		/// call runs, which needs the UI thread to be pumping messages as button1_Click does.
		/// </summary>
		private void Navigate(string url)
		{
			if (this.webBrowser1.InvokeRequired)
			{
				NavigateCallback d = new NavigateCallback(Navigate);
				this.Invoke(d, new object [] { url });
			}
			else
			{
				// Flagged before navigating so this navigation can be told apart;
				// webBrowser1_Navigated clears it.
				userNavigated = true;
				this.webBrowser1.Navigate(url);
			}
		}

		delegate bool GetItemCheckedCallback(int i);
		/// <summary>
		/// Reads a place's check state from the worker by invoking onto the UI thread; the item
		/// index matches the index in places because LoadUserData fills the list from places in
		/// order.
		/// </summary>
		private bool GetItemChecked(int i)
		{
			if (this.checkedListBox1.InvokeRequired)
			{
				GetItemCheckedCallback d = new GetItemCheckedCallback(GetItemChecked);
				return ((bool)this.Invoke(d, new object [] { i}));
			}
			else
			{
				return this.checkedListBox1.GetItemChecked(i);
			}
		}
		delegate void AddTextCallback(string text);
		/// <summary>
		/// Appends to the log box from any thread.
		/// </summary>
		private void AddText(string text)
		{
			if (this.textBox2.InvokeRequired)
			{
				AddTextCallback d = new AddTextCallback(AddText);
				this.Invoke(d, new object [] { text});
			}
			else
			{
				this.textBox2.Text += text;
			}
		}
		delegate void RemoveTextCallback(int idx, int count);
		/// <summary>
		/// Removes count characters at idx from the log box; MergeText uses it to overwrite its
		/// running counter.
		/// </summary>
		private void RemoveText(int idx, int count)
		{
			if (this.textBox2.InvokeRequired)
			{
				RemoveTextCallback d = new RemoveTextCallback(RemoveText);
				this.Invoke(d, new object [] { idx, count});
			}
			else
			{
				this.textBox2.Text = this.textBox2.Text.Remove(idx, count);
			}
		}
		delegate string GetText1Callback();
		/// <summary>
		/// Returns the text of textBox1 from any thread; GetWord, MakeResult and
		/// webBrowser1_Navigating read the word through it.
		/// </summary>
		private string GetText1()
		{
			if (this.textBox1.InvokeRequired)
			{
				GetText1Callback d = new GetText1Callback(GetText1);
				return ((string)this.Invoke(d, null));
			}
			else
			{
				return this.textBox1.Text;
			}
		}
		
		/// <summary>
		/// Same marshalling for the log box, reusing GetText1Callback because the signature
		/// matches.
		/// </summary>
		private string GetText2()
		{
			if (this.textBox2.InvokeRequired)
			{
				GetText1Callback d = new GetText1Callback(GetText2);
				return ((string)this.Invoke(d, null));
			}
			else
			{
				return this.textBox2.Text;
			}
		}
		
		/// <summary>
		/// Runs a search without freezing the form: the search goes to a worker thread and this
		/// handler loops until that thread ends.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
		{
			DisableAll();
			textBox2.Text = "";

			Thread runThread = new Thread(new ThreadStart(this.RunSearch));
			runThread.Priority = ThreadPriority.BelowNormal;
			runThread.Start();

			// Join(100) plus DoEvents keeps the message loop alive, which the worker's Invoke
			// calls (GetItemChecked, AddText, Navigate, GoBack) depend on; a plain blocking Join
			// would leave them waiting for good. Each tick also repaints the status and progress
			// bars.
			while (!runThread.Join(100))
			{
				Application.DoEvents();
				RefreshStatus();

				// Stop aborts the worker and waits for it; the loop then ends because the next
				// Join succeeds.
				if (cancelFlag)
				{
					runThread.Abort();
					runThread.Join();
					cancelFlag = false;

					statusText = languages[comboBox1.SelectedIndex].statusReady;
					progress = 0.0;
					opProgress = 0.0;
					RefreshStatus();
				}
			}
			// Both normal completion and Stop reach this point, so the status and bars are reset
			// and the controls re-enabled either way.
			cancelFlag = false;

			statusText = languages[comboBox1.SelectedIndex].statusReady;
			progress = 0.0;
			opProgress = 0.0;
			RefreshStatus();

			EnableAll();
		}

		/// <summary>
		/// Relabels every control from the chosen language and loads that language's places and
		/// templates; LoadLanguages triggers this once at startup.
		/// </summary>
		private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			button1.Text = languages[comboBox1.SelectedIndex].findButtonText;
			if (showLogState)
				button2.Text = languages[comboBox1.SelectedIndex].hideLogText;
			else
				button2.Text = languages[comboBox1.SelectedIndex].showLogText;
			button3.Text = languages[comboBox1.SelectedIndex].stopButtonText;
			label2.Text = languages[comboBox1.SelectedIndex].curOperText;
			label3.Text = languages[comboBox1.SelectedIndex].operProgrText;
			label4.Text = languages[comboBox1.SelectedIndex].overProgrText;
			statusText = languages[comboBox1.SelectedIndex].statusReady;
			checkBox1.Text = languages[comboBox1.SelectedIndex].showTrashText;

			curLanguage = comboBox1.SelectedIndex;
			RefreshStatus();
			
			LoadUserData();
		}

		/// <summary>
		/// Toggles the log: a height of 330 hides textBox2, which starts at y=304, and 616 reveals
		/// its full 272-pixel height.
		/// </summary>
		private void button2_Click(object sender, EventArgs e)
		{
			if (showLogState)
			{
				showLogState = false;
				this.Height = 330;
				button2.Text = languages[comboBox1.SelectedIndex].showLogText;
			}
			else
			{
				showLogState = true;
				this.Height = 616;
				button2.Text = languages[comboBox1.SelectedIndex].hideLogText;
			}
		}

		private void panel1_Paint(object sender, PaintEventArgs e)
		{
			// Fill width is proportional to opProgress: at 50, the 224-pixel panel gets a
			// 112-pixel bar.
			e.Graphics.FillRectangle(SystemBrushes.Highlight, 0, 0, (int)(panel1.Width * (opProgress / 100.0)), panel1.Height);
		}

		private void panel2_Paint(object sender, PaintEventArgs e)
		{
			e.Graphics.FillRectangle(SystemBrushes.Highlight, 0, 0, (int)(panel2.Width * (progress / 100.0)), panel2.Height);
		}

		private void button3_Click(object sender, EventArgs e)
		{
			// Only sets the flag; the polling loops in button1_Click and GetPage act on it.
			cancelFlag = true;
		}

		/// <summary>
		/// Worker-thread body of a search: prepares the word and text templates, searches each
		/// checked place, then writes and opens the report.
		/// </summary>
		internal void RunSearch()
		{
			File.Delete(userdataPath + "result.html");
			report.Clear();

			statusText = languages[curLanguage].statusDownloading;
			timeStart = DateTime.Now;
			
			int error = 0;

			GetWord();
			// Each text template's $word$ becomes the escaped query with escaped spaces turned
			// into \s, so a space matches any whitespace; two words separated by a space become
			// word1\sword2. The escaping matters because IgnorePatternWhitespace would otherwise
			// drop literal spaces from the pattern.
			for (int i = 0; i < textTempl.Count; i++)
				textTempl[i].templ = new Regex(textTempl[i].pattern.Replace("$word$", Regex.Escape(query).Replace(@"\ ", @"\s")), RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Singleline);
			// Places share 90 percent of the overall bar: with 3 places each gets 30, and Math.Max
			// keeps an empty list from dividing by zero.
			double progstep = 90.0 / Math.Max(places.Count, 1);

			for (int i = 0; i < places.Count; ++i)
			{
				if (GetItemChecked(i))
				{
					opProgress = 0.0;
					error = RunSearchInPlace(places[i]);
					// A non-zero result goes to Error, and a fatal answer (-1) ends the run
					// without building a report.
					if (error != 0) 
					{
						error = Error(2, error);
						if (error == -1) return;
					}
					// Progress is set from the place index, so unchecked places are covered once a
					// later checked place finishes.
					progress = progstep * (i + 1);
				}
			}
			progress = 90.0;

			// Report generation covers the last 10 percent.
			MakeResult();
			progress = 100.0;

			statusText = languages[curLanguage].statusReady;
			// Opens the generated result.html from the language folder with the shell's default
			// handler.
			Process.Start(languages[curLanguage].dir + @"\result.html");
			progress = 0.0;
			timeStart = DateTime.MinValue;
		}

		private void GetWord()
		{
			
			// Runs before the templates are built in RunSearch, because they embed query.
			query = GetText1();
			query = query.ToLower();
			queryRegex = new Regex(Regex.Escape(query), RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		internal int RunSearchInPlace(SearchPlace plc)
		{
			// Searches one place: $word$ in its url is replaced by the escaped query, and its
			// answer regex is run over the downloaded page. Type 1 uses the matches as the answer
			// itself; type 2 follows group 1 of each match as a link; type 3 does the same but
			// keeps only links outside the place's own domain. engineType 0 fetches links in
			// parallel over HTTP, and engineType 1 loads them one by one in the WebBrowser.
			AddText("Searching in " + plc.baseurl + "\r\n");
			opProgress = 0;
			// Start 0 and step 10 give the browser load of the results page the 0 to 10 slice of
			// the operation bar.
			opProgrStart = 0;
			opProgrStep = 10;

			string pageUrl = plc.url.Replace("$word$", Uri.EscapeDataString(query));
			string pageBody = GetPage(pageUrl, plc.engineType);
			AddText("Page downloaded\r\n");

			MatchCollection refMatch = plc.answer.Matches(pageBody);
			opProgress = 10;

			if (plc.type == 1)
			{
				AddText(String.Format("Found {0} matches\r\n", refMatch.Count));
				string pageAnswer = "";
				for (int i = 0; i < refMatch.Count; i++) pageAnswer += refMatch[i].Value;
				// pageRoot is the results URL up to and including its last slash, used to resolve
				// relative links.
				string pageRoot = pageUrl.Substring(0, pageUrl.LastIndexOf('/') + 1);
				pageAnswer = CorrectPageAnswer(pageAnswer, pageUrl, plc.baseurl, pageRoot);

				GetMeaningPart(pageAnswer, plc.type, plc.baseurl);

			}
			else if (plc.type == 2)
			{
				// At most maxrefs links are followed.
				int count = Math.Min(refMatch.Count, plc.maxrefs);
				AddText(String.Format("Found {0} matches (links)....using {1}\r\n", refMatch.Count, count));
				if (count == 0) return 0;

				if (plc.engineType == 0)
				{
					// this engines support multithreading
					sip_urls = new string[count];
					sip_threads = new Thread[count];
					sip_pages = new string[count];
					
					for (int i = 0; i < count; i++)
					{
						sip_urls[i] = refMatch[i].Groups[1].Value;
						if (sip_urls[i].IndexOf("http://") != 0)
						{
							if (sip_urls[i][0] == '/')
								sip_urls[i] = plc.baseurl + sip_urls[i];
							else
								sip_urls[i] = plc.url.Substring(0, plc.url.LastIndexOf('/') + 1) + sip_urls[i];
						}
						sip_threads[i] = new Thread(new ThreadStart(this.GetPageThread));
						// The thread name carries the slot index that GetPageThread parses back.
						sip_threads[i].Name = i.ToString();
					}
					
					for (int i = 0; i < count; i++)
					{
						sip_threads[i].Start();
					}
					
					bool isFinish = false;
					int waiting = 0;
					// Polls every 100 ms until each slot holds a page; ActualGetPage returns an
					// empty string rather than null when it fails, so a failed link still ends the
					// wait.
					while (!isFinish)
					{
						waiting = count;
						isFinish = true;
						for (int i = 0; i < sip_pages.Length; i++) 
						{
							if (sip_pages[i] == null) 
							{
								isFinish = false;
								waiting--;
							}
						}
						
						opProgress = ((double)waiting / Math.Max(count, waiting)) * 100;

						Thread.Sleep(100);
					}

					// Pages are analysed in link order after all downloads finish, so the report
					// entries keep that order.
					for (int i = 0; i < count; i++)
					{
						sip_threads[i].Join();
						RunSearchInPage(sip_pages[i], sip_urls[i], plc);
					}
				}
				else if (plc.engineType == 1)
				{
					// this engines not support multithreading
					// and waste a lot of memory

					sip_urls = new string[count];
					sip_pages = new string[count];

					for (int i = 0; i < count; i++)
					{
						sip_urls[i] = refMatch[i].Groups[1].Value;
						// Links starting with javascript are left unresolved.
						if (sip_urls[i].ToLower().IndexOf("http://") != 0 && sip_urls[i].ToLower().IndexOf("javascript") != 0)
						{
							if (sip_urls[i][0] == '/')
								sip_urls[i] = plc.baseurl + sip_urls[i];
							else
								sip_urls[i] = plc.url.Substring(0, plc.url.LastIndexOf('/') + 1) + sip_urls[i];
						}
					}

					// Each link gets 90/count points of the operation bar after the first 10: with
					// 3 links that is 30 each, and opProgrStart moves forward after every page so
					// browser progress fills the next slice.
					opProgrStep = 90.0 / count;
					opProgrStart = 10;
					for (int i = 0; i < count; i++)
					{
						sip_pages[i] = GetPage(sip_urls[i], 1);
						// Going back after each page returns the browser to the results page;
						// GoBack waits for that load so its completion is not taken for the next
						// link's page.
						GoBack();
						opProgress = ((double)i / Math.Max(count, i)) * 90 + 10;
						opProgrStart = opProgress;
					}

					for (int i = 0; i < count; i++)
					{
						RunSearchInPage(sip_pages[i], sip_urls[i], plc);
					}
				}
				opProgress = 100;
			}
			else if (plc.type == 3)
			{
				int count = 0;
				string domStr = plc.baseurl;
				int start;
				int end;

				// Reduces baseurl to the second-to-last label of its host, so a host a.b.c gives b
				// and a host b.c also gives b. Links containing that text count as the place's own
				// and are skipped.
				start = domStr.IndexOf("http://");
				end = domStr.IndexOf("/", start + 7);
				if (end == -1) end = domStr.Length;
				domStr = domStr.Substring(start + 7, end - start - 7);

				start = domStr.LastIndexOf(".");
				domStr = domStr.Substring(domStr.LastIndexOf(".", start - 1) + 1,
					                       start - domStr.LastIndexOf(".", start - 1) - 1);

				// The first pass only counts kept links so the arrays can be sized; the second
				// pass below applies the filter again to fill them.
				for (int i = 0; i < refMatch.Count && count < plc.maxrefs; ++i)
				{
					if (refMatch[i].Groups[1].Value.IndexOf(domStr) == -1)
						++count;
				}

				AddText(String.Format("Found {0} matches (links)....using {1}\r\n", refMatch.Count, count));
				if (count == 0) return 0;

				if (plc.engineType == 0)
				{
					// this engines support multithreading
					sip_urls = new string[count];
					sip_threads = new Thread[count];
					sip_pages = new string[count];

					// count is reused as the fill index.
					count = 0;
					for (int i = 0; i < refMatch.Count && count < plc.maxrefs; i++)
					{
						// skip guard links
						if (refMatch[i].Groups[1].Value.IndexOf(domStr) == -1)
						{
							sip_urls[count] = refMatch[i].Groups[1].Value;
							sip_threads[count] = new Thread(new ThreadStart(this.GetPageThread));
							sip_threads[count].Name = count.ToString();
							++count;
						}
					}
					
					for (int i = 0; i < count; i++)
					{
						sip_threads[i].Start();
					}
					
					bool isFinish = false;
					int waiting = 0;
					// Unlike type 2, completion here is judged by thread state, so every thread
					// must reach Stopped.
					while (!isFinish)
					{
						waiting = count;
						isFinish = true;
						for (int i = 0; i < sip_threads.Length; i++) 
						{
							if (sip_threads[i].ThreadState != System.Threading.ThreadState.Stopped) 
							{
								isFinish = false;
								waiting--;
							}
						}
						
						// waiting ends up as the number of finished threads, so with 4 threads and
						// 1 stopped the bar shows 25.
						opProgress = ((double)waiting / count) * 100;

						Thread.Sleep(100);
					}

					for (int i = 0; i < count; i++)
					{
						sip_threads[i].Join();
						RunSearchInPage(sip_pages[i], sip_urls[i], plc);
					}
				}
				else if (plc.engineType == 1)
				{
					// this engines not support multithreading
					// and waste a lot of memory

					sip_urls = new string[count];
					sip_pages = new string[count];

					count = 0;
					// This pass also drops links starting with javascript, so count can end below
					// the array size; the loops below use the new count.
					for (int i = 0; i < refMatch.Count && count < plc.maxrefs; i++)
					{
						// skip guard links
						if (refMatch[i].Groups[1].Value.IndexOf(domStr) == -1 && refMatch[i].Groups[1].Value.IndexOf("javascript") != 0)
						{
							sip_urls[count] = refMatch[i].Groups[1].Value;
							++count;
						}
					}

					opProgrStep = 90.0 / count;
					opProgrStart = 10;
					for (int i = 0; i < count; i++)
					{
						sip_pages[i] = GetPage(sip_urls[i], 1);
						GoBack();
						opProgress = ((double)i / Math.Max(count, i)) * 90 + 10;
						opProgrStart = opProgress;
					}

					for (int i = 0; i < count; i++)
					{
						RunSearchInPage(sip_pages[i], sip_urls[i], plc);
					}
				}
				opProgress = 100;
			}

			GC.Collect();

			return 0;
		}

		/// <summary>
		/// Cuts meaning fragments out of a page: cleans the HTML, collects every non-empty match of
		/// every meaning template, records where each first occurs and hands the set to MergeText.
		/// plcType and pageUrl are carried into the report entries.
		/// </summary>
		internal void GetMeaningPart(string instr, byte plcType, string pageUrl)
		{
			statusText = languages[curLanguage].statusAnalyzingPage;
			opProgress = 0;
			instr = RemoveFormattingForPage(instr);

			AddText("Getting meaning parts...");
			ArrayList founded = new ArrayList();
			for (int i = 0; i < meanTempl.Count; i++)
			{
				Match m;
				for (m = meanTempl[i].templ.Match(instr); m.Success; m = m.NextMatch())
				{
					if (m.Value != "")
					{
						founded.Add(m.Value);
					}
				}

			}
			AddText("found " + founded.Count.ToString() + "\r\n");

			int[] startIdx = new int[founded.Count];
			int[] endIdx = new int[founded.Count];
			int j;

			for (j = 0; j < founded.Count; j++)
			{
				// IndexOf finds the first occurrence, so a repeated fragment gets the same range
				// as its first copy and is merged away later.
				startIdx[j] = instr.IndexOf((string)founded[j]);
				endIdx[j] = startIdx[j] + ((string)founded[j]).Length;
			}
			opProgress = 15;

			MergeText(founded, startIdx, endIdx, plcType, pageUrl);
		}

		internal string RemoveFormattingForPage(string instr)
		{
			// Flattens line breaks and tabs to spaces, then strips style and script blocks, class,
			// style and on* attributes, comments, link tags and javascript anchors, so the meaning
			// templates run over content markup.
			Regex re = new Regex(@"[\r\n]+", RegexOptions.Singleline);
			instr = re.Replace(instr, " ");

			re = new Regex(@"\t+", RegexOptions.Singleline);
			instr = re.Replace(instr, " ");

			re = new Regex(@"<style>.+?</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"<script.*?>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"\sclass="".+?""", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			// The unquoted form consumes everything up to the next whitespace or >, covering
			// values written as class=x.
			re = new Regex(@"\sclass=.+?(?:[\s>\r\n])", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"\sstyle="".+?""", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"\sstyle=.+?(?:[\s>\r\n])", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"\son\w+=(?:""[^""]*""|'[^']*'|[^\s>]*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"<!--.+?-->", RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"<link.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, "");

			re = new Regex(@"<a.+?href=""*javascript:.*?>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			instr = re.Replace(instr, @"\1");

			return instr;
		}
		
		private void MergeText(ArrayList al, int[] startIdx, int[] endIdx, byte plcType, string pageUrl)
		{
			// Merges overlapping or touching ranges: when range j starts inside range i, i is
			// stretched to j's end and j is marked -1, and the reverse check handles i inside j.
			// For [10,20] and [15,30], the first pass leaves [10,30] and one dead entry, and count
			// drops from 2 to 1.
			int count = al.Count;

            AddText("Merging found...");
			for (int i = 0; i < al.Count; i++)
			{
				for (int j = 0; j < al.Count; j++)
				{
					if (j != i && startIdx[j] != -1 && endIdx[j] != -1)
					{
						if (startIdx[j] >= startIdx[i] && startIdx[j] <= endIdx[i])
						{
							if (endIdx[j] > endIdx[i])
							{
								endIdx[i] = endIdx[j];
							}
							startIdx[j] = -1;
							endIdx[j] = -1;
							--count;
						}
						if (startIdx[i] >= startIdx[j] && startIdx[i] <= endIdx[j])
						{
							if (endIdx[i] > endIdx[j])
							{
								endIdx[j] = endIdx[i];
							}
							startIdx[i] = -1;
							endIdx[i] = -1;
							--count;
						}
					}
				}
			}

			Array s = al.ToArray(Type.GetType("System.String"));
			// Sorting startIdx with the strings as items puts fragments in page order and moves
			// the -1 entries to the front, where the loop below skips them.
			Array.Sort(startIdx, s);
			Array.Sort(startIdx);

			int reportIndex = 0;
			opProgress = 30;
			// A 0000 counter is written to the log and then overwritten in place on each pass, so
			// the log shows progress as one changing number.
			AddText("left " + count.ToString() + "\r\n" + "Re-analyzing each entry...0000");
			int idx = GetText2().LastIndexOf("0000");
			// Entries fill the bar from 30 to 100; Math.Max avoids dividing by zero.
			double progstep = 70.0 / Math.Max(al.Count, 1);
			for (int i = 0; i < al.Count; i++) 
			{
				RemoveText(idx, 4);
				AddText((i + 1).ToString("0000"));
				if (startIdx[i] != -1) 
				{
					// The index returned by Add is used to classify the stored entry.
					reportIndex = report.Add(new ReportEntry((string)s.GetValue(i), plcType, pageUrl));
					ReAnalyzeEntry(report[reportIndex]);
				}
				opProgress = 30 + i * progstep;
			}
			AddText("\r\n");
			opProgress = 100;

		}

		internal void GetPageThread()
		{
			// Runs on one of the per-link threads, with its slot index parsed from the thread name
			// set in RunSearchInPlace; each thread writes only its own slot, and no locking is
			// used.
			int i = Convert.ToInt32(Thread.CurrentThread.Name);
			sip_pages[i] = GetPage(sip_urls[i], 0);
		}

		internal void RunSearchInPage(string page, string partUrl, SearchPlace plc)
		{
			string pageAnswer = "";
			if (partUrl.IndexOf("http://") == -1) 
			{
				if (partUrl.IndexOf("/") != 0) 
					partUrl = plc.baseurl + "/" + partUrl;
				else
					partUrl = plc.baseurl + partUrl;
			}
			string pageRoot = partUrl.Substring(0, partUrl.LastIndexOf('/') + 1);
			string pageDom = pageRoot.Substring(0, pageRoot.IndexOf('/', 8));
			
			pageAnswer = CorrectPageAnswer(page, partUrl, pageDom, pageRoot);
			GetMeaningPart(pageAnswer, plc.type, partUrl);
		}
		internal string CorrectPageAnswer(string data, string pageUrl, string pageDom, string pageRoot)
		{
			Regex re;
			Match m;
			int pos;
			int astep;

			re = new Regex(@"href=""*(.+?)""*[\s>]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			m = re.Match(data);
			pos = 0;
			while (m.Success)
			{
				if (m.Groups[1].Value.IndexOf("/") == 0) 
				{
					astep = pageDom.Length;
					// Match indexes refer to the string before any insertions, so pos adds the
					// length already inserted to find the right spot.
					data = data.Insert(m.Groups[1].Index + pos, pageDom);
					pos += astep;
				}
				else if (m.Groups[1].Value.IndexOf("#") == 0) 
				{
					astep = pageUrl.Length;
					data = data.Insert(m.Groups[1].Index + pos, pageUrl);
					pos += astep;
				}
				else if (m.Groups[1].Value.IndexOf("http://") != 0) 
				{
					astep = pageRoot.Length;
					data = data.Insert(m.Groups[1].Index + pos, pageRoot);
					pos += astep;
				}
				m = m.NextMatch();
			}

			// Same rewrite for src attributes; pos starts again at zero because matching restarts
			// on the updated string.
			re = new Regex(@"src=""*(.+?)""*[\s>]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			m = re.Match(data);
			pos = 0;
			while (m.Success)
			{
				if (m.Groups[1].Value.IndexOf("/") == 0) 
				{
					astep = pageDom.Length;
					data = data.Insert(m.Groups[1].Index + pos, pageDom);
					pos += astep;
				}
				else if (m.Groups[1].Value.IndexOf("#") == 0) 
				{
					astep = pageUrl.Length;
					data = data.Insert(m.Groups[1].Index + pos, pageUrl);
					pos += astep;
				}
				else if (m.Groups[1].Value.IndexOf("http://") != 0) 
				{
					astep = pageRoot.Length;
					data = data.Insert(m.Groups[1].Index + pos, pageRoot);
					pos += astep;
				}
				m = m.NextMatch();
			}
			return data;
		}

		/// <summary>
		/// Classifies an entry from its text without changing its body: removes tags and entities,
		/// skips leading whitespace and bracketed groups, unquotes the word, then tries the text
		/// templates. A template match sets the type to that template's index; otherwise empty text
		/// gets 255, and the existing type decides: 1 gives 201 with the word and 254 without it, 2
		/// gives 201 or 255, and 3 gives 254 or 255.
		/// </summary>
		private void ReAnalyzeEntry(ReportEntry inRep)
		{
			Regex reg;

			string str = inRep.body;

			reg = new Regex(@"<.+?>", RegexOptions.Singleline);
			str = reg.Replace(str, "");

			reg = new Regex(@"&.+?;", RegexOptions.Singleline);
			str = reg.Replace(str, "");

			reg = new Regex(@"[\r\n]+", RegexOptions.Singleline);
			str = reg.Replace(str, " \r\n");

			bool filtered = false;
			int idx = 0;
			// Leading labels are skipped, so for (n.) [2] word idx stops at the w; an unclosed
			// bracket stops the scan where it is.
			while (!filtered)
			{
				if (idx >= str.Length) filtered = true;
				else if (str[idx] == '\r') idx++;
				else if (str[idx] == ' ') idx++;
				else if (str[idx] == '\n') idx++;
				else if (str[idx] == '\t') idx++;
				else if (str[idx] == '(') 
				{
					int length = str.IndexOf(')', idx) - idx;
					if (length < 0) filtered = true;
					else idx += length + 1;
				}
				else if (str[idx] == '[') 
				{
					int length = str.IndexOf(']', idx) - idx;
					if (length < 0) filtered = true;
					else idx += length + 1;
				}
				else if (str[idx] == '{') 
				{
					int length = str.IndexOf('}', idx) - idx;
					if (length < 0) filtered = true;
					else idx += length + 1;
				}
				else filtered = true;
			}
			if (idx != 0) str = str.Remove(0, idx);

			// Quotes around the exact lowercased query are removed; the comparison is
			// case-sensitive.
			str = str.Replace("\"" + query + "\"", query);
			str = str.Replace("'" + query + "'", query);

			byte type = GetTextType(str);
			if (type != 255) 
			{
				inRep.type = type;
				return;
			}

			if (str == "") 
			{
				inRep.type = 255;
				return;
			}

			if (inRep.type == 1)
			{
				if (queryRegex.IsMatch(str)) inRep.type = 201;
				else inRep.type = 254;
			}
			else if (inRep.type == 2)
			{
				if (queryRegex.IsMatch(str)) inRep.type = 201;
				else inRep.type = 255;
			}
			else if (inRep.type == 3)
			{
				if (queryRegex.IsMatch(str)) inRep.type = 254;
				else inRep.type = 255;
			}
		}

		private byte GetTextType(string txt)
		{
			// Returns the index of the first text template that matches, or 255 if none does; the
			// byte index relies on there being fewer than 255 templates.
			for (byte i = 0; i < textTempl.Count; ++i) 
			{
				if (textTempl[i].templ.IsMatch(txt))
				{
					return i;
				}
			}
			return 255;
		}

		internal void MakeResult()
		{
			// Builds result.html: cleans and consolidates the report, then copies the language's
			// report.html line by line while filling placeholders. A line with $datafield$ and a
			// three-digit category is repeated once for each non-empty report entry in that
			// category, with $data$ and $source$ filled in; category 2 lines appear only when Show
			// trash is checked.
			statusText = languages[curLanguage].statusFormattingOutput;
			opProgress = 0;
			AddText("Generating report...\r\n");

			RemoveFormatting();
			opProgress = 45;
			ConsolidateReport();
			opProgress = 90;

			string dir = languages[curLanguage].dir + @"\";

			StreamReader sr = new StreamReader(dir + "report.html", Encoding.GetEncoding(languages[curLanguage].codepage));
			StreamWriter sw = new StreamWriter(dir + "result.html", false, Encoding.UTF8);

			string s;
			byte outDataType = 0xFF;
			int fieldpos = -1;
			string timestamp;
			TimeSpan ts;
			string tss;

			timestamp = DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString();
			ts = DateTime.Now.Subtract(timeStart);
			// Elapsed time as hours, minutes, seconds and milliseconds, so 1 minute 5.042 seconds
			// prints as 00:01:05:042; whole days are not shown.
			tss = String.Format("{0,2:00}:{1,2:00}:{2,2:00}:{3,3:000}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);

			int i;

			try
			{
				while ((s = sr.ReadLine()) != null)
				{
					if (s.IndexOf("$word$") != -1) s = s.Replace("$word$", GetText1());
					if (s.IndexOf("$datetime$") != -1) s = s.Replace("$datetime$", timestamp);
					if (s.IndexOf("$timespan$") != -1) s = s.Replace("$timespan$", tss);

					fieldpos = s.IndexOf("$datafield$");
					if (fieldpos != -1)
					{
						// The three characters after the 11-character marker give the category,
						// such as 000, 001 or 002.
						outDataType = Convert.ToByte(s.Substring(fieldpos + 11, 3));
						// Drops 14 characters from the start of the line, which is the marker plus
						// its category when the marker begins the line.
						s = s.Remove(0, 14); // remove other html-tags that used as datafield in out-file

						for (i = 0; i < report.Count; i++) 
						{
							if (report[i].body != "") 
							{
								// Category 0 takes template matches and type 1 (below 201),
								// category 1 takes 201 to 253, and category 2 takes 254; type 255
								// never appears.
								if ((outDataType == 0 && report[i].type < 201) ||
                                   (outDataType == 1 && report[i].type > 200 && report[i].type < 254) ||
                                   (outDataType == 2 && report[i].type == 254 && checkBox1.Checked))
                                {
									string outstr = s;
									outstr = outstr.Replace("$data$", report[i].body);
									// The source URL is HTML-encoded both in the href and in the
									// link text.
									outstr = outstr.Replace("$source$", "<a href=\"" + WebUtility.HtmlEncode(report[i].sourceUrl) + "\">" + WebUtility.HtmlEncode(report[i].sourceUrl) + "</a>");
									sw.WriteLine(outstr);
								}
							}
						}
					}
					else sw.WriteLine(s);
				}

				opProgress = 100;
			}
			finally
			{
				// Both files are closed even if a line fails, for example on a category that is
				// not a number.
				sw.Close();
				sr.Close();
			}
			opProgress = 0;
		}

		private void ConsolidateReport()
		{
			// Groups entries by source: walking the original entries in order, each run with the
			// same sourceUrl is folded into three combined entries (types 1, 201 and 254) appended
			// after the originals, and type 255 text is dropped. The originals are then removed
			// from the front so only combined entries remain; a source that appears in two
			// separate runs yields two sets.
			int i;
			int origCount = report.Count;
			StringBuilder sb1 = new StringBuilder();
			StringBuilder sb2 = new StringBuilder();
			StringBuilder sb3 = new StringBuilder();
			double progstep = 45.0 / Math.Max(origCount, 1);

			for (i = 0; i < origCount; i++)
			{
				if (i != 0 && report[i].sourceUrl != report[i-1].sourceUrl)
				{
					report.Add(new ReportEntry(sb1.ToString(), 1, report[i-1].sourceUrl));
					report.Add(new ReportEntry(sb2.ToString(), 201, report[i-1].sourceUrl));
					report.Add(new ReportEntry(sb3.ToString(), 254, report[i-1].sourceUrl));
					sb1.Remove(0, sb1.Length);
					sb2.Remove(0, sb2.Length);
					sb3.Remove(0, sb3.Length);
				}
				if (report[i].type <= 200) sb1.Append(report[i].body);
				else if (report[i].type > 200 && report[i].type < 254) sb2.Append(report[i].body);
				else if (report[i].type == 254) sb3.Append(report[i].body);
				// The last entry flushes its run because no URL change follows it.
				if (i == origCount - 1)
				{
					report.Add(new ReportEntry(sb1.ToString(), 1, report[i].sourceUrl));
					report.Add(new ReportEntry(sb2.ToString(), 201, report[i].sourceUrl));
					report.Add(new ReportEntry(sb3.ToString(), 254, report[i].sourceUrl));
				}
					
				opProgress = 45 + progstep * i;
			}
			for (i = 0; i < origCount; i++) 
			{
				report.RemoveAt(0);
			}
			opProgress = 90;
		}

		private void RemoveFormatting()
		{
			// Removes layout markup from every entry: body, table, row, cell, div and font
			// openings, styles, scripts, class and style attributes, comments and link tags go;
			// empty element pairs are dropped and closing layout tags become line breaks. Leading
			// whitespace is trimmed at the end, and opProgress moves from 0 to 45.
			Regex reg;
			
			reg = new Regex(@"[\r\n]+", RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, " "); }

			reg = new Regex(@"\t+", RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, " "); }

			opProgress = 2;

			reg = new Regex(@"<body.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			reg = new Regex(@"<table.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			reg = new Regex(@"<tbody.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 4;

			reg = new Regex(@"<tr.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 6;

			reg = new Regex(@"<td.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			reg = new Regex(@"<th.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 8;

			reg = new Regex(@"<div.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 10;

			reg = new Regex(@"<style>.+?</style>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			reg = new Regex(@"<script.*?>.*?</script>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 12;

			reg = new Regex(@"\sclass="".+?""", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 14;

			reg = new Regex(@"\sclass=.+?(?:[\s>\r\n])", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 16;

			reg = new Regex(@"\sstyle="".+?""", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }
			
			opProgress = 18;

			reg = new Regex(@"\sstyle=.+?(?:[\s>\r\n])", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 20;

			reg = new Regex(@"<!--.+?-->", RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 22;

			reg = new Regex(@"<link.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			reg = new Regex(@"<font.*?>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 24;

			reg = new Regex(@"<a.+?href=""*javascript:.*?>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, @"\1"); }

			opProgress = 26;

			// The backreference removes only pairs such as <b></b> whose closing tag repeats the
			// opening text exactly.
			reg = new Regex(@"<(.+?)></\1>", RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, ""); }

			opProgress = 28;

			reg = new Regex(@"</(body|table|tr|td|th|div|font|tbody)>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			for (int i = 0; i < report.Count; i++) { report[i].body = reg.Replace(report[i].body, "\n"); }

			opProgress = 30;

			for (int i = 0; i < report.Count; i++)
			{
				bool filtered = false;
				int idx = 0;
				while (!filtered)
				{
					if (idx >= report[i].body.Length) filtered = true;
					else if (report[i].body[idx] == '\r') idx++;
					else if (report[i].body[idx] == ' ') idx++;
					else if (report[i].body[idx] == '\t') idx++;
					else if (report[i].body[idx] == '\n') idx++;
					else filtered = true;
				}
				if (idx != 0) report[i].body = report[i].body.Remove(0, idx);
			}

			opProgress = 45;
		}

		private int Error(int subIdx, int errno)
		{
			// Shows an error dialog: subIdx names the failing step (1 loading settings, 2
			// searching a place) and errno picks the description. Only errno 1 is fatal and
			// returns -1 so the caller stops; anything else returns 0.
			string errdesc = "Error in %sub%.\n%errdesc%";
			
			string caption = "Error";

			bool fatalFlag = false;

			switch (subIdx)
			{
				case 1:
					errdesc = errdesc.Replace("%sub%", "places.FromStream");
					switch (errno)
					{
						case 1:
							errdesc = errdesc.Replace("%errdesc%", @"userdata/places.ini is in incorrect format");
							fatalFlag = true;
							break;
					}
					break;

				case 2:
					errdesc = errdesc.Replace("%sub%", "RunSearchInPlace");
					switch (errno)
					{
						case 1:
							errdesc = errdesc.Replace("%errdesc%", @"just error");
							fatalFlag = true;
							break;
					}
					break;
			}
			if (fatalFlag) caption = "Fatal error";
			MessageBox.Show(errdesc, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

			if (fatalFlag) return -1;
			else return 0;
		}

		private void LoadLanguages()
		{
			// Each subfolder of userdata becomes a LanguageDef filled from its own file. Selecting
			// index 0 raises SelectedIndexChanged, which loads that language's data, so at least
			// one subfolder must exist.
			string [] d;
			d = Directory.GetDirectories(userdataPath);
			languages = new LanguageDef[d.Length];
			for (int i = 0; i < d.Length; i++)
			{
				languages[i] = new LanguageDef(d[i]);
				languages[i].FillFromFile();
			}

			comboBox1.Items.Clear();
			comboBox1.Items.AddRange(languages);
			comboBox1.SelectedIndex = 0;
		}

		private void LoadUserData()
		{
			// Reads places.ini, template.ini and meaning.ini from the language folder in its code
			// page; a fatal parse error stops the later files from loading. Places of type 3 start
			// unchecked and all others checked.
			int error = 0;
			string dir = languages[comboBox1.SelectedIndex].dir + @"\";

			StreamReader sr = new StreamReader(dir + "places.ini", Encoding.GetEncoding(languages[comboBox1.SelectedIndex].codepage));
			places.Clear();
			error = places.FromStream(sr);
			sr.Close();
			if (error != 0) 
			{
				error = Error(1, error);
				if (error == -1) return;
			}
			// fill places
			checkedListBox1.Items.Clear();
			checkedListBox1.Items.AddRange(places.ToArray());
			for (int i = 0; i < checkedListBox1.Items.Count; i++)
			{
				if (places[i].type != 3) 
					checkedListBox1.SetItemChecked(i, true);
			}
			
			sr = new StreamReader(dir + "template.ini", Encoding.GetEncoding(languages[comboBox1.SelectedIndex].codepage));
			textTempl.Clear();
			error = textTempl.FromStream(sr);
			sr.Close();
			if (error != 0) 
			{
				error = Error(1, error);
				if (error == -1) return;
			}

			sr = new StreamReader(dir + "meaning.ini", Encoding.GetEncoding(languages[comboBox1.SelectedIndex].codepage));
			meanTempl.Clear();
			error = meanTempl.FromStream(sr, true);
			sr.Close();
			if (error != 0) 
			{
				error = Error(1, error);
				if (error == -1) return;
			}
		}

		// modes:
		// 0 - direct
		// 1 - in webBrowser
		private string GetPage(string url, byte mode)
		{
			// Mode 1 navigates the browser and waits up to 600 × 100 ms (60 seconds) for
			// DocumentCompleted or a refused navigation to fill thread_pageBody, returning an
			// empty string on timeout. Mode 0 downloads on a helper thread that Stop can abort, in
			// which case it returns an empty string.
			statusText = languages[curLanguage].statusDownloading;
			if (mode == 1) 
			{
				thread_pageBody = "";
				Navigate(url);
				for (int i = 0; thread_pageBody == "" && i < 600; i++)
				{
					Thread.Sleep(100);
				}
			}
			else if (mode == 0) 
			{
				string pageBody = "";
				Thread dwThread = new Thread(delegate() { pageBody = ActualGetPage(url); });
				dwThread.Start();
				while (!dwThread.Join(100))
				{
					if (cancelFlag)
					{
						dwThread.Abort();
						dwThread.Join();
					}
				}
				return pageBody;
            }
			return thread_pageBody;
		}

		delegate bool GoBackCallback();
		// goes back in webBrowser on its own thread, and waits for that page so that it can't land in the next one
		private void GoBack()
		{
			// Cleared first so the wait below ends only on the page that GoBack loads; the Invoke
			// result tells whether there was a page to go back to.
			thread_pageBody = "";
			if ((bool)this.Invoke(new GoBackCallback(this.webBrowser1.GoBack)))
				for (int i = 0; thread_pageBody == "" && i < 600; i++) Thread.Sleep(100);
		}

		private string ActualGetPage(string url)
		{
			// Fetches a URL over HTTP with up to five attempts, decoding with the charset named in
			// Content-Type or, when none is given, the language's code page. Returns an empty
			// string if every attempt fails.
			int attempts = 0;
			HttpWebResponse resp = null;
			string data = "";
			string encstring = "";
			bool isSuccess = false;
			while (attempts < 5 && !isSuccess)
			{
				try
				{
					HttpWebRequest req = (HttpWebRequest) WebRequest.Create(url);
					req.ContentType = "text/html";
					req.Method = "GET";
					req.UserAgent = "Lector";
					resp = (HttpWebResponse) req.GetResponse();

					if (resp.Headers["Content-Type"] != null)
					{
						if (resp.Headers["Content-Type"].IndexOf("charset=") != -1)
						{
							// charset= is 8 characters long, so the name starts right after it and
							// runs to the next semicolon or the end: text/html; charset=utf-8
							// gives utf-8.
							int charset = resp.Headers["Content-Type"].IndexOf("charset=") + 8;
							int cend = resp.Headers["Content-Type"].IndexOf(";", charset);
							if (cend != -1)
								encstring = resp.Headers["Content-Type"].Substring(charset, cend - charset);
							else
								encstring = resp.Headers["Content-Type"].Substring(charset);
						}
						else
							encstring = 
								Encoding.GetEncoding(
									this.languages[comboBox1.SelectedIndex].codepage).WebName;
					}
					else
						encstring = 
							Encoding.GetEncoding(
								this.languages[comboBox1.SelectedIndex].codepage).WebName;

					StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.GetEncoding(encstring));
					
					data = sr.ReadToEnd();
					sr.Close();

					// Normalizes line endings to CRLF without doubling: a\r\nb\nc first becomes
					// a\nb\nc and then a\r\nb\r\nc.
					data = data.Replace("\r\n", "\n");
					data = data.Replace("\n", "\r\n");

					resp.Close();
					resp = null;
					isSuccess = true;
				}
				catch
				{
					isSuccess = false;
				}
				finally
				{
					if (resp != null) resp.Close();
				}
				attempts++;
			}
			return data;
		}

		private void webBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
		{
			// Each completed load, including one started by GoBack, hands the body HTML to the
			// waiting worker.
			thread_pageBody = webBrowser1.Document.Body.InnerHtml;
		}

		private void RefreshStatus()
		{
			// Called on the UI thread from the loop in button1_Click and from the language
			// handler.
			status_lbl.Text = statusText;
			status_lbl.Refresh();
			panel1.Refresh();
			panel2.Refresh();
			if (showLogState) textBox2.Refresh();
			// Selecting near the end and scrolling to the caret keeps the newest log line in view.
			textBox2.Select(Math.Max(textBox2.Text.Length - 2, 0), Math.Min(1, textBox2.Text.Length));
			textBox2.ScrollToCaret();
		}

		private void DisableAll()
		{
			button1.Enabled = false;
			comboBox1.Enabled = false;
			checkedListBox1.Enabled = false;
			button3.Enabled = true;
		}

		private void EnableAll()
		{
			button1.Enabled = true;
			comboBox1.Enabled = true;
			checkedListBox1.Enabled = true;
			button3.Enabled = false;
		}

		private void webBrowser1_NewWindow(object sender, CancelEventArgs e)
		{
			// Every new-window request is cancelled, so pages cannot open extra browser windows.
			if (!userNavigated)
				e.Cancel = true;
			else
				e.Cancel = true;
		}

		private void webBrowser1_Navigating(object sender, WebBrowserNavigatingEventArgs e)
		{
			// Media URLs are refused, matching the extension text anywhere in the URL; setting
			// thread_pageBody to no data ends the worker's wait at once instead of after the
			// timeout.
			if (Regex.IsMatch(e.Url.AbsoluteUri, @"(jpg|gif|swf|png|avi|wmv)"))
			{
				e.Cancel = true;
				thread_pageBody = "no data";
				return;
			}
			// A URL whose text does not contain the search word, compared case-sensitively, is
			// refused the same way.
			if (!Regex.IsMatch(e.Url.OriginalString, Regex.Escape(GetText1())))
			{
				e.Cancel = true;
				thread_pageBody = "no data";
			}
		}

		private void webBrowser1_ProgressChanged(object sender, WebBrowserProgressChangedEventArgs e)
		{
			// Maps browser load progress into the current slice: with opProgrStart 10 and
			// opProgrStep 30, a half-loaded page shows 25.
			opProgress = opProgrStart + ((double)e.CurrentProgress / e.MaximumProgress) * opProgrStep;
		}

		private void webBrowser1_Navigated(object sender, WebBrowserNavigatedEventArgs e)
		{
			userNavigated = false;
		}

		private void pictureBox1_MouseUp(object sender, MouseEventArgs e)
		{
			// Opens the About and update menu at the click point for any mouse button.
			contextMenuStrip1.Show(pictureBox1.PointToScreen(e.Location));
		}

		private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
		{
			AboutForm af = new AboutForm();
			af.ShowDialog(this);
			af.Dispose();
		}

		private void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
		{
			CheckForUpdates();
		}

		public static void CheckForUpdates()
		{
			// Compares a date returned by the update service, parsed with the invariant culture,
			// with the executable's last write time in UTC, and offers the download page if the
			// service date is newer. Any failure, including a network error or an unparsable
			// reply, is shown in a message box.
			try
			{
				DateTime newUpdate;
				DateTime thisUpdate;

				HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://www.updates.example/cgi-bin/update.cgi?cmd=GetUpdateDate&name=lector");
				req.ContentType = "text/html";
				req.Method = "GET";
				req.UserAgent = "Lector";

				HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
				StreamReader sr = new StreamReader(resp.GetResponseStream());
				
				string data = sr.ReadToEnd();
				sr.Close();
				
				newUpdate = DateTime.Parse(data, DateTimeFormatInfo.InvariantInfo);

				FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location);
				thisUpdate = fi.LastWriteTimeUtc;

				if (thisUpdate < newUpdate)
				{
					if (MessageBox.Show("New version is available.\nDo you want to visit download page now?",
						"New version", 
						MessageBoxButtons.YesNo, 
						MessageBoxIcon.Question,
						MessageBoxDefaultButton.Button1) == DialogResult.Yes)
					{
						Process.Start("http://www.updates.example/index.cgi?lang=en&style=original&page=product&item=lector");
					}
				}
				else
				{
					MessageBox.Show("No new version.", "No new version");
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Error occured during checking...\n" + e.Message, "Error");
			}
		}
	}
}
