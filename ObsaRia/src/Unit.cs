/*
 * Describes one unit as an index, an ID string and a description, each of which can be read and
 * written through its property.
 */
using System;
namespace ObsaRia
{
    /// <summary>
    /// holds unit info
    /// </summary>
    public class Unit
    {
        private Int16 intIndex;
        private String stringID;
        /// <summary>
        /// The constructor does not set Description, so it stays null until its property is
        /// assigned.
        /// </summary>
        private String stringDescription;

        /// <summary>
        /// Index-identifier of this unit.
        /// </summary>
        public Int16 Index
        {
            get
            {
                return intIndex;
            }
            set
            {
                intIndex = value;
            }
        }
        public String ID
        {
            get
            {
                return stringID;
            }
            set
            {
                stringID = value;
            }
        }
        public String Description
        {
            get
            {
                return stringDescription;
            }
            set
            {
                stringDescription = value;
            }
        }

        /// <summary>
        /// Param Constructor
        /// </summary>
        /// <param name="index"></param>
        /// <param name="strID"></param>
        public Unit(Int16 index, String strID)
        {
            // Only the index and the ID are filled here, and both can later be replaced through
            // their setters.
            intIndex = index;
            stringID = strID;

        }
    }
}
