/*
 * Holds a low_id string, integer event_id and text_1033 string.
 */
namespace ObsaRia
{
    public class EventRunData
    {
        public string low_id { get; set; }        
        public int event_id { get; set; }
        public string text_1033 { get; set; }
    }//End of EventRunData
}
