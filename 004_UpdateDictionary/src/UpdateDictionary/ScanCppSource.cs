/*
 * Finds MelvirenFormatMsg invocations in C/C++ source and passes each one's message text to a
 * collector, using the file name as its context. ScanDirectory walks a directory tree and reads
 * every file with a C/C++ extension into Scan. Scan tracks state across tokens: whether it is
 * inside an invocation, the delimiter nesting depth, the text gathered so far, and whether any
 * string literal was seen. Adjacent string literals in the arguments are joined into one message.
 * A comment holding the stop marker ends the scan early, and a malformed invocation throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Melmedex.Utilities;
using Melviren.UpdateDictionary;

namespace Melviren.UpdateDictionary
{
    public class ScanCppSource
    {
        /// <summary>
        /// Receives one Entry for each invocation once its closing delimiter is reached.
        /// </summary>
        private readonly IDictStringCollector _collector;

        public ScanCppSource(IDictStringCollector collector)
        {
            _collector = collector;
        }

        /// <summary>
        /// Any exception thrown partway through leaves entries added before that point in the
        /// collector.
        /// </summary>
        public void Scan(string source, string contextName)
        {
            CTokenizer tokenizer = new CTokenizer();
            tokenizer.Expression = source;

            bool isInMsg = false;
            // Nesting depth of delimiters since the macro name. For MelvirenFormatMsg("a" "b"),
            // "(" sets it to 1 and ")" drops it to 0, which emits the entry "ab".
            int argIndex = 0;
            string msgName = "";
            bool argWasString = false;
            while (tokenizer.GetToken() != TokenClass.NULL)
            {
                // The stop marker is honoured even in the middle of an invocation, and any text
                // gathered so far is dropped without an error.
                if (tokenizer.ClassOfToken == TokenClass.SINGLE_LINE_COMMENT || tokenizer.ClassOfToken == TokenClass.BLOCK_COMMENT)
                {
                    if (tokenizer.Token.Contains("DO-NOT-SCAN-FOR-MESSAGES"))
                    {
                        return;
                    }
                }
                if (tokenizer.ClassOfToken == TokenClass.IDENTIFIER &&
                    tokenizer.Token == "MelvirenFormatMsg")
                {
                    // A macro name inside its own arguments is rejected, because the state holds
                    // only one message at a time.
                    if (isInMsg)
                    {
                        throw new InvalidOperationException("Error: got the format message token while inside the format message token!");
                    }
                    isInMsg = true;
                    argIndex = 0;
                    msgName = "";
                    argWasString = false;

                    // The token right after the name must open a delimiter. The first one fetched
                    // by the loop is therefore already inside the arguments.
                    tokenizer.GetNextToken();
                    if (!isAtOpenDelimiter(tokenizer))
                    {
                        throw new ArgumentException("Error: expected opening delimiter after name, at or near " + tokenizer.AtOrNear);
                    }
                    argIndex += 1;
                }
                else if (isInMsg)
                {
                    // Open and close delimiters of any kind change the depth, so "(" and "]" are
                    // not matched against each other. Inner delimiters fall through to the check
                    // below, which accepts them.
                    if (isAtOpenDelimiter(tokenizer))
                    {
                        argIndex += 1;
                    }
                    else if (isAtCloseDelimiter(tokenizer))
                    {
                        argIndex -= 1;
                        if (argIndex == 0)
                        {
                            isInMsg = false;
                            if (!argWasString)
                            {
                                throw new ArgumentException("Arguments to macro ended without a string, at or near " + tokenizer.AtOrNear);
                            }
                            _collector.Add(new Entry(msgName, contextName, null));
                            // Skips the token check below for the final closing delimiter.
                            continue;
                        }
                    }

                    if (tokenizer.ClassOfToken == TokenClass.STRING)
                    {
                        // The quote characters are stripped and the literal is appended, so
                        // "Hello, " "world" gives "Hello, world".
                        msgName += tokenizer.Token.Trim(new char[] { '\"' });
                        argWasString = true;
                    }
                    else if (tokenizer.ClassOfToken != TokenClass.BLOCK_COMMENT &&
                             tokenizer.ClassOfToken != TokenClass.SINGLE_LINE_COMMENT &&
                             !isAtOpenDelimiter(tokenizer) && !isAtCloseDelimiter(tokenizer))
                    {
                        throw new ArgumentException(String.Format("Unexpected token \"{0}\" (type {1}) at or near {2}",
                            tokenizer.Token, tokenizer.ClassOfToken.ToString(), tokenizer.AtOrNear));
                    }
                }
            }
        }

        /// <summary>
        /// The class check means a bracket inside a string literal does not change the depth.
        /// </summary>
        private static bool isAtOpenDelimiter(CTokenizer tokenizer)
        {
            return tokenizer.ClassOfToken == TokenClass.OPERATOR_OR_DELIMITER &&
                   (tokenizer.Token == "{" || tokenizer.Token == "(" || tokenizer.Token == "[");
        }
        private static bool isAtCloseDelimiter(CTokenizer tokenizer)
        {
            return tokenizer.ClassOfToken == TokenClass.OPERATOR_OR_DELIMITER &&
                   (tokenizer.Token == "}" || tokenizer.Token == ")" || tokenizer.Token == "]");
        }

        /// <summary>
        /// Used as a set of lower-case extensions without the dot. The bool values are never read.
        /// </summary>
        private static readonly Dictionary<string, bool> c_cppExtensions = getCppExtensions();
        private static Dictionary<string, bool> getCppExtensions()
        {
            Dictionary<string, bool> result = new Dictionary<string, bool>();
            foreach (string extension in new string[] { "cpp", "cxx", "c", "hpp", "hxx", "h" })
            {
                result.Add(extension, true);
            }
            return result;
        }

        internal void ScanDirectory(string directory)
        {
            foreach (string file in Directory.GetFiles(directory))
            {
                // For example, "Main.CPP" becomes "cpp" and matches. A file with no extension
                // gives an empty string and is skipped.
                string extension = Path.GetExtension(file).ToLower().TrimStart('.');
                if (c_cppExtensions.ContainsKey(extension))
                {
                    ScanFile(file);
                }
            }
            // Subdirectories whose names begin with a dot are not entered, but files whose names
            // begin with a dot are still scanned.
            foreach (string subDirectory in Directory.GetDirectories(directory))
            {
                if (!Path.GetFileName(subDirectory).StartsWith("."))
                {
                    ScanDirectory(subDirectory);
                }
            }
        }

        private void ScanFile(string file)
        {
            Console.WriteLine("   Scanning {0} ...", file);

            string fileContents;
            // The whole file is read and the reader is disposed before tokenizing begins.
            using (StreamReader reader = new StreamReader(file))
            {
                fileContents = reader.ReadToEnd();
            }

            // Only the bare file name is the context, so files with the same name in different
            // folders share one context.
            this.Scan(fileContents, Path.GetFileName(file));
        }
    }
}
