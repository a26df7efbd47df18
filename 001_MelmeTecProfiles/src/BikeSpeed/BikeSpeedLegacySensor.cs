using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using ANT_Managed_Library;
using System;

namespace MelmeTec.Profiles.BikeSpeed
{

    /// <summary>
    /// Implementation of the legacy ANT+ device profile for the Bike Speed Sensor.
    /// </summary>
    [ProfileInformation(Version = "1.3", Icon = "BikeSpeedIcon132.png")]
    [DisplayName("Bike Speed Sensor (Legacy)")]
    public class BikeSpeedLegacySensor : BaseBikeSpeedSensor
    {

        /// <summary>
        /// Provides explanations of values in the legacy data page.
        /// </summary>
        [Category("Data Pages")]
        [ExpandableObject]
        [DisplayName("Legacy Data")]
        public LegacyPage LegacyData { get; private set; }


        /// <summary>
        /// Instantiate a legacy bike speed sensor.
        /// </summary>
        /// <param name="channel">The ANT channel to use</param>
        /// <param name="network">The ANT network on which to operate</param>
        public BikeSpeedLegacySensor(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // The legacy profile uses its own transmission type, so it has to be set here, before
            // the channel is opened.
            ChannelParameters.TransmissionType = BikeSpeed.LegacyTransmissionType;
            LegacyData = new LegacyPage();
            PageList.Add(LegacyData);
        }
        /// <summary>
        /// Legacy sensors send only the legacy page: no scheduler, no background pages and no page
        /// toggling.
        /// </summary>
        internal override void EncodeTransmissions(byte[] txBuffer)
        {
            LegacyData.Encode(txBuffer);
        }
    }
}
