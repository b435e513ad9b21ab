/*
 * Holds a troubleshooting report as a tree of plain classes: TroubleShootData points to one object
 * per section of the form, each section keeps its answers as strings, and the two LED sections sit
 * one level deeper. No class has any logic. Every class keeps its implicit public parameterless
 * constructor and read-write properties, which is what lets XmlSerializer build and fill the tree.
 */
namespace SoftstarterBL.Variables
{
    /// <summary>
    /// A troubleshooting report or draft as the troubleshoot screen fills it and saves it with
    /// XmlSerializer.
    /// </summary>
    public class TroubleShootData
    {
        /// <summary>
        /// Each section is null until something assigns it. XmlSerializer writes no element for a
        /// null section, and a missing element leaves the property null when the file is read, so
        /// code that reads the report must check every section before using it.
        /// </summary>
        public SiteInfo SiteInfoData { get; set; }
        public GeneralInfo GeneralInfoData { get; set; }
        public FaultDescription FaultDescriptionData { get; set; }
        public SoftstarterData SoftstarterData { get; set; }
        public FieldBus FieldBusData { get; set; }
    }

    /// <summary>
    /// XmlSerializer names each element after its property, so renaming any property here stops
    /// files saved under the old name from filling that property.
    /// </summary>
    public class SiteInfo
    {
        public string CustomerName { get; set; }
        public string CustomerContactPerson { get; set; }
        public string CustomerPhone { get; set; }
        public string CustomerEmail { get; set; }
        public string CustomerCountry { get; set; }
        public string DRAVEVIOContactPerson { get; set; }
        public string DRAVEVIOPhone { get; set; }
        public string DRAVEVIOEmail { get; set; }
        public string DRAVEVIOCountry { get; set; }
    }

    public class GeneralInfo
    {
        /// <summary>
        /// Every value is a string, numbers included, so the form's text is saved exactly as typed,
        /// with no parsing, unit conversion or range check.
        /// </summary>
        public string MainBoardSerialNum { get; set; }
        public string MainBoardRevision { get; set; }
        public string AppFirmwareVersion { get; set; }
        public string BootFirmwareVersion { get; set; }
        public string CommInterfaceVersion { get; set; }
        public string SoftstarterType { get; set; }
        public string SoftstarterID { get; set; }
        public string OrderCode { get; set; }
        public string SerialNum { get; set; }
        public string PONumber { get; set; }
        public string CommisionDate { get; set; }
        public string ProductRepaired { get; set; }
        public string MainsVoltage { get; set; }
        public string MainsFrequency { get; set; }
        public string ControlSupplyVoltage { get; set; }
        public string ControlSupplyFrequency { get; set; }
        public string ControlVoltage { get; set; }
        /// <summary>
        /// Units are kept in fields of their own, so ControlVoltage and MotorRatedPower hold only
        /// the figures the user typed.
        /// </summary>
        public string ControlVoltageUnits { get; set; }
        public string MotorRatedCurrent { get; set; }
        public string MotorRatedPower { get; set; }
        public string MotorRatedPowerUnits { get; set; }
        public string OperationalCurrent { get; set; }
        public string EstimatedAccelTime { get; set; }
        public string LoadType { get; set; }
        public string ConnectionType { get; set; }
        public string BypassContactor { get; set; }
        public string LineContactor { get; set; }
        public string Capacitor { get; set; }
        public string SlipringMotor { get; set; }
        public string ShortCktProtection { get; set; }
        /// <summary>
        /// Only the path text goes into the XML, not the file it names, so the report depends on
        /// that file staying where it was.
        /// </summary>
        public string CktDiagramPath { get; set; }
    }

    public class FaultDescription
    {
        public string UnitWorked { get; set; }
        public string FaultReason { get; set; }
        public string OperationalTime { get; set; }
        public string Description { get; set; }
    }

    public class SoftstarterData
    {
        public string FaultCode { get; set; }
        public string ParameterReportPath { get; set; }
        public string EventlogReportPath { get; set; }
        /// <summary>
        /// FieldBus has a property of the same name with another type; the two do not clash because
        /// each is read under its own parent element.
        /// </summary>
        public SoftstarterLEDStatus LEDStatusData { get; set; }
    }

    public class SoftstarterLEDStatus
    {
        public string Ready { get; set; }
        public string Run { get; set; }
        public string Protection { get; set; }
        public string Fault { get; set; }
    }

    public class FieldBus
    {
        public string FieldbusUsed { get; set; }
        public string FieldbusSerialNum { get; set; }
        public string PLC { get; set; }
        public string FieldbusType { get; set; }
        public FieldbusLEDStatus LEDStatusData { get; set; }
    }

    public class FieldbusLEDStatus
    {
        public string UpperGreen { get; set; }
        public string UpperRed { get; set; }
        public string LowerGreen { get; set; }
        public string LowerRed { get; set; }
    }
}
