using Common;
using ObsaRia;

namespace SoftstarterBL
{
    /// <summary>
    /// Runs console command lines typed for the connected unit.
    /// </summary>
    public class ConsoleCommandManager
    {
        /// <summary>
        /// Splits the line into tokens and has the unit run it. Null when no unit is connected or
        /// the unit has no console (PSTX).
        /// </summary>
        public ConsoleCommandResponse ExecuteCommand(string commandLine)
        {
            if (BLInterface.SSCommManager == null)
            {
                return null;
            }
            TokenParser parser = new TokenParser();
            parser.SetSource(commandLine, 0);
            parser.ParseScriptLine();
            return BLInterface.SSCommManager.ExecuteConsoleCommand(commandLine, parser.arlTokenCollection);
        }
    }
}
