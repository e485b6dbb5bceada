using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace Melviren.UpdateDictionary
{
	/// <summary>
	/// Merges scanned strings into an existing Dictionary. Seen entries are marked current, unseen
	/// ones are queued as Unfinished, and ApplyChanges obsoletes or drops what was not seen.
	/// </summary>
	public class DictUpdateManager
	{
		Dictionary _dict;
		Dictionary<DictEntry, bool> _isCurrent = new Dictionary<DictEntry, bool>();
		List<DictEntry> _newEntries = new List<DictEntry>();
		Dictionary<DictEntry, bool> _seenNewEntry = new Dictionary<DictEntry, bool>();

		// List of comments which have changed and need to be updated.
		List<DictEntry> _modifiedComments = new List<DictEntry>();

		public DictUpdateManager(Dictionary dict)
            {
                _dict = dict;
                foreach (DictEntry ent in dict)
			{
                    try
                    {
				        // Throws on an entry equal to one already added (same context, source and
				        // additional contexts), naming it.
				        _isCurrent.Add(ent, false);
                    }
                    catch (ArgumentException ex)
                    {
                        throw new ArgumentException(
                            string.Format("Error adding entry {0} in context {1}: {2}",
                                          ent.Source, ent.Context, ex.Message), ex);
                    }
			}
		}

		public void AddString(DictEntry seen)
		{
			if (_isCurrent.ContainsKey(seen))
			{
				_isCurrent[seen] = true;

				// Also check for updated comments
				foreach (KeyValuePair<DictEntry, bool> kv in _isCurrent) {
					// Finds the stored key, which still carries the comment read from the file.
					if (kv.Key.Equals(seen)) {
						if (kv.Key.Comment == seen.Comment) break;
						// A non-empty stored comment is kept when its CommentType has a higher
						// enum value than the incoming one.
						if (!String.IsNullOrEmpty(kv.Key.Comment) && kv.Key.CommentType > seen.CommentType) break;
						_modifiedComments.Add(seen);
						break;
					}
				}

			}
			else if (!_seenNewEntry.ContainsKey(seen))
			{
				// Copied so that setting Type does not touch the caller's object.
				DictEntry newEntry = new DictEntry(seen);
				newEntry.Type = TranslationType.Unfinished;
				_newEntries.Add(newEntry);
				_seenNewEntry.Add(newEntry, true); //We don't need to know if it's current, b/c it is :-)
			}
		}
		
		public void ApplyChanges()
		{
			// Must run first, so masked entries are gone and their translations are moved before
			// the obsolete pass.
			removeMultiNameDups();

			List<DictEntry> entriesToDelete = new List<DictEntry>();
				
			foreach (DictEntry entry in _dict)
			{
				if (_isCurrent[entry])
				{
					if (entry.Type == TranslationType.Obsolete)
					{
						Console.WriteLine ("Re-awakened obsolete message \"{0}\" in {1}", entry.Source, commify(entry.AllContexts));
						entry.Type = TranslationType.Unfinished;
					}

					// Refresh comment, if needed
					if (_modifiedComments.Contains(entry))
					{
						// IndexOf matches by Equals, so the first recorded seen entry for this
						// context and source supplies the comment.
						entry.Comment = _modifiedComments[_modifiedComments.IndexOf(entry)].Comment;
					}
				}
				else
				{
                    //If the message was obsolete to begin with we don't have anything more to do here.
                    if (entry.Type == TranslationType.Obsolete) { continue; }
                    
					// Normal entries keep their translation as Obsolete. Unfinished ones carry
					// nothing worth keeping and are deleted.
					if (entry.Type == TranslationType.Normal)
					{
						Console.WriteLine ("Obsoleted message \"{0}\" in {1}", entry.Source, commify(entry.AllContexts));
						entry.Type = TranslationType.Obsolete;
					}
					else if (entry.Type == TranslationType.Unfinished)
					{
						Console.WriteLine ("Removed untranslated message \"{0}\" from {1}", entry.Source, commify(entry.AllContexts));
						entriesToDelete.Add(entry);
					}
				}
			}

			//I might be able to do this in one loop, but meh.
			//Besides, it's generally frowned on to modify a collection while iterating over it.
			foreach (DictEntry entry in entriesToDelete)
				_dict.Remove(entry);

			// Appended after the deletions; new entries never pass through the obsolete pass.
			foreach (DictEntry entry in _newEntries)
			{
				_dict.Add(entry);
				Console.WriteLine ("Added new message \"{0}\" to {1}", entry.Source, commify(entry.AllContexts));
			}
		}

		// Convert a list into a string.
		// A string.Join equivalent which doesn't require an array input, instead built from a
		// list of strings
		private string commify(IEnumerable<string> items)
		{
			StringBuilder sb = new StringBuilder();
			foreach (string ctname in items)
			{
				sb.AppendFormat("{0}, ", ctname);
			}
			
			if (sb.Length > 0)
				sb.Length -= 2;
			
			return sb.ToString();
		}

		// Concatenate lists (I suppose I could use LINQ)
		private IEnumerable<T> Concatenate<T>(IEnumerable<T> a, IEnumerable<T> b)
		{
			foreach (T item in a)
			{
				yield return item;
			}
			foreach (T item in b)
			{
				yield return item;
			}
		}

		// Remove or relocate entries which appear in multiple contexts
		private void removeMultiNameDups()
		{
			Dictionary<DictEntry, bool> dictDeleteList = new Dictionary<DictEntry, bool>();
			Dictionary<DictEntry, bool> newDeleteList = new Dictionary<DictEntry, bool>();

			Dictionary<string, List<DictEntry>> sourceHash = null;
			// The following is quite slow, there should probably be a better way.
			foreach (DictEntry mtctEntry in Concatenate(_dict, _newEntries))
			{
				if (mtctEntry.AdditionalContexts.Count > 0)
				{
					// Built lazily, only once some entry has additional contexts. It indexes both
					// lists as they stand before any removal.
					if (sourceHash == null) sourceHash = collateBySource(Concatenate(_dict, _newEntries));

					//This may not be the most elegant way, but it should work.
					List<string> mtct = new List<string>(mtctEntry.AllContexts);
					foreach (DictEntry otherEntry in sourceHash[mtctEntry.Source])
					{
						if (!otherEntry.Equals(mtctEntry))
						{
							List<string> ctspace = new List<string>(otherEntry.AllContexts);
							// Masked when every context of the other entry lies in the multi-name
							// entry. For example "A" is masked by "A, B".
							if (isSubsetOf(ctspace, mtct))
							{
								// We merge the first Entry if there are translations.
								if (_dict.Contains(otherEntry))
								{
									// Keyed by entry so repeats collapse. Removal waits until the
									// loop ends, since both lists are being enumerated.
									dictDeleteList[otherEntry] = true;

									Console.WriteLine("{2} Message {0} in {1} is masked by a multi-name context, moving translation.", 
										otherEntry.Source, commify(otherEntry.AllContexts), _dict[otherEntry].Type); 
									
									// The translation moves only into an empty slot. A differing
									// translation stops the update with an exception.
									if (String.IsNullOrEmpty(mtctEntry.Translation))
									{
										mtctEntry.Translation = _dict[otherEntry].Translation;
										mtctEntry.Type = _dict[otherEntry].Type;
									}
									else if (mtctEntry.Translation != _dict[otherEntry].Translation)
									{
										throw new InvalidOperationException(
											String.Format("Translation conflict when merging {0} from {1} into a multi-name context.  Original has {2}, new context has {3}.", 
												otherEntry.Source, otherEntry.Context, _dict[otherEntry].Translation, mtctEntry.Translation));
									}
									// Else the translations match, and we lose nothing.
								}

								if (_newEntries.Contains(otherEntry))
								{
									newDeleteList[otherEntry] = true;
								}
							}
						}
					}
				}
			}

			foreach (DictEntry ent in dictDeleteList.Keys)
			{
				// Removal goes through Equals, so any equal entry counts.
				if (!_dict.Remove(ent))
				{
					throw new InvalidOperationException(String.Format("Failed to remove {0} from {1} in existing dictionary", ent.Source, commify(ent.AllContexts)));
				}
			}

			foreach (DictEntry ent in newDeleteList.Keys)
			{
				if (!_newEntries.Remove(ent))
				{
					throw new InvalidOperationException(String.Format("Failed to remove {0} from {1} in new dictionary", ent.Source, commify(ent.AllContexts)));
				}
			}
		}

		// Returns true if every element in subset is also contained in set.
		private bool isSubsetOf(List<string> subset, List<string> set)
		{
			foreach (string str in subset)
			{
				if (!set.Contains(str))
				{
					return false;
				}
			}
			return true;
		}

		private Dictionary<string, List<DictEntry>> collateBySource(IEnumerable<DictEntry> entries)
		{
			Dictionary<string, List<DictEntry>> retval = new Dictionary<string, List<DictEntry>>();
			List<DictEntry> collection;
			foreach (DictEntry ent in entries)
			{
				if (!retval.TryGetValue(ent.Source, out collection))
				{
					collection = new List<DictEntry>();
					retval.Add(ent.Source, collection);
				}
				collection.Add(ent);
			}

			return retval;
		}
	}
}
