/*
 * Sets up the master channel and data pages that every fitness equipment device shares. The
 * constructor fills the channel parameters from the FitnessEquipment constants and the network's
 * radio frequency, builds the broadcast master, and hooks the abstract HandleTransmit and
 * HandleReceive to its reload and receive events, so each subclass supplies the per-message logic.
 * It then creates the five pages and registers them with the transmission scheduler. TurnOn and
 * TurnOff open and close the channel, and Close turns it off before disposing it.
 */
using System.ComponentModel;
using ANT_Managed_Library;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using MelmeTec.Utils;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using static MelmeTec.Profiles.FitnessEquipment.FitnessEquipment;

namespace MelmeTec.Profiles.FitnessEquipment
{
    /// <summary>
    /// Shared setup for fitness equipment: owns the master channel and its transmission schedule,
    /// with the General FE page as the main page, and keeps the equipment type, state and lap flag.
    /// </summary>
    public abstract class BaseFeDevice : Profile
    {
        #region Fields

        /// <summary>
        /// Kept so ChannelNumbers can report the channel number; each read of ChannelNumbers
        /// returns a new one-element array.
        /// </summary>
        private readonly ANT_Channel antChannel;
        FeType _feType;
        FeState _feState;
        bool _lapToggle;

        internal readonly BroadcastAntMaster<ushort> masterChannel;
        internal readonly TransmissionScheduler txScheduler;

        #endregion Fields

        #region Properties

        [Browsable(false)]
        public override byte[] ChannelNumbers { get { return new[] { antChannel.getChannelNum() }; } }

        [Category("ANT Channel Configuration")]
        [DisplayName("Channel Parameters")]
        [ExpandableObject]
        public MasterChannelParameters<ushort> ChannelParameters { get; private set; }

        [Category("Device Information")]
        [DisplayName("FE Device Type")]
        public FeType FeType
        {
            get { return _feType; }
            // Only subclasses can set the type; the property name is passed explicitly and matches
            // what CallerMemberName would supply.
            protected set { Set(ref _feType, value, "FeType"); }
        }

        [Category("Device Information")]
        [DisplayName("FE State")]
        public FeState FeState
        {
            get { return _feState; }
            set { Set(ref _feState, value, "FeState"); }
        }

        [Category("Device Information")]
        [DisplayName("Lap Toggle")]
        public bool LapToggle
        {
            get { return _lapToggle; }
            set { Set(ref _lapToggle, value, "LapToggle"); }
        }

        [Category("Data Pages")]
        [DisplayName("General FE")]
        [ExpandableObject]
        public GeneralFePage GeneralFe { get; private set; }

        [Category("Data Pages")]
        [DisplayName("General FE Settings")]
        [ExpandableObject]
        public GeneralFeSettingsPage GeneralFeSettings { get; private set; }

        [Category("Data Pages")]
        [DisplayName("General FE Metabolic")]
        [ExpandableObject]
        public GeneralFeMetabolicPage GeneralFeMetabolic { get; private set; }

        [Category("Common Data")]
        [DisplayName("Manufacturer Identification")]
        [ExpandableObject]
        public ManufacturerIdentificationPage ManufacturerID { get; private set; }

        [Category("Common Data")]
        [DisplayName("Product Information")]
        [ExpandableObject]
        public ProductInformationPage ProductInformation { get; private set; }

        #endregion Properties

        #region Constructors

        protected BaseFeDevice(ANT_Channel channel, Network network)
        {
            antChannel = channel;

            ChannelParameters = new MasterChannelParameters<ushort>();
            // Period, device type and transmission type come from FitnessEquipment constants; only
            // the frequency and device number depend on the constructor arguments.
            ChannelParameters.ChannelPeriod = FitnessEquipment.MasterChannelPeriod;
            ChannelParameters.DeviceType = FitnessEquipment.DeviceType;
            // GetByte keeps the low four bits of the lower part and shifts the upper part into
            // bits 4-7, so a lower part of 5 and an upper part of 1 would give 0x15.
            ChannelParameters.TransmissionType = BitManipulation.GetByte(FitnessEquipment.LowerTransmissionType, FitnessEquipment.UpperTransmissionType);
            ChannelParameters.RadioFrequency = network.RadioFrequency;
            ChannelParameters.DeviceNumber = MasterChannelParameters.GetAutoDeviceNumber(channel);

            masterChannel = new BroadcastAntMaster<ushort>(ChannelParameters, antChannel, network);
            LogSources.Add(masterChannel);
            // These subscriptions run in the base constructor, before any subclass constructor
            // body, so fields a subclass assigns in its own constructor are not yet set at this
            // point.
            masterChannel.ReloadTransmitBuffer += HandleTransmit;
            masterChannel.ReceivedDataPacket += HandleReceive;

            GeneralFe = new GeneralFePage();
            GeneralFeSettings = new GeneralFeSettingsPage();
            GeneralFeMetabolic = new GeneralFeMetabolicPage();
            ManufacturerID = new ManufacturerIdentificationPage();
            ProductInformation = new ProductInformationPage();

            // The General FE page fills every slot not taken by a background or supplementary
            // page; the settings and metabolic pages each go out once every 8 messages.
            txScheduler = new TransmissionScheduler(FitnessEquipment.MaximumDecimationFactor);
            txScheduler.SetMainPage(GeneralFe);
            txScheduler.AddBackgroundPage(ManufacturerID);
            txScheduler.AddBackgroundPage(ProductInformation);
            txScheduler.BackgroundInterval = FitnessEquipment.BackgroundInterval;
            txScheduler.AddSupplementaryPage(GeneralFeSettings, 8);
            txScheduler.AddSupplementaryPage(GeneralFeMetabolic, 8);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Virtual so a subclass can add steps before or after the channel opens.
        /// </summary>
        public virtual void TurnOn()
        {
            masterChannel.Open();
        }

        public virtual void TurnOff()
        {
            masterChannel.Close();
        }

        /// <summary>
        /// TurnOff runs first, and because it is virtual any subclass override runs too, so the
        /// channel is closed before it is disposed.
        /// </summary>
        internal override void Close()
        {
            TurnOff();
            masterChannel.Dispose();
        }

        /// <summary>
        /// Called with the raw buffer of each packet the master channel raises through
        /// ReceivedDataPacket.
        /// </summary>
        internal abstract void HandleReceive(byte[] rxBuffer);

        /// <summary>
        /// Runs each time the master channel needs its next broadcast.
        /// </summary>
        internal abstract void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID);

        #endregion Methods
    }
}
