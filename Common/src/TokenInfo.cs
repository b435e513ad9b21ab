/*
 * One token's kind, start and end indexes, line number and text.
 */
namespace Common
{
    public struct TokenInfo
    {
        public Tokentype tokentype;
        public int StartIndex;
        public int EndIndex;
        public int lineNo;
        public string token;
    }

    public enum Tokentype
    {
        /// <summary>
        /// Token kinds run from command at 0 to Operator at 6.
        /// </summary>
        command = 0,
        Signal,
        Parameter,
        Identifier,
        WhiteSpace,
        Number,
        Operator
    }
}
