using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;
using System.IO;

namespace Melviren.UpdateDictionary
{
	/// <summary>
	/// A Qt TS file in memory: message entries, plus the contexts seen on reading, which keep their
	/// order on writing.
	/// </summary>
	public class Dictionary : IEnumerable<DictEntry>
	{
		// Stores all the dictionary entries
		List<DictEntry> _dict = new List<DictEntry>();
		
		//Stores the context names read from .ts.  These will be maintained where appropriate by the writer.
		List<DictEntry> _readContexts = new List<DictEntry>();
		
		public Dictionary() { } 
		
		public Dictionary(TextReader originalDictionaryText) { 
			Read (originalDictionaryText);
		}
		
		/// <summary>
		/// Read the specified original dictionary.  This is mostly boilerplate Qt TS/XML.  It will also handle obsolete and unfinished dictionary messages.
		/// Any deviations from this strict interpretation will throw exceptions.
		/// </summary>
		/// <param name='originalDictionaryText'>
		/// Input text for .ts file
		/// </param>
		/// <exception cref='ArgumentException'>
		/// Is thrown for unexpected input.  Includes some error messages.
		/// </exception>
		public void Read(TextReader originalDictionaryText)
		{
			// Empty input leaves the dictionary empty rather than failing in the XML reader.
			if (originalDictionaryText.Peek() == -1)
			{
				Console.WriteLine("Empty file, not reading");
				return;
			}

			XmlReaderSettings settings = new XmlReaderSettings();
			// TS files open with a DOCTYPE, so DTDs must be allowed. With no resolver, nothing
			// external is fetched.
			settings.ProhibitDtd = false;
			settings.XmlResolver = null;

			using( XmlReader reader = XmlReader.Create(originalDictionaryText, settings) ) {
                reader.Read();
		        // A self-closing <TS/> holds no contexts.
		        if (reader.IsEmptyElement) return;
				reader.ReadStartElement("TS");
				if (reader.EOF) return;
				
				while(reader.IsStartElement())
				{
					reader.ReadStartElement("context");
					string contextName;
                    List<string> additionalContexts = new List<string>();
                    reader.MoveToContent();
                    // With multiname elements, the first becomes Context and the rest become
                    // AdditionalContexts. The check on LocalName ensures at least one.
                    if (reader.LocalName == "multiname")
                    {
                        while (reader.Name == "multiname")
                        {
                            reader.ReadStartElement("multiname");
                            additionalContexts.Add(reader.ReadString());
                            reader.ReadEndElement();
                            reader.MoveToContent();
                        }
                        contextName = additionalContexts[0];
                        additionalContexts.RemoveAt(0);
                    }
                    else
                    {
                        reader.ReadStartElement("name");
                        contextName = reader.ReadString();
                        reader.ReadEndElement();
                    }
					
					while(reader.IsStartElement())
					{
						reader.ReadStartElement("message");
						reader.ReadStartElement("source");
						
						// Every message in this context shares the same additionalContexts list
						// instance.
						DictEntry ent = new DictEntry(contextName, reader.ReadString(), additionalContexts);
                        _readContexts.Add(new DictEntry(contextName, reader.ReadString(), additionalContexts));
						reader.ReadEndElement();
						
						if (!reader.IsStartElement("translation")) throw new ArgumentException("Expected start of translation for " + ent.Source + " in context " + ent.Context);
						// If any attribute is present, type must be "unfinished" or "obsolete".
						// With no attributes, Type keeps its default.
						if (reader.AttributeCount > 0) {
							string typestr = reader.GetAttribute("type");
							if (typestr == "unfinished") 
							{
								ent.Type = TranslationType.Unfinished;
							}
							else if (typestr == "obsolete") 
							{
								ent.Type = TranslationType.Obsolete;
							}
							else throw new ArgumentException("Bad value " + typestr + " for type of translation for " + ent.Source + " in context " + ent.Context);
						}
						// An empty <translation/> leaves Translation null.
						if (!reader.IsEmptyElement)
						{
							reader.Read();
							ent.Translation = reader.ReadString();
							reader.ReadEndElement();
						}
						else 
						{
							reader.Read();	
						}

						
						// The comment is optional and is only looked for after the translation.
						if (reader.ReadToNextSibling("comment")) {
							if (reader.HasAttributes) {
								// Type names match case-insensitively. Unknown names fall back to
								// NotSpecified.
								ent.CommentType = getCommentType(reader.GetAttribute("type"));
							}
							else {
								ent.CommentType = CommentType.NotSpecified;
							}
							ent.Comment = reader.ReadString();
							reader.ReadEndElement();
						}
						
						reader.ReadEndElement();
						
						_dict.Add(ent);
					}
					reader.ReadEndElement();
				}
				reader.ReadEndElement();
			}
		}
		
