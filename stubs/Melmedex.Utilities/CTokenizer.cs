// Stand-in for the C tokenizer of the maker's Melmedex.Utilities library, which is not in the project
// and which no registry serves. Written from what ScanCppSource calls: it splits C/C++ source text into
// identifiers, numbers, string and character literals, comments and operators or delimiters.
using System;

namespace Melmedex.Utilities
{
    public enum TokenClass
    {
        NULL,
        IDENTIFIER,
        NUMBER,
        STRING,
        CHARACTER,
        OPERATOR_OR_DELIMITER,
        SINGLE_LINE_COMMENT,
        BLOCK_COMMENT
    }

    public class CTokenizer
    {
        private static readonly string[] c_operators =
        {
            "<<=", ">>=", "...", "->*", "::", "->", "++", "--", "<<", ">>", "<=", ">=", "==", "!=",
            "&&", "||", "+=", "-=", "*=", "/=", "%=", "&=", "|=", "^=", "##", ".*"
        };

        private string _expression = "";
        private int _position;
        private int _line = 1;
        private int _tokenLine;
        private string _token = "";
        private TokenClass _classOfToken = TokenClass.NULL;

        /// <summary>The source text to read; setting it starts again at its beginning.</summary>
        public string Expression
        {
            get { return _expression; }
            set
            {
                _expression = value ?? "";
                _position = 0;
                _line = 1;
                _token = "";
                _classOfToken = TokenClass.NULL;
            }
        }

        public string Token
        {
            get { return _token; }
        }

        public TokenClass ClassOfToken
        {
            get { return _classOfToken; }
        }

        /// <summary>Where the current token stands, for messages.</summary>
        public string AtOrNear
        {
            get { return string.Format("line {0}: \"{1}\"", _tokenLine, _token); }
        }

        public TokenClass GetToken()
        {
            GetNextToken();
            return _classOfToken;
        }

        public void GetNextToken()
        {
            SkipWhiteSpace();
            _tokenLine = _line;
            int start = _position;
            if (_position >= _expression.Length)
            {
                _token = "";
                _classOfToken = TokenClass.NULL;
                return;
            }

            char ch = _expression[_position];
            if (StartsWith("//"))
            {
                _classOfToken = TokenClass.SINGLE_LINE_COMMENT;
                while (_position < _expression.Length && _expression[_position] != '\n')
                {
                    _position++;
                }
            }
            else if (StartsWith("/*"))
            {
                _classOfToken = TokenClass.BLOCK_COMMENT;
                int end = _expression.IndexOf("*/", _position + 2, StringComparison.Ordinal);
                Advance(end < 0 ? _expression.Length : end + 2);
            }
            else if (ch == '"' || ch == '\'')
            {
                _classOfToken = ch == '"' ? TokenClass.STRING : TokenClass.CHARACTER;
                _position++;
                while (_position < _expression.Length && _expression[_position] != ch && _expression[_position] != '\n')
                {
                    int step = StartsWith("\\\r\n") ? 3 : _expression[_position] == '\\' ? 2 : 1;
                    Advance(Math.Min(_position + step, _expression.Length));
                }
                _position = Math.Min(_position + 1, _expression.Length);
            }
            else if (char.IsDigit(ch) || (ch == '.' && _position + 1 < _expression.Length && char.IsDigit(_expression[_position + 1])))
            {
                _classOfToken = TokenClass.NUMBER;
                while (_position < _expression.Length && (char.IsLetterOrDigit(_expression[_position]) || _expression[_position] == '.' || _expression[_position] == '_'
                    || ((_expression[_position] == '+' || _expression[_position] == '-') && "eEpP".IndexOf(_expression[_position - 1]) >= 0)))
                {
                    _position++;
                }
            }
            else if (char.IsLetter(ch) || ch == '_')
            {
                _classOfToken = TokenClass.IDENTIFIER;
                while (_position < _expression.Length && (char.IsLetterOrDigit(_expression[_position]) || _expression[_position] == '_'))
                {
                    _position++;
                }
            }
            else
            {
                _classOfToken = TokenClass.OPERATOR_OR_DELIMITER;
                string op = Array.Find(c_operators, o => StartsWith(o));
                _position += op == null ? 1 : op.Length;
            }
            _token = _expression.Substring(start, _position - start);
        }

        private bool StartsWith(string text)
        {
            return string.CompareOrdinal(_expression, _position, text, 0, text.Length) == 0;
        }

        // Moves to end, counting the lines passed.
        private void Advance(int end)
        {
            while (_position < end)
            {
                if (_expression[_position] == '\n')
                {
                    _line++;
                }
                _position++;
            }
        }

        private void SkipWhiteSpace()
        {
            while (_position < _expression.Length && (char.IsWhiteSpace(_expression[_position]) || StartsWith("\\\n") || StartsWith("\\\r\n")))
            {
                Advance(_position + 1);
            }
        }
    }
}
