namespace ObsaRia
{
    /// <summary>
    /// Event ids of the PSE event log. Faults and protections carry the flag
    /// PSE_EF_TYPE_FAULT_PROTECTION; the low bits number the event.
    /// </summary>
    public enum PSEEventID : ushort
    {
        PSE_EF_TYPE_FAULT_PROTECTION = 0x8000,
        PSE_EF_START_TEST,
        PSE_EF_SPEED_GOVERNOR_FAILURE,
        PSE_EF_INTERNAL_FAULT,
        PSE_EF_RELAY_FAILURE,
        PSE_EF_SPEED_SWITCH,
        PSE_EF_AUTO_BRAKE_TIME,
        PSE_EF_MOTOR_STALL,
        PSE_EF_SUPPLY_FREQUENCY,
        PSE_EF_MOTOR_CONNECT,
        PSE_EF_PHASE_UNBALANCE,
        PSE_EF_OVER_TEMPERATURE,
        PSE_EF_OVER_CURRENT,
        PSE_EF_UNDER_CURRENT
    }
}
