namespace ObsaRia
{
    /// <summary>
    /// Because equality is by reference, this group must be the same instance that was stored to be
    /// found as a dictionary key.
    /// </summary>
    public class ParameterSymbolGroup
    {
        #region "Declarations"
        
        short nIndex = 0;

        public short Index
        {
            get
            {
                return this.nIndex;
            }
        }

        // Carries the name of the Parameter symbol group e.g Energy Measurements, Timing Parameters, Thresholds - PST-X - based on name one can sort it into Tab/Page
        string strName = "";
        
        public string Name
        {
            get { return this.strName; }
            set { this.strName = value; }
        }

        #endregion

        #region "Methods"
        public ParameterSymbolGroup(short index, string name)
        {
            this.nIndex = index;
            this.strName = name; 
        }
        #endregion
    }
}
