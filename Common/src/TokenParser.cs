/*
 * Splits one line of text into whitespace, number, '=' operator and identifier tokens. A caller
 * sets the line and starting offset with SetSource and the line number in intLineNo, then calls
 * ParseScriptLine. ParseScriptLine asks GetNextToken, through ScanTokenAndGetInfo, for the token
 * at the current offset, moves the offset past it, and appends each non-whitespace token to
 * arlTokenCollection without clearing it first.
 */
using System;
using System.Collections;
using System.Text;
using System.Linq;

namespace Common
{
    /// <summary>
    /// Token Parser parses the source string
    /// decomposing in to more than one token and identifies the type of token
    /// </summary>
    public class TokenParser
    {
        //members
        private string strLine;
        /// <summary>
        /// Index where the next scan begins; only SetSource and a successful scan change it.
        /// </summary>
        private int intOffset;
        public ArrayList arlTokenCollection;
        /// <summary>
        /// Copied into the token template once at the start of ParseScriptLine, so it must be set
        /// before that call.
        /// </summary>
        public int intLineNo;

        //ctor
        public TokenParser()
        {
            try
            {
                //Instantiate token collection
                arlTokenCollection = new ArrayList();
            }
            catch (Exception)
            {
            }
        }

        public void SetSource(string source, int offset)
        {
            strLine = source;
            intOffset = offset;
        }

        private Boolean ScanTokenAndGetInfo(ref TokenInfo tokenInfo)
        {
            try
            {
                bool bRetVal = false;

                bRetVal = GetNextToken(intOffset, ref tokenInfo);

                if (bRetVal)
                {
                    // The next scan starts just after the token's last character, because EndIndex
                    // is inclusive.
                    intOffset = tokenInfo.EndIndex + 1;
                }

                return bRetVal;
            }
            catch (Exception)
            {
                return false;
            }

        }

        private Boolean GetNextToken(int startIndex, ref TokenInfo tokenInfo)
        {
            bool bRetVal = false;
            int nIndex = startIndex;
            try
            {
                // A token may start at any character of the line, the last one too; an empty line
                // yields no tokens.
                if (nIndex < strLine.Length)
                {
                    bRetVal = true;
                    tokenInfo.StartIndex = nIndex;
                    Char ch = strLine[nIndex];
                    if (Char.IsWhiteSpace(ch))
                    {
                        do
                        {
                            nIndex++;
                        } while (nIndex < strLine.Length && Char.IsWhiteSpace(strLine[nIndex]));

                        tokenInfo.tokentype = Tokentype.WhiteSpace;
                        tokenInfo.EndIndex = nIndex - 1;

                    }
                    else if (Char.IsNumber(ch))
                    {
                        // A token starting with a digit runs to the next whitespace, so "12=3"
                        // comes out as a single Number token.
                        do
                        {
                            nIndex++;
                        } while (nIndex < strLine.Length && !Char.IsWhiteSpace(strLine[nIndex]));
                        tokenInfo.tokentype = Tokentype.Number;
                        tokenInfo.EndIndex = nIndex - 1;

                    }
                    else if (ch == '=')
                    {
                        tokenInfo.tokentype = Tokentype.Operator;
                        tokenInfo.EndIndex = nIndex;
                    }
                    else
                    {
                        // The run continues through letters, digits, '-', '_' and any character
                        // that is neither punctuation, whitespace nor '=', and stops at other
                        // punctuation and at '='.
                        do
                        {
                            // The first character is taken unconditionally, so punctuation starts
                            // an identifier: "x(y)" yields "x", "(y" and ")".
                            ++nIndex;
                        } while (nIndex < strLine.Length &&
                                 (Char.IsLetterOrDigit(strLine[nIndex]) || strLine[nIndex] == '-' ||
                                 strLine[nIndex] == '_' ||
                                 !(Char.IsPunctuation(strLine[nIndex]) || Char.IsWhiteSpace(strLine[nIndex]) || strLine[nIndex] == '=')));

                        tokenInfo.tokentype = Tokentype.Identifier;
                        tokenInfo.EndIndex = nIndex - 1;
                    }
                }

                //construct token
                StringBuilder builder = new StringBuilder(tokenInfo.EndIndex - tokenInfo.StartIndex);
                // When no token remains, bRetVal stays false and the indices are those of the
                // previous token; the rebuilt text is not stored, because the caller's loop stops.
                for (int i = tokenInfo.StartIndex; i <= tokenInfo.EndIndex; ++i)
                {
                    builder.Append(strLine[i]);
                }
                tokenInfo.token = builder.ToString();

                return bRetVal;
            }

            catch (Exception)
            {
                return bRetVal;
            }
        }

        public void ParseScriptLine()
        {
            try
            {
                TokenInfo tokenInfo = new TokenInfo();
                tokenInfo.lineNo = intLineNo;
                // The loop ends once GetNextToken reports false, at the end of the line or after a
                // caught exception.
                while (ScanTokenAndGetInfo(ref tokenInfo) == true)
                {
                    if (tokenInfo.tokentype != Tokentype.WhiteSpace)
                    {
                        // TokenInfo is a struct, so Add stores a copy and the same local can be
                        // reused on every pass.
                        arlTokenCollection.Add(tokenInfo);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
