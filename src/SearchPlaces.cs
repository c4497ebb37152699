/*
 * Loads and saves a list of search places, each described by seven settings: name, type byte,
 * query address, base address, regular expression, maximum count and engine byte. FromStream reads
 * them as records of seven significant lines, and ToStream writes seven lines per place so the
 * output can be read back.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;

namespace Lector
{
	internal class SearchPlace
	{
		internal SearchPlace() {}
		internal SearchPlace(string inUrl, Regex inAnswer, int inMaxrefs) {url=inUrl; answer=inAnswer; maxrefs=inMaxrefs;}

		internal byte type;
		internal byte engineType;
		internal string url;
		internal string baseurl;
		internal Regex answer;
		internal int maxrefs;
		internal string name;
		public override string ToString() { return name; }
	}

	internal class SearchPlaces : CollectionBase
	{
		internal SearchPlace this[int index]
		{
			get {return (SearchPlace)List[index];}
			set {List[index] = value;}
		}

		internal int Add(SearchPlace value) {return List.Add(value);}
		internal int IndexOf(SearchPlace value) {return List.IndexOf(value);}
		internal void Insert(int index, SearchPlace value) {List.Insert(index, value);}
		internal void Remove(SearchPlace value) {List.Remove(value);}
		internal bool Contains(SearchPlace value) {return List.Contains(value);}

		protected override void OnInsert(int index, Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.SearchPlace"))
				throw new ArgumentException("value must be of type SearchPlace.", "value");
		}
		protected override void OnRemove(int index, Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.SearchPlace"))
				throw new ArgumentException("value must be of type SearchPlace.", "value");
		}
		protected override void OnSet(int index, Object oldValue, Object newValue)
		{
			if (newValue.GetType() != System.Type.GetType("Lector.SearchPlace"))
				throw new ArgumentException("newValue must be of type SearchPlace.", "newValue");
		}
		protected override void OnValidate(Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.SearchPlace"))
				throw new ArgumentException("value must be of type SearchPlace.");
		}

		internal int FromStream(System.IO.StreamReader sr)
		{
			string line = "";
			// Position, from 1 to 7, of the next line within the current record; any value other
			// than 1 after the loop means the last record was cut short.
			byte counter = 1;

			while((line = sr.ReadLine()) != null)
			{

				// Empty lines and lines starting with # are skipped without advancing the record;
				// the empty test comes first so line[0] is never read on an empty string.
				if(line != "" && line[0] != '#' && line != "\r\n" && line != "\n" )
				switch (counter)
				{
					case 1:
						// A new place is appended at the first line of each record, and the later
						// cases fill it through the last index.
						Add(new SearchPlace());
						this[Count-1].name = line;
						counter++;
						break;
					case 2:
						this[Count -1].type = Convert.ToByte(line);
						counter++;
						break;
					case 3:
						this[Count-1].url = line;
						counter++;
						break;
					case 4:
						this[Count-1].baseurl = line;
						counter++;
						break;
					case 5:
						this[Count-1].answer = new Regex(line, RegexOptions.Singleline | RegexOptions.IgnoreCase);
						counter++;
						break;
					case 6:
						this[Count-1].maxrefs = Convert.ToInt32(line);
						counter++;
						break;
					case 7:
						this[Count-1].engineType = Convert.ToByte(line);
						counter =1;
						break;
				}
			}

			// For example, ten significant lines give one full place plus a second holding only
			// name, type and url, so counter ends at 4 and the result is 1; the partial place
			// stays in the list.
			if(counter != 1)
			{
				return 1;//ENGINE_PARSE_ERROR
			}

			return 0;
		}

		internal void ToStream(System.IO.StreamWriter sw)
		{
			for(int i=0; i<this.Count; i++)
			{
				sw.WriteLine(this[i].name);
				sw.WriteLine(this[i].type);
				sw.WriteLine(this[i].url);
				sw.WriteLine(this[i].baseurl);
				// The regex options are not saved; FromStream always rebuilds the expression as
				// single-line and case-insensitive.
				sw.WriteLine(this[i].answer.ToString());
				sw.WriteLine(this[i].maxrefs.ToString());
				sw.WriteLine(this[i].engineType.ToString());
			}
		}

		internal object[] ToArray()
		{
			object[] arr = new object[this.Count];
			for (int i=0;i<arr.Length;i++)
				arr[i] = this[i];
			return arr;
		}
	}
}
