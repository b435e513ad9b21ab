using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

namespace Common
{
    public class LanguageClass
    {
        #region Language Utility functions

        /// <summary>
        /// Gets a list containing locale info's which are valid to the standard
        /// .Net culture format and are defined in the startup directory where
        /// exe is running from.
        /// 
        /// Example of list returned:
        /// [en-GB, en, es-ES, fr-FR, fr]
        /// </summary>
        /// <returns>List<CultureInfo></returns>
        public static List<CultureInfo> GetAvailableLanguages()
        {
            List<CultureInfo> listCultureInfo = new List<CultureInfo>();

            // Scans the executable's folder, whatever the working directory. A subfolder counts
            // only if its name exactly equals a culture name.
            DirectoryInfo di = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo[] directories = di.GetDirectories();
            CultureInfo[] culture = CultureInfo.GetCultures(CultureTypes.AllCultures);
            // Invariant culture is always first in the list, whatever directories exist.
            listCultureInfo.Add(CultureInfo.InvariantCulture);

            foreach (DirectoryInfo directory in directories)
            {
                foreach (CultureInfo scannedCulture in culture)
                {
                    if (directory.Name == scannedCulture.Name)
                    {
                        listCultureInfo.Add(scannedCulture);
                    }
                }
            }

            return listCultureInfo;
        }
        #endregion
    }
}
