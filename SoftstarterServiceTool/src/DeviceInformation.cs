/*
 * Holds one name/value text pair; InformationWindow creates one per row and adds it to its device
 * information grid.
 */
namespace SoftstarterServiceTool
{   public class DeviceInformation
    {
        private string strName;
        private string strValue;
        
        public string Name
        {
            get
            {
                return strName;
            }
            set
            {
                strName = value ;
            }
        }
        public string Value
        {
            get
            {
                return strValue;
            }
            set
            {
                strValue = value;
            }
        }        
        
    }
}
