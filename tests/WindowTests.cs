/*
 * Checks the main window against the two shipped languages: its labels, its places list, the log
 * toggle, the picture's menu and the fatal error box. Texts gives the expected strings by index,
 * and AssertShows compares them with the buttons and the places list.
 */
using System.IO;
using System.Windows.Forms;
using Xunit;
using static Lector.Tests.LectorFixture;

namespace Lector.Tests
{
	[Collection("Lector")]
	public class WindowTests
	{
		// Per shipped language: its name, Find, Show log, Hide log, and its first place.
		static string[] Texts(string language)
		{
			// Any name other than English maps to the Russian texts, since the start-up test
			// expects exactly two languages.
			return language == "English"
				? new[] { "English", "Find", "Show log", "Hide log", "Dictionary: definitions" }
				: new[] { "Русский", "Найти", "Показать журнал", "Скрыть журнал", "Словарь: определения" };
		}

		static void AssertShows(Form1 form, string[] texts)
		{
			Assert.Equal(texts[1], Get<Button>(form, "button1").Text);
			Assert.Equal(texts[2], Get<Button>(form, "button2").Text);
			CheckedListBox places = Get<CheckedListBox>(form, "checkedListBox1");
			// Each shipped language is expected to list three places, with only the first two
			// ticked.
			Assert.Equal(3, places.Items.Count);
			Assert.Equal(texts[4], places.Items[0].ToString());
			Assert.Equal(new[] { true, true, false }, new[] { places.GetItemChecked(0), places.GetItemChecked(1), places.GetItemChecked(2) });
		}

		[Fact]
		public void StartTakesTheFirstLanguagesTextsAndPlaces()
		{
			using (Form1 form = NewForm())
			{
				ComboBox box = Get<ComboBox>(form, "comboBox1");
				Assert.Equal(2, box.Items.Count);
				// The first language is expected to be selected at start-up.
				Assert.Equal(0, box.SelectedIndex);
				AssertShows(form, Texts(box.Items[0].ToString()));
			}
		}

		[Fact]
		public void ChoosingTheOtherLanguageRelabelsTheWindowAndListsItsPlaces()
		{
			using (Form1 form = NewForm())
			{
				ComboBox box = Get<ComboBox>(form, "comboBox1");
				// Setting the index alone has to relabel the window and reload the places list.
				box.SelectedIndex = 1;
				string[] texts = Texts(box.Items[1].ToString());
				// Checks that the item's own name matches the texts chosen for it.
				Assert.Equal(texts[0], box.Items[1].ToString());
				AssertShows(form, texts);
			}
		}

		[Fact]
		public void ShowLogGrowsTheWindowAndHideLogShrinksIt()
		{
			using (Form1 form = NewForm())
			{
				Choose(form, "English");
				Button log = Get<Button>(form, "button2");
				log.PerformClick();
				// Showing the log makes the window 616 high. Hiding it brings it back to 330.
				Assert.Equal(616, form.Height);
				Assert.Equal("Hide log", log.Text);
				log.PerformClick();
				Assert.Equal(330, form.Height);
				Assert.Equal("Show log", log.Text);
			}
		}

		[Fact]
		public void ThePicturesMenuOpensAboutAndOkClosesIt()
		{
			using (Form1 form = NewForm())
				Assert.Equal("About Lector", CloseModal(() => Get<PictureBox>(form, "pictureBox1").ContextMenuStrip.Items[0].PerformClick()));
		}

		[Fact]
		public void PlacesEndingInsideARecordGiveTheFatalErrorBox()
		{
			// Adds a temporary language whose places file ends inside a record, the same case that
			// FromStream reports as 1.
			string dir = Path.Combine(Application.StartupPath, "userdata", "Broken");
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "language.def"), "1252\nBroken\n");
			File.WriteAllText(Path.Combine(dir, "places.ini"), "Cut short\n1\nhttp://www.dictionary.example/$word$\n");
			try
			{
				Form1 form = null;
				// The form is assigned inside the lambda so it can be disposed once the box has
				// closed.
				Assert.Equal("Fatal error", CloseModal(() => { form = NewForm(); Choose(form, "Broken"); }));
				form.Dispose();
			}
			finally { Directory.Delete(dir, true); }
		}
	}
}
