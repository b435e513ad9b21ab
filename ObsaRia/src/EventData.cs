/*
 * String fields for one event record: event_id, event_type, c_name, and _1033 short name, text and
 * help.
 */
namespace ObsaRia
{
    public class EventData
    {
        public string event_id { get; set; }
        public string event_type { get; set; }
        public string c_name { get; set; }
        public string short_name_1033 { get; set; }
        public string text_1033 { get; set; }
        public string help_1033 { get; set; }
    }//End of EventData
}
