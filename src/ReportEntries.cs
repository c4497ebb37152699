/*
 * Stores report entries, each a text body with a type byte and the address it came from, in a list
 * that accepts only exact ReportEntry objects and can be copied into a plain object array.
 */
using System;
using System.Collections;

namespace Lector
{
	internal class ReportEntry
	{
		internal ReportEntry() {}
		internal ReportEntry(string inBody, byte inType, string inUrl) {body = inBody; type = inType; sourceUrl = inUrl;}

		internal string body;
		internal byte type;
		internal string sourceUrl;
	}

	internal class ReportEntries : CollectionBase
	{
		internal ReportEntry this[int index]
		{
			get {return (ReportEntry)List[index];}
			set {List[index] = value;}
		}

		internal int Add(ReportEntry value) {return List.Add(value);}
		internal int IndexOf(ReportEntry value) {return List.IndexOf(value);}
		internal void Insert(int index, ReportEntry value) {List.Insert(index, value);}
		internal void Remove(ReportEntry value) {List.Remove(value);}
		internal bool Contains(ReportEntry value) {return List.Contains(value);}

		protected override void OnInsert(int index, Object value)
		{
			// The check compares exact runtime types, so a subclass of ReportEntry is rejected as
			// well as any other type, and a null value throws from the GetType call.
			if (value.GetType() != System.Type.GetType("Lector.ReportEntry"))
				throw new ArgumentException("value must be of type ReportEntry.", "value");
		}
		protected override void OnRemove(int index, Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.ReportEntry"))
				throw new ArgumentException("value must be of type ReportEntry.", "value");
		}
		protected override void OnSet(int index, Object oldValue, Object newValue)
		{
			if (newValue.GetType() != System.Type.GetType("Lector.ReportEntry"))
				throw new ArgumentException("newValue must be of type ReportEntry.", "newValue");
		}
		protected override void OnValidate(Object value)
		{
			if (value.GetType() != System.Type.GetType("Lector.ReportEntry"))
				throw new ArgumentException("value must be of type ReportEntry.");
		}

		/// <summary>
		/// Copies the entry references in list order into a new array of the same length; an empty
		/// list yields an empty array.
		/// </summary>
		internal object[] ToArray()
		{
			object[] arr = new object[this.Count];
			for (int i=0;i<arr.Length;i++)
				arr[i] = this[i];
			return arr;
		}
	}
}
