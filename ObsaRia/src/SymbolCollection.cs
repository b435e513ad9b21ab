using System;
using System.Collections.Generic;
using Common;

namespace ObsaRia
{
    /// <summary>
    /// collection of symbols grouped according to Group
    /// </summary>
    public class SymbolCollection
    {
        /// <summary>
        /// Duplicate detection in both AddGroup overloads depends on how ParameterSymbolGroup
        /// defines equality and hashing.
        /// </summary>
        Dictionary<ParameterSymbolGroup, List<Symbol>> dictSymbols;

        /// <summary>
        /// This counts only symbols added through AddSymbol. Lists changed through
        /// SymbolsDictionary bypass it, which is why GetSymbolsCount recounts.
        /// </summary>
        int nTotalSymbolsCount;
        string objDeviceStr;

        /// <summary>
        /// Parameterized Constructor
        /// </summary>
        public SymbolCollection(string deviceId)
        {
            objDeviceStr = deviceId;
            dictSymbols = new Dictionary<ParameterSymbolGroup, List<Symbol>>();
        }

        /// <summary>
        /// property returning the total no. of symbols in this group
        /// </summary>
        public int Count
        {
            get
            {
                return nTotalSymbolsCount;
            }
        }

        /// <summary>
        /// Expose the symbol dictionary as read only property
        /// </summary>
        public Dictionary<ParameterSymbolGroup, List<Symbol>> SymbolsDictionary
        {
            // This is the live dictionary, not a copy. Callers can add to or remove from it, and
            // Count will not follow.
            get
            {
                return dictSymbols;
            }
        }

        /// <summary>
        /// To retrun a group based on name enum as null
        /// </summary>
        /// <param name="groupName"></param>
        /// <returns></returns>
        public List<Symbol> GetSymbolsList(String groupName)
        {
            // Matching is ordinal and case-sensitive, unlike the name lookups below. The first
            // match wins, and the result is null when nothing matches.
            foreach (KeyValuePair<ParameterSymbolGroup, List<Symbol>> pair in dictSymbols)
            {
                if (pair.Key.Name == groupName)
                    return pair.Value;
            }
            return null;
        }

        /// <summary>
        /// clear the symbolstable
        /// </summary>
        public void Clear()
        {
            if (dictSymbols != null)
            {
                dictSymbols.Clear();
            }
            nTotalSymbolsCount = 0;
        }

        /// <summary>
        /// add a new group info and create list for holding symbols
        /// </summary>
        /// <param name="index"> index of the group</param>
        /// <param name="groupName">name of the group</param>
        public void AddGroup(Int16 index, string groupName)
        {
            ParameterSymbolGroup gp = new ParameterSymbolGroup(index, groupName);

            // Unlike the other overload, a duplicate is logged as a warning here rather than
            // reported to the caller.
            if (!dictSymbols.ContainsKey(gp))
            {
                List<Symbol> lstTemp = new List<Symbol>();
                dictSymbols.Add(gp, lstTemp);
            }
            else
            {
                Logger.WriteMessage(LogType.Warning, "Trying to create duplicate Symbol Group");
            }
        }

        public bool AddGroup(ParameterSymbolGroup group)
        {
            bool ret = false;
            try
            {
                // This returns true whether the group was new or already present. It returns false
                // only when an exception is thrown, such as ArgumentNullException for a null
                // group.
                if (!this.dictSymbols.ContainsKey(group))
                {
                    dictSymbols.Add(group, new List<Symbol>());
                }
                ret = true;
            }
            catch (Exception ex)
            {
                ErrorHandler.LogError(ex, false);
            }
            return ret;
        }



        /// <summary>
        /// add a new symbol to the symbols collection
        /// </summary>
        /// <param name="groupIndex">index of the group to which it belongs</param>
        /// <param name="symbol"> Symbol object</param>
        public void AddSymbol(int groupIndex, Symbol symbol)
        {
            // If no group has this index, the symbol is dropped silently and the count is left
            // unchanged. Only the first matching group receives it.
            foreach (KeyValuePair<ParameterSymbolGroup, List<Symbol>> pair in dictSymbols)
            {
                if (pair.Key.Index == groupIndex)
                {
                    pair.Value.Add(symbol);
                    nTotalSymbolsCount++;
                    break;
                }
            }
        }

        /// <summary>
        /// get a symbol from the collection
        /// </summary>
        /// <param name="symbolIndex">index of the symbol</param>
        /// <returns>Symbol object</returns>
        public Symbol GetSymbolObject(int symbolIndex)
        {
            // This returns the first symbol with that index in dictionary enumeration order, or
            // null if there is none.
            foreach (KeyValuePair<ParameterSymbolGroup, List<Symbol>> pair in dictSymbols)
            {
                foreach (Symbol sym in pair.Value)
                {
                    if (sym.Index == symbolIndex)
                    {
                        return sym;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// get a symbol from the collection
        /// </summary>
        /// <param name="symbolName">name of the symbol</param>
        /// <returns>Symbol object</returns>
        public Symbol GetSymbolObject(string symbolName)
        {
            foreach (KeyValuePair<ParameterSymbolGroup, List<Symbol>> pair in dictSymbols)
            {
                foreach (Symbol sym in pair.Value)
                {
                    // The third argument makes this a case-insensitive comparison.
                    if (String.Compare(sym.Name, symbolName, true) == 0)
                    {
                        return sym;
                    }
                }
            }
            return null;
        }

        public Int16 GetSymbolIndex(string symbolName)
        {
            foreach (KeyValuePair<ParameterSymbolGroup, List<Symbol>> pair in dictSymbols)
            {
                foreach (Symbol sym in pair.Value)
                {
                    if (String.Compare(sym.Name, symbolName, true) == 0)
                    {
                        return sym.Index;
                    }
                }
            }
            // -1 means not found, so a symbol whose own Index is -1 looks the same as a miss.
            return -1;
        }
        public String GetSymbolGroupNameFromID(int id)
        {
            // Only the exact strings "PSE" and "PSTX" are recognised; any other device ID returns
            // null. Groups are looked up in the protocol singleton's list, not in this collection.
            if (objDeviceStr == "PSE")
            {
                foreach (ParameterSymbolGroup inSymObject in SSCommunicationProtocol.Instance.ParameterSignalGroupsList)
                {
                    if (inSymObject.Index == id)
                    {
                        return inSymObject.Name;
                    }
                }
            }
            else if (objDeviceStr == "PSTX")
            {
                foreach (ParameterSymbolGroup inSymObject in SSCommunicationProtocolPSTX.Instance.ParameterSignalGroupsList)
                {
                    if (inSymObject.Index == id)
                    {
                        return inSymObject.Name;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Get symbol count.
        /// </summary>
        /// <returns>Symbol count.</returns>
        public int GetSymbolsCount()
        {
            // This walks every list, so it stays correct even when Count has drifted.
            int ret = 0;

            foreach (KeyValuePair<ParameterSymbolGroup, List<Symbol>> pair in dictSymbols)
            {
                foreach (Symbol sym in pair.Value)
                {
                    ret = ret + 1;
                }
            }
            return ret;
        }
    }
}
