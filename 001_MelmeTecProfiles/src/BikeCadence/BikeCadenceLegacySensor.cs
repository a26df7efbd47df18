/*
 * Sets up the inherited sensor for legacy operation: it switches the channel to the legacy
 * transmission type, registers a single legacy page, and encodes every outgoing transmission from
 * that page alone.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;

namespace MelmeTec.Profiles.BikeCadence
{
    [DisplayName("Bike Cadence Sensor (Legacy)")]        
    [ProfileInformation(Icon = "BikeCadenceIcon132.png", Version = "1.3")]
    public class BikeCadenceLegacySensor : BaseBikeCadenceSensor
    {
        public BikeCadenceLegacySensor(ANT_Managed_Library.ANT_Channel channel, Network network)
            : base(channel, network)
        {
            ChannelParameters.TransmissionType = BikeCadence.LegacyTransmissionType;
            LegacyData = new LegacyPage();
            PageList.Add(LegacyData);
        }

        [DisplayName("Legacy Data")]
        [Category("Data Pages")]
        [Xceed.Wpf.Toolkit.PropertyGrid.Attributes.ExpandableObject]
        public LegacyPage LegacyData { get; private set; }

        /// <summary>
        /// Writes only the legacy page into the buffer on each call, whatever else PageList holds.
        /// </summary>
        internal override void EncodeTransmissions(byte[] txBuffer)
        {
            LegacyData.Encode(txBuffer);
        }

    }
}
