using System.Collections.Generic;

namespace ObsaRia
{
    /// <summary>
    /// LanguageSupportandler manages the supoorted languages information in the connected target
    /// </summary>
    public class LanguageSupportHandler
    {
        #region Public Methods

        // ****************************************************************************
        // property: CurrentLanguage
        /// <summary>
        /// Current user selected language     
        /// </summary>
        ///
        // ****************************************************************************
        public string CurrentLanguage
        {
            get { return strCurrentLanguage; }
            set { strCurrentLanguage = value; }
        }
        // ****************************************************************************
        // property: LanguagesList
        /// <summary>
        /// List of languages supported in the particular motor/peripheral device
        /// </summary>
        ///
        // ****************************************************************************
        public List<string> LanguagesList
        {
            get { return lstLanguages; }
            // The setters accept any value, including null, and replace the list reference, so
            // holders of the old list see no later changes.
            set { lstLanguages = value; }
        }
        // ****************************************************************************
        // property: LanguageSupportedListTypes
        /// <summary>
        /// List of Language Support List Types supported in the particular motor/peripheral device
        /// </summary>
        ///
        // ****************************************************************************
        public List<short> LanguageSupportedListTypes
        {
            get { return lstLanguageSupportedListTypes; }
            set { lstLanguageSupportedListTypes = value; }
        }

        #endregion

        /// <summary>
        /// default Constructor
        /// </summary>
        public LanguageSupportHandler()
        {
            // Both lists start empty, not null.
            lstLanguages = new List<string>();
            lstLanguageSupportedListTypes = new List<short>();
        }

        #region Private Members

        /// <summary>
        /// Defaults to EN until set; nothing checks the value against LanguagesList.
        /// </summary>
        private string strCurrentLanguage = "EN";
        private List<string> lstLanguages;
        private List<short> lstLanguageSupportedListTypes;

        #endregion

    }//End of LanguageSupportHandler
}
