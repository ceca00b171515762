/*
 * Parses a field value by recursive descent, where each method handles one parser state and calls
 * the next state on the remaining text. ParseFreeText copies plain text into a composite format
 * string and swaps each {...} for a numbered placeholder. ParseExpression, ParseLookup,
 * ParseFunctionParams and ParseArgString then turn what sits inside the braces into a direct
 * reference, an array lookup or a function call. Each expression is appended to Expressions at the
 * same index as its placeholder, so ToString can rebuild the text. The builders and lists live for
 * the whole instance and nothing resets them, so calling Parse again on the same instance adds to
 * the earlier results.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace JaldeMex.Scada.EquipmentEditor.Model.Expressions
{
    /// <summary>
    /// Break a field value into text and backreferences.
    /// </summary>
    public class FieldValueParser
    {
        /// <summary>
        /// Holds the name read before any '[' or '('. It becomes a direct reference, a lookup array
        /// name, or a function name.
        /// </summary>
        private readonly StringBuilder _exprFront = new StringBuilder();
        /// <summary>
        /// Holds the text inside [ ] while a lookup is being read.
        /// </summary>
        private readonly StringBuilder _exprCont = new StringBuilder();
        /// <summary>
        /// Holds the argument being read. ParseFunctionParams and ParseArgString both append to it.
        /// </summary>
        private readonly StringBuilder _argString = new StringBuilder();
        /// <summary>
        /// Arguments finished so far, each one ended by ',' or ')'.
        /// </summary>
        private readonly List<string> _functionArgs = new List<string>();
        /// <summary>
        /// Set by a lookup or a function call when its ']' or ')' is read. It is added to the list
        /// only when the closing '}' follows.
        /// </summary>
        private TagGenExpression _expression;


        private readonly List<TagGenExpression> _expressions = new List<TagGenExpression>();
        public List<TagGenExpression> Expressions
        {
            get { return _expressions; }
        }

        /// <summary>
        /// Counts placeholders, so the nth expression gets {n} and lines up with its index in
        /// _expressions.
        /// </summary>
        private int _textFormatIndex;
        private StringBuilder _textFormat = new StringBuilder();

        public bool IsArray { get; set; }

        public override string ToString()
        {
            var format = _textFormat.ToString();
            // Each expression is inserted through its own ToString. For "a{x}b" the format is
            // "a{0}b", so the output is "a{x}b" again.
            var arg = _expressions.ToArray();

            return string.Format(format, arg);
        }

        /// <summary>
        /// Any exception from any state gives false. Expressions parsed before the error stay in
        /// the list.
        /// </summary>
        public bool Parse(string text)
        {
            try
            {
                ParseFreeText(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void ParseFreeText(string text)
        {
            // Every character costs one nested call, so recursion depth grows with the length of
            // the text. Reaching the end of the text while in free text ends the parse.
            if (text.Length > 0)
            {
                var head = text[0];
                var tail = text.Substring(1);
                //if double { or }, add encoded copy to format and continue
                if ((head == '{' && text.Length > 1 && text[1] == '{') || (head == '}' && text.Length > 1 && text[1] == '}'))
                {
                    // For input "{{" the format gains "{{{{", which string.Format turns back into
                    // "{{", so ToString keeps the escaped pair.
                    _textFormat.Append(text.Substring(0, 2));  //braces need to be encoded in format
                    _textFormat.Append(text.Substring(0, 2));  //print single brace character
                    tail = text.Substring(2);
                    ParseFreeText(tail);
                }
                else if (head == '{') //otherwise treat lone { or } as start/end of expression
                {
                    //add location of expression to format
                    _textFormat.Append(string.Format("{{{0}}}", _textFormatIndex++));
                    _exprFront.Clear();                //start a new expression buffer
                    ParseExpression(tail, false);
                }
                else if (head == '}')
                    throw new Exception("Closing } without matching opening {");
                else
                {
                    // With IsArray set, the value may hold only expressions, so the first plain
                    // character fails the parse.
                    if (IsArray) throw new Exception("No free text allowed in array spec");
                    //add text to format
                    _textFormat.Append(text.Substring(0, 1));
                    ParseFreeText(tail);
                }
            }
        }

        private void ParseExpression(string text, bool isAfterClose)
        {
            if (text.Length > 0)
            {
                var head = text[0];
                var tail = text.Substring(1);
                if (head == '}')
                {
                    // Also catches "{}" and a lookup or call with no name in front, such as
                    // "{[p]}".
                    if (_exprFront.Length == 0)
                        throw new Exception("Empty expression");
                    // Built here only for a plain name. DirectReferenceExpression throws on more
                    // than one dot, which makes Parse return false.
                    if (!isAfterClose)
                        _expression = new DirectReferenceExpression(_exprFront.ToString());
                    else
                    { }// do nothing - the expression had been already set and the _exprFront has been reused
                    Expressions.Add(_expression);
                    _exprFront.Clear();
                    _exprCont.Clear();
                    ParseFreeText(tail);
                }
                else if (isAfterClose)
                    throw new Exception("Something extra after closing ] or )");
                else if (head == '[')
                {
                    _exprCont.Clear();
                    ParseLookup(tail);
                }
                else if (head == '(')
                {
                    _exprCont.Clear();
                    _functionArgs.Clear();
                    ParseFunctionParams(tail);
                }
                else if (Char.IsLetterOrDigit(head) || head == '_' || head == '.')
                {
                    _exprFront.Append(head);
                    ParseExpression(tail, false);
                }
                else
                    throw new Exception("Unexpected character in expression.");
            }
            else
                throw new Exception("Unterminated expression.");
        }

        private void ParseLookup(string text)
        {
            if (text.Length > 0)
            {
                var head = text[0];
                var tail = text.Substring(1);
                if (Char.IsLetterOrDigit(head) || head == '_' || head == '.')
                {
                    _exprCont.Append(head);
                    ParseLookup(tail);
                }
                else if (head == ']')
                {
                    if (_exprCont.Length > 0)
                    {
                        // For "{arr[p]}" this gives LookupExpression("arr","p").
                        _expression = new LookupExpression(_exprFront.ToString(), _exprCont.ToString());
                        ParseExpression(tail, true);
                    }
                    else
                        throw new Exception("Empty [] in lookup");
                }
                else
                    throw new Exception("Unexpected character in lookup");
            }
            else
                throw new Exception("Unterminated expression.");
        }

        private void ParseFunctionParams(string text)
        {
            if (text.Length > 0)
            {
                var head = text[0];
                var tail = text.Substring(1);
                // A quote switches to ParseArgString, which keeps commas and whitespace literally
                // until the next quote.
                if (head == '\'')
                {
                    ParseArgString(tail);
                }
                else if (head == ',')
                {
                    _functionArgs.Add(_argString.ToString());
                    _argString.Clear();
                    ParseFunctionParams(tail);
                }
                else if (head == ')')
                {
                    // Even "()" adds one argument, the empty string. For "{Split('a',',')}" the
                    // arguments end up as ["a", ","].
                    _functionArgs.Add(_argString.ToString());
                    _argString.Clear();
                    // The name is passed as both the type and the name, so Create chooses the
                    // subclass from the name's prefix.
                    _expression = FunctionExpression.Create(_exprFront.ToString(), _exprFront.ToString(), _functionArgs);
                    ParseExpression(tail, true);
                }
                else if (Char.IsWhiteSpace(head)) //ignore whitespace
                {
                    ParseFunctionParams(tail);
                }
                else
                {
                    // Characters outside quotes are added to the current argument.
                    _argString.Append(head);
                    ParseFunctionParams(tail);
                }
            }
            else
                throw new Exception("Unterminated expression.");
        }

        private void ParseArgString(string text)
        {
            if (text.Length > 0)
            {
                var head = text[0];
                var tail = text.Substring(1);
                // No escape exists, so a quote always ends the argument and parsing goes back to
                // function parameters.
                if (head == '\'')
                {
                    ParseFunctionParams(tail);
                }
                else
                {
                    _argString.Append(head);
                    ParseArgString(tail);
                }
            }
            else
                throw new Exception("Unterminated expression.");
        }
    }
}
