#region

using System.ComponentModel;
using ANT_Managed_Library;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

#endregion

namespace MelmeTec.Profiles.HeartRate
{
    /// <summary>
    /// An ANT+ compatible heart rate sensor that may use the legacy communications format
    /// </summary>
    [ProfileInformation(Version = "1.13", Icon = "HeartRateIcon132.png"),
     DisplayName("Heart Rate Sensor (Legacy)")]
    public class HeartRateLegacySensor : BaseHeartRateSensor
    {
        /// <summary>
        /// Creates a HeartRateSensor with customized BasePage data
        /// </summary>
        /// <param name="channel">ANT_Channel object that will be associated with this HeartRateSensor instance</param>
        public HeartRateLegacySensor(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // The legacy page is added to the page list inherited from the base sensor.
            LegacyData = new LegacyPage();
            PageList.Add(LegacyData);
            // The sensor starts at 72 bpm, so it transmits a plausible rate before any value is
            // set.
            HeartRate = 72;
        }

        [Category("Data Pages")]
        [DisplayName("Legacy Data")]
        [ExpandableObject]
        public LegacyPage LegacyData { get; private set; }

        /// <summary>
        /// Every transmission is encoded from the legacy page only, whatever pages the base list
        /// holds.
        /// </summary>
        internal override void EncodeTransmissions(byte[] txBuffer)
        {
            LegacyData.Encode(txBuffer);
        }
    }
}
