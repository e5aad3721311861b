using System;

namespace StudioPlugin.TranslationProvider.Database
{
	// Each time we have a combobox with a map, we update the lists
	class ListItem
	{
		public String Text { get; set; }
		public String Value { get; set; }

		/// <summary>
		/// Matches on Value only, and a plain string counts as equal to the item with that Value.
		/// </summary>
		public override bool Equals (object obj)
		{
			if (obj is String)
				return Value.Equals (obj);
			else if (obj is ListItem)
				return (obj as ListItem).Value.Equals (Value);
			else
				return false;
		}

		public override string ToString ()
		{
			return Text;
		}
	}
}
