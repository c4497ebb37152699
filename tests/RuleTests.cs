/*
 * Tests the parsing and page-analysis parts on their own, without running a search: how
 * SearchPlaces.FromStream reads records, how LanguageDef picks its code page, how
 * Form1.GetMeaningPart files page parts into report entries, and how CorrectPageAnswer rewrites
 * links. Analyzer builds a bare Form1 with the word fields filled in by hand, so GetMeaningPart
 * can run without a search. The class is in the "Lector" collection, so the shared fixture is set
 * up before these tests run.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Lector.Tests
{
	[Collection("Lector")]
	public class RuleTests
	{
		static StreamReader Reader(string text) { return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))); }

		[Fact]
		public void PlacesSkipBlankAndCommentLinesAndReportARecordCutShort()
		{
			SearchPlaces places = new SearchPlaces();
			// Comment lines and a blank line are skipped and give one place with result 0. The
			// line after the $word$ address is expected as baseurl and "5" as maxrefs.
			Assert.Equal(0, places.FromStream(Reader("# a place\nOne\n\n1\n# inside\nhttp://a.example/$word$\nhttp://a.example\n<p>(.+?)</p>\n5\n0\n")));
			Assert.Single(places);
			Assert.Equal("http://a.example", places[0].baseurl);
			Assert.Equal(5, places[0].maxrefs);
			// A record that stops after its address line makes FromStream return 1 instead of 0.
			Assert.Equal(1, new SearchPlaces().FromStream(Reader("One\n1\nhttp://a.example/$word$\n")));
		}

		[Fact]
		public void LanguageDefReadsItsTextsInTheCodePageOfItsFirstLine()
		{
			string fn = Path.GetTempFileName();
			// The file is written in code page 1251, so the Cyrillic texts only come back intact
			// if FillFromFile decodes with the page named on the first line.
			File.WriteAllText(fn, "1251\nРусский\nНайти\n", Encoding.GetEncoding(1251));
			LanguageDef def = new LanguageDef(null);
			def.FillFromFile(fn);
			File.Delete(fn);
			Assert.Equal("Русский", def.name);
			Assert.Equal("Найти", def.findButtonText);
		}

		// A window set up as RunSearch sets it for the word "apple", with the shipped template.
		static Form1 Analyzer()
		{
			Form1 form = new Form1();
			form.query = "apple";
			form.queryRegex = new Regex("apple", RegexOptions.IgnoreCase);
			form.textTempl[0].templ = new Regex(form.textTempl[0].pattern.Replace("$word$", "apple"), RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace);
			// Adds a meaning template that matches bold runs, so a bold part can compete with the
			// paragraph around it.
			form.meanTempl.Add(new TextTemplate("<b>.+?</b>", true));
			return form;
		}

		[Fact]
		public void PartsSortByTemplateThenByTheWordAndThePlacesType()
		{
			using (Form1 form = Analyzer())
			{
				// A definition, a sentence with the word, one without, and one with nothing left.
				string page = "<p>apple (noun) - a fruit.</p> <p>I like apple pie.</p> <p>No word here.</p> <p>(apple) [pie]</p>";
				// Gives the expected entry types, in report order, for places 1 to 3. Slot 0 is
				// unused because the loop starts at 1. The same page gives a different sequence
				// for each place.
				byte[][] types = { null, new byte[] { 0, 201, 254, 255 }, new byte[] { 0, 201, 255, 255 }, new byte[] { 0, 254, 255, 255 } };
				for (byte place = 1; place <= 3; place++)
				{
					// Clears the report on each pass so only the current place's entries are
					// compared.
					form.report.Clear();
					form.GetMeaningPart(page, place, "http://a.example/");
					Assert.Equal(types[place], form.report.Cast<ReportEntry>().Select(e => e.type));
				}
			}
		}

		[Fact]
		public void OverlappingPartsAreKeptOnce()
		{
			using (Form1 form = Analyzer())
			{
				// The bold "apple" inside the first paragraph must not become an entry of its own.
				// The bold run that stands alone must.
				form.GetMeaningPart("<p>an <b>apple</b> tree</p> <b>apple pie</b> <p>apple</p>", 2, "http://a.example/");
				Assert.Equal(new[] { "<p>an <b>apple</b> tree</p>", "<b>apple pie</b>", "<p>apple</p>" }, form.report.Cast<ReportEntry>().Select(e => e.body));
			}
		}

		[Fact]
		public void LinksAreMadeAbsolute()
		{
			// Arguments are page, page address, host root and page directory. "/top" joins to the
			// host, "#s" to the page, "next" to the directory, and absolute links stay as they
			// are.
			using (Form1 form = new Form1())
				Assert.Equal(
					"<a href=\"http://d.example/top\"> <a href=\"http://d.example/dir/page#s\"> <a href=\"http://d.example/dir/next\"> <a href=\"http://o.example/\"> <img src=\"http://d.example/i.png\">",
					form.CorrectPageAnswer("<a href=\"/top\"> <a href=\"#s\"> <a href=\"next\"> <a href=\"http://o.example/\"> <img src=\"/i.png\">",
						"http://d.example/dir/page", "http://d.example", "http://d.example/dir/"));
		}
	}
}
