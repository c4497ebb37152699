using System.IO;
using System.Windows.Forms;
using Xunit;
using static Lector.Tests.LectorFixture;

namespace Lector.Tests
{
	[Collection("Lector")]
	public class SearchTests
	{
		// Finds word in English with all places ticked, and returns result.html split at its headings:
		// [1] meanings, [2] examples, [3] trash.
		static string[] Find(Form1 form, string word, bool showTrash)
		{
			Choose(form, "English");
			// Ticks the third place, which starts unticked, so all three places are searched.
			Get<CheckedListBox>(form, "checkedListBox1").SetItemChecked(2, true);
			Get<CheckBox>(form, "checkBox1").Checked = showTrash;
			Get<TextBox>(form, "textBox1").Text = word;
			string result = Path.Combine(Application.StartupPath, "userdata", "English", "result.html");
			// Deletes the old file so a result left by an earlier run cannot pass a test. A
			// missing file after the click means no result, and Find returns null.
			File.Delete(result);
			Get<Button>(form, "button1").PerformClick();
			// The Find button must be enabled again when the click returns, so the search has
			// either finished or been stopped within the click.
			Assert.True(Get<Button>(form, "button1").Enabled);
			return File.Exists(result) ? File.ReadAllText(result).Split(new[] { "<h2>" }, System.StringSplitOptions.None) : null;
		}

		[Fact]
		public void FindSortsTheWordsPagesIntoMeaningsExamplesAndTrash()
		{
			using (Form1 form = NewForm())
			{
				string[] part = Find(form, "apple", false);
				Assert.Contains("<p>apple (noun) - the round fruit of a tree of the rose family.</p><p>apple (noun) - the tree which bears this fruit.</p>", part[1]);
				// Each article's sentence once, beside its own address.
				Assert.Contains("<p>She ate an apple after lunch.</p> <small><a href=\"http://www.dictionary.example/article/apple/0\">", part[2]);
				Assert.Contains("<p>The apple tree in the garden is old.</p> <small><a href=\"http://www.dictionary.example/article/apple/1\">", part[2]);
				// Splitting on "<div>" gives one more piece than there are divs, so 2 means
				// exactly two example entries.
				Assert.Equal(2, part[2].Split(new[] { "<div>" }, System.StringSplitOptions.None).Length - 1);
				// With trash hidden, the trash section holds no entries.
				Assert.DoesNotContain("<div>", part[3]);
				Assert.DoesNotContain("ondblclick", part[2]);

				part = Find(form, "apple", true);
				Assert.Contains("www.notes.example: the round fruit", part[3]);
				Assert.Contains("<a href=\"http://www.forum.example/apple\">", part[3]);
				// Text from the notes site goes only to trash.
				Assert.DoesNotContain("www.notes.example", part[1] + part[2]);

				// Signs that mean something in a pattern or an address are looked up as typed.
				part = Find(form, "c++", false);
				Assert.Contains("<p>c++ (noun) - a programming language that grew out of C.</p>", part[1]);
				Assert.Contains("<p>The game is written in c++ for speed.</p>", part[2]);
			}
		}

		[Fact]
		public void StopEndsARunningSearch()
		{
			using (Form1 form = NewForm())
			{
				Button stop = Get<Button>(form, "button3");
				// This is a Windows Forms timer, so its ticks only arrive while the search is
				// pumping messages. Each tick presses Stop if it is enabled.
				Timer timer = new Timer();
				timer.Interval = 50;
				timer.Tick += delegate { if (stop.Enabled) stop.PerformClick(); };
				timer.Start();
				// A stopped search leaves no result.html behind.
				Assert.Null(Find(form, "apple", false));
				timer.Dispose();
				Assert.False(stop.Enabled);
			}
		}

		[Fact]
		public void CheckForUpdatesSaysNoNewVersionWhenTheReleaseIsOlder()
		{
			using (Form1 form = NewForm())
				Assert.Equal("No new version", CloseModal(() => Get<PictureBox>(form, "pictureBox1").ContextMenuStrip.Items[1].PerformClick()));
		}
	}
}