		/// <summary>
		/// WriteTo the specified output.
		/// </summary>
		/// <param name='output'>
		/// Text Writer
		/// </param>
		public void WriteTo(TextWriter output)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;
			settings.IndentChars = "    ";
			settings.Encoding = Encoding.UTF8;

			// Messages are written sorted by Source, so output order does not depend on merge
			// order.
			orderDictBySource();

			using ( XmlWriter writer = XmlWriter.Create(output, settings) ) {
				// Writes the DOCTYPE that Read expects to find.
				writer.WriteDocType("TS", null, null, null);
				writer.WriteStartElement("TS");
				foreach (DictEntry con in GetContextList ()) { 
					writer.WriteStartElement("context");
                    if (con.AdditionalContexts.Count > 0)
                    {
                        // The primary context is written first, so Read restores it as Context.
                        writer.WriteElementString("multiname", con.Context);
                        foreach (string ctname in con.AdditionalContexts)
                        {
                            writer.WriteElementString("multiname", ctname);
                        }
                    }
                    else
                    {
                        writer.WriteElementString("name", con.Context);
                    }

					foreach (DictEntry ent in _dict)
                    {
                        // Messages are grouped by context ID. Entries with an empty Source are not
                        // written.
                        if (contextUniqueID(ent) == contextUniqueID(con) && ent.Source != "")
						{
							writer.WriteStartElement("message");
								writer.WriteElementString("source", ent.Source);
								writer.WriteStartElement("translation");
								switch(ent.Type)
								{
									case TranslationType.Obsolete:
										writer.WriteAttributeString("type", "obsolete");
										break;
									case TranslationType.Unfinished:
										writer.WriteAttributeString("type", "unfinished");
										break;
									case TranslationType.Normal:
										break;
								}
								writer.WriteString(ent.Translation);
								writer.WriteEndElement();
								if (!String.IsNullOrEmpty(ent.Comment)) {
									writer.WriteStartElement("comment");
									if (ent.CommentType != CommentType.NotSpecified) {
										// Lowercased enum name, which getCommentType parses back
										// case-insensitively.
										writer.WriteAttributeString("type", Enum.GetName(typeof(CommentType), ent.CommentType).ToLower());
									}
									writer.WriteString(ent.Comment);
									writer.WriteEndElement();
								}
								
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
				}
				
				writer.WriteEndElement();
			}

		}
		
		// Return enum from string
		private CommentType getCommentType(string name)
		{
			CommentType result = CommentType.NotSpecified;
			foreach (string en in System.Enum.GetNames(typeof(CommentType))) 
			{
				if (name.ToLower() == en.ToLower()) result = (CommentType)System.Enum.Parse(typeof(CommentType), en);
			}
			return result;
		}
		
		private void orderDictBySource()
		{
			_dict.Sort((DictEntry a, DictEntry b) => a.Source.CompareTo(b.Source));
		}
		
		// Make each context dictionary entry unique for purposes of combining multicontexts
		private string contextUniqueID(DictEntry ent)
		{
			// "A" with additional ["B", "C"] gives "A, B, C". The same contexts in a different
			// order give a different ID.
			string retval = ent.Context;
			foreach (string addctname in ent.AdditionalContexts) {
				retval = retval + ", " + addctname;
			}
			return retval;
		}
		
		//Preserve the order of the contexts when writing out, building the list is a little tricky.
		//This process could certainly be optimized.
		private IEnumerable<DictEntry> GetContextList()
		{
			//Build the list of current contexts
			Dictionary<string, DictEntry> currentContexts = new Dictionary<string, DictEntry>();
			// The first entry met for each ID stands for that context.
			Dictionary<string, bool> added = new Dictionary<string, bool>();
			foreach (DictEntry ent in _dict)
            {
                string contextid = contextUniqueID(ent);
				if (!added.ContainsKey(contextid)) {
					currentContexts.Add(contextid, ent);
					added.Add(contextid, true);
				}
			}
			
			if (_readContexts.Count > 0)
			{
			
				// Aliases _readContexts, so removals and insertions here change the stored read
				// order for later writes.
				List<DictEntry> contexts = _readContexts;
				
				//Remove context entries which no longer exist 
				List<DictEntry> toRemove = new List<DictEntry>();
				foreach (DictEntry con in _readContexts) {
					DictEntry dummy;
					if (!currentContexts.TryGetValue(contextUniqueID(con), out dummy)) {
						toRemove.Add(con);
					}
					else {
						currentContexts.Remove(contextUniqueID(con));
					}
				}
				
				foreach (DictEntry con in toRemove) {
					contexts.Remove(con);
				}
				
				//Add new context entries at the proper position.
				//This alogrithm is sketchy but basically works - 
                //We do string sorting to keep contexts appearing in order.
                //They are also occasionally added near their siblings.
				foreach (DictEntry con in currentContexts.Values) {
					int insertIndex = contexts.Count;
                    string conid = contextUniqueID(con);
					
                    // Find the position for insertion
					for (int i = 0; i < _readContexts.Count; i++) {
						// A new context goes before the first read context whose ID sorts after
						// it. Read ["A", "C"] plus new "B" gives ["A", "B", "C"]. If none sorts
						// after, it goes at the end.
						if (string.Compare(conid, contextUniqueID(_readContexts[i])) < 0)
						{
							insertIndex = i;
							break;
						}
					}
					
					if (insertIndex <= contexts.Count)
						contexts.Insert(insertIndex, con);
					else 
						contexts.Add(con);
				}
				
				return contexts;
			}
			else {
				//No input target contexts, we won't bother to sort contexts
				return new List<DictEntry>(currentContexts.Values);
			}
		}
		
		public int Count { get { return _dict.Count; } }
		public DictEntry this[int index] { get { return _dict[index]; } }
		
		// Retrieve an entry from the dictionary.  Not optimized at all, beware.
		public DictEntry this[DictEntry key] { 
			// Linear scan by Equals. Throws ArgumentException when nothing matches.
			get { 
				foreach (DictEntry entry in this)
				{
					if (entry.Equals(key)) 
					{
						return entry;
					}
				}
				throw new ArgumentException("Entry not found");
			} 
		}
		
		public IEnumerator<DictEntry> GetEnumerator()
		{
			return _dict.GetEnumerator();
		}
		
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		// Let's not use this for merging.
		// Provided here just in case.
		public void Add(DictEntry entry)
		{
			_dict.Add(entry);
		}
		
		public bool Contains(DictEntry key)
		{
			foreach (DictEntry entry in this)
			{
				if (entry.Equals(key))
				{
					return true;
				}
			}
			return false;
		}
		
		public bool Remove(DictEntry entry)
		{
			// Removes the first entry equal by context, source and additional contexts.
			return _dict.Remove(entry);
		}
	}

}
