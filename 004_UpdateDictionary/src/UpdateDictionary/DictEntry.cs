/*
 * Holds one translatable message identified by its primary context, source text and ordered
 * additional contexts. Equality and hashing use only those identifying fields, so the translation,
 * comment and type can change without moving an entry inside hashed collections. The constructors
 * build entries from scanned Entry objects, copy existing entries, or set a translation directly.
 */
using System;
using System.Collections.Generic;

namespace Melviren.UpdateDictionary
{
	public class DictEntry
	{
		public readonly string Context;
		public readonly string Source;
		public readonly List<string> AdditionalContexts = new List<string>();
		public string Translation;
		public string Comment;
		public TranslationType Type;
		public CommentType CommentType;


		/// <summary>
		/// Yields the primary context first, then each additional context in list order.
		/// </summary>
		public IEnumerable<string> AllContexts { get { 
				yield return Context;
				foreach (string context in AdditionalContexts) {
					yield return context;
				}
			} }

		public DictEntry(string context, string source) { 
			Context = context;
			Source = source;
		}

		public DictEntry(string context, string source, List<string> additionalContexts) { 
			Context = context;
			Source = source;
			AdditionalContexts = additionalContexts;
		}

		/// <summary>
		/// Shares the Entry's AdditionalContexts list instead of copying it, and marks the comment
		/// as coming from code.
		/// </summary>
		public DictEntry(Entry ent) { 
			Context = ent.Context;
			Source = ent.Text;
			Comment = ent.Comment;
			CommentType = CommentType.FromCode;
			AdditionalContexts = ent.AdditionalContexts;
		}

		public DictEntry(DictEntry ent) { 
			Context = ent.Context;
			Source = ent.Source;
			Translation = ent.Translation;
			Type = ent.Type;
			Comment = ent.Comment;
			CommentType = ent.CommentType;
			// Copies the context list, so changes to this entry's list leave the source entry
			// untouched.
			AdditionalContexts = new List<string>(ent.AdditionalContexts);
		}

		public DictEntry(string context, string source, string translation, TranslationType type) : this (context, source) { 
			Translation = translation;
			Type = type;
		}

		public override bool Equals (object obj)
		{
			DictEntry ent = obj as DictEntry;
			if (ent != null)
				return Equals (ent);
			
			return base.Equals (obj);
		}

		public bool Equals (DictEntry entry) 
		{ 
			if (entry != null) {
				if (this.Context.Equals (entry.Context) && this.Source.Equals (entry.Source)) {
					// Additional contexts must match in count and order, so [A, B] and [B, A] are
					// unequal.
					if (this.AdditionalContexts.Count.Equals(entry.AdditionalContexts.Count)) {
						for (int i = 0; i < this.AdditionalContexts.Count; i++) {
						    if (this.AdditionalContexts[i] != entry.AdditionalContexts[i]) {
							    return false;
						    }
                        }
						return true;
					}
				}
			}
			return false;
		}

		public override int GetHashCode ()
		{
			int hashCode = Context.GetHashCode () << 5 ^ Source.GetHashCode ();
			// XOR ignores order, so equal entries still always produce equal hashes.
			foreach (string s in AdditionalContexts) {
				hashCode ^= s.GetHashCode ();
			}
			return hashCode;
		}
	}
}
