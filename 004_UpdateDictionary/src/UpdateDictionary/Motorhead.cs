/*
 * Turns text into a variant in which listed Latin letters are replaced by forms with a diaeresis,
 * one character at a time; Program uses it to fill mu-mo dictionaries. The lookup table is built
 * on the first Format call and reused afterwards.
 */
using System.Collections.Generic;
using System.Text;

namespace Melviren.UpdateDictionary
{
    class Motorhead
    {
        /// <summary>
        /// Characters not in the table, such as digits and spaces, pass through unchanged: "Hello"
        /// becomes "Ḧëllö".
        /// </summary>
        public static string Format(string src)
        {
            if (_motorhead == null) { makeMotorheadDict(); }
            StringBuilder newText = new StringBuilder(src.Length);
            foreach (char ch in src)
            {
                char newCh;
                if (_motorhead.TryGetValue(ch, out newCh))
                {
                    newText.Append(newCh);
                }
                else
                {
                    newText.Append(ch);
                }
            }

            return newText.ToString();
        }

        /// <summary>
        /// Null until makeMotorheadDict fills it. It maps each letter to a single replacement char,
        /// so the output has the same length as the input.
        /// </summary>
        static Dictionary<char, char> _motorhead;

        private static void makeMotorheadDict()
        {
            _motorhead = new Dictionary<char, char>(24);
            _motorhead.Add('A', 'Ä');
            _motorhead.Add('E', 'Ë');
            _motorhead.Add('I', 'Ï');
            _motorhead.Add('O', 'Ö');
            _motorhead.Add('U', 'Ü');
            _motorhead.Add('a', 'ä');
            _motorhead.Add('e', 'ë');
            _motorhead.Add('i', 'ï');
            _motorhead.Add('o', 'ö');
            _motorhead.Add('u', 'ü');
            _motorhead.Add('y', 'ÿ');
            _motorhead.Add('Y', 'Ÿ');
            _motorhead.Add('H', 'Ḧ');
            _motorhead.Add('h', 'ḧ');
            _motorhead.Add('W', 'Ẅ');
            _motorhead.Add('w', 'ẅ');
            _motorhead.Add('X', 'Ẍ');
            _motorhead.Add('x', 'ẍ');
            _motorhead.Add('t', 'ẗ');
        }
    }
}
