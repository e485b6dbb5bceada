using System;
using System.Collections.Generic;

namespace Melviren.UpdateDictionary
{
	/// <summary>
	/// This class describes a translatable string in AssemblyScanner.
	/// </summary>
	public class Entry
	{
		public string Text;
		public string Context;
		public string Comment;
        public List<string> AdditionalContexts = new List<string>();

		public Entry(string text, string context, string comment)
		{
			Text = text;
			Context = context;
			Comment = comment;
			// Text that String.Format rejects fails construction with a FormatException.
			CheckFormat(Text);
		}

		/// <summary>
		/// A poorly done sanity check.  Just use a constant number of arguments.
		/// </summary>
		/// <param name='Text'>
		/// Text to check
		/// </param>
		public static void CheckFormat(string Text)
		{
			try {
				// Placeholders {0} to {19} pass. "{20}" or unbalanced braces throw. For example
				// "{1} of {2}" passes.
				String.Format(Text, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20);
			}
			catch (System.FormatException e)
			{
				throw new System.FormatException("The string \"" + Text + "\" is not valid as input to String.Format: " + e.Message);
			}
		}
	}

}
