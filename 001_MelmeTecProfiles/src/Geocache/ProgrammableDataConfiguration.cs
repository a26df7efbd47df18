/*
 * Keeps one enable flag per programmable data type and maps the data IDs onto them. All four flags
 * start false, and IsEnabled and SetEnable translate Latitude, Longitude, Hint and LoggedVisits to
 * the matching flag, so callers can query or toggle a type by its ID.
 */
using System.ComponentModel;
using MelmeTec.Types;

namespace MelmeTec.Profiles.Geocache
{
    /// <summary>
    /// This class stores configuration parameters (namely, which programmable data page are enabled).
    /// </summary>
    public class ProgrammableDataConfiguration : BindableObject
    {
        #region Properties

        /// <summary>
        /// Each of the four flags below has the same shape: a backing field read by the getter and
        /// written through Set with the property's name.
        /// </summary>
        private bool latitudeDataEnabled;
        [DisplayName("Enable Latitude Data")]
        public bool LatitudeDataEnabled
        {
            get
            {
                return latitudeDataEnabled;
            }
            set
            {
                Set(ref latitudeDataEnabled, value, nameof(LatitudeDataEnabled));
            }
        }

        private bool longitudeDataEnabled;
        [DisplayName("Enable Longitude Data")]
        public bool LongitudeDataEnabled
        {
            get
            {
                return longitudeDataEnabled;
            }
            set
            {
                Set(ref longitudeDataEnabled, value, nameof(LongitudeDataEnabled));
            }
        }

        private bool hintDataEnabled;
        [DisplayName("Enable Hint Data")]
        public bool HintDataEnabled
        {
            get
            {
                return hintDataEnabled;
            }
            set
            {
                Set(ref hintDataEnabled, value, nameof(HintDataEnabled));
            }
        }

        private bool loggedVisitsDataEnabled;
        [DisplayName("Enable Logged Visits Data")]
        public bool LoggedVisitsDataEnabled
        {
            get
            {
                return loggedVisitsDataEnabled;
            }
            set
            {
                Set(ref loggedVisitsDataEnabled, value, nameof(LoggedVisitsDataEnabled));
            }
        }

        #endregion Properties

        #region Constructors / Initialization

        // Constructor
        internal ProgrammableDataConfiguration()
        {
            // Every data type starts disabled until SetEnable or a property setter turns it on.
            LatitudeDataEnabled = false;
            LongitudeDataEnabled = false;
            HintDataEnabled = false;
            LoggedVisitsDataEnabled = false;
        }

        #endregion Constructors / Initialization

        #region Methods

        /// <summary>
        /// Maps an ID to its flag; Invalid, or any byte value outside the four named IDs, reports
        /// false, so such data is never treated as enabled.
        /// </summary>
        internal bool IsEnabled(ProgrammableData.ID dataID)
        {
            switch (dataID)
            {
                case ProgrammableData.ID.Latitude:
                    return LatitudeDataEnabled;

                case ProgrammableData.ID.Longitude:
                    return LongitudeDataEnabled;

                case ProgrammableData.ID.Hint:
                    return HintDataEnabled;

                case ProgrammableData.ID.LoggedVisits:
                    return LoggedVisitsDataEnabled;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Sets the flag for a known ID through its property; an Invalid or unnamed ID is ignored,
        /// leaving every flag as it was.
        /// </summary>
        internal void SetEnable( ProgrammableData.ID dataID, bool enable )
        {
            switch (dataID)
            {
                case ProgrammableData.ID.Latitude:
                    LatitudeDataEnabled = enable;
                    break;

                case ProgrammableData.ID.Longitude:
                    LongitudeDataEnabled = enable;
                    break;

                // For example, SetEnable(ID.Hint, true) sets HintDataEnabled, after which
                // IsEnabled(ID.Hint) returns true.
                case ProgrammableData.ID.Hint:
                    HintDataEnabled = enable;
                    break;

                case ProgrammableData.ID.LoggedVisits:
                    LoggedVisitsDataEnabled = enable;
                    break;

                default:
                    break;

            }
        }

        /// <summary>
        /// Returns an empty string, so the object shows no text where ToString is used.
        /// </summary>
        public override string ToString()
        {
            return "";
        }
        
        #endregion Methods
    }
}
