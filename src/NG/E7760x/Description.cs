/*
 * Attaches display text to enum members and reads it back through reflection: GetAttribute gives
 * one value's text, ToList pairs every value with its text, and FindByDescription searches those
 * pairs.
 */
using System;

namespace Keysight.ObtPhysics.NG.E7760x
{
	public sealed class Description : System.Attribute
	{
		public Description( string value )
		{
			Text = value;
		}
		public string Text { get; private set; }
		public static string GetAttribute(System.Enum e)
		{
			Description[] attributes = (Description[])e.GetType()
				.GetField( e.ToString() )
				.GetCustomAttributes(typeof(Description), false);

			// Falls back to the member name when no Description is attached.
			return attributes.Length>0 ? attributes[0].Text : e.ToString();
		}
		public static System.Collections.IList ToList(Type type)
		{
			if(type == null) throw new ArgumentNullException("type");
			System.Collections.ArrayList list = new System.Collections.ArrayList();
			foreach(System.Enum value in Enum.GetValues(type))
				list.Add(new System.Collections.DictionaryEntry(value, GetAttribute(value)));
			return list;
		}

		public static System.Enum FindByDescription(string description, Type type)
		{
			foreach(System.Collections.DictionaryEntry entry in Description.ToList(type))
			{
				// The comparison is exact and case-sensitive, and the first matching value wins.
				if(description.Equals(entry.Value)) return (System.Enum)entry.Key;
			}
			return null;
		}
	}
}
