/*
 * Keeps a list of text patterns read one per line from a stream, each optionally compiled into a
 * case-insensitive single-line regular expression, and writes the pattern text back one per line.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.IO;


namespace Lector
{
	internal class TextTemplate
	{
		internal TextTemplate() {}
		/// <summary>
		/// When genRegex is false only the raw pattern is kept and templ is null for that entry.
		/// </summary>
		internal TextTemplate(string inPat, bool genRegex) {
			pattern=inPat;
			if(genRegex)
				templ = new Regex(inPat, RegexOptions.IgnoreCase | RegexOptions.Singleline );
		}

		internal Regex templ;
		internal string pattern;

		public override string ToString() { return pattern; }
	}

	internal class TextTemplates : CollectionBase
	{
		internal TextTemplate this[int index]
		{
			get {return (TextTemplate)List[index];}
			set {List[index] = value;}
		}

		internal int Add(TextTemplate value) {return List.Add(value);}
		internal int IndexOf(TextTemplate value) {return List.IndexOf(value);}
		internal void Insert(int index, TextTemplate value) {List.Insert(index, value);}
		internal void Remove(TextTemplate value) {List.Remove(value);}
		internal bool Contains(TextTemplate value) {return List.Contains(value);}

		protected override void OnInsert(int index, Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.TextTemplate"))
				throw new ArgumentException("value must be of type TextTemplate.", "value");
		}
		protected override void OnRemove(int index, Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.TextTemplate"))
				throw new ArgumentException("value must be of type TextTemplate.", "value");
		}
		protected override void OnSet(int index, Object oldValue, Object newValue)
		{
			if (newValue.GetType() != System.Type.GetType("Lector.TextTemplate"))
				throw new ArgumentException("newValue must be of type TextTemplate.", "newValue");
		}
		protected override void OnValidate(Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.TextTemplate"))
				throw new ArgumentException("value must be of type TextTemplate.");
		}

		internal int FromStream(System.IO.StreamReader sr)
		{
			string line = "";

			while((line = sr.ReadLine()) != null)
			{
				// Every line becomes an entry, blank ones included, and entries are appended after
				// any already present; no regular expressions are built.
				Add(new TextTemplate(line, false));
			}

			return 0;
		}

		internal int FromStream(System.IO.StreamReader sr, bool createRegex)
		{
			string line = "";

			while((line = sr.ReadLine()) != null)
			{
				// With createRegex true, an invalid pattern throws from the Regex constructor and
				// stops the load with the earlier lines already added.
				Add(new TextTemplate(line, createRegex));
			}

			return 0;
		}

		internal int ToStream(System.IO.StreamWriter sw)
		{
			for(int i=0; i<this.Count; i++)
				sw.WriteLine(this[i].pattern);
			return 0;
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
