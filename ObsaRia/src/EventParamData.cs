/*
 * Holds group and index strings, an integer event_id, and _1033 name and help strings.
 */
namespace ObsaRia
{
    public class EventParamData
    {
        public string group { get; set; }
        public string index { get; set; }
        public int event_id { get; set; }
        public string name_1033 { get; set; }
        public string help_1033 { get; set; }
    }//End of EventParamData
}
