/*
 * Models the speed profile's page 5, which carries only a stop-indicator flag in bit 0 of byte 1.
 * Both directions go through the DefaultDataPage base before touching bytes 0 and 1.
 */
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;
using static MelmeTec.Profiles.BikeSpeed.BikeSpeed;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace MelmeTec.Profiles.BikeSpeed
{
    [DisplayName("Motion  and Speed")]
    public class MotionSpeedPage : DefaultDataPage
    {
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                return 0x5;
            }
        }

        private MotionSpeedFlags flags = new MotionSpeedFlags();
        [ExpandableObject]
        [DisplayName("Flags")]
        public MotionSpeedFlags Flags
        {
            get { return flags; }
            set { Set(ref flags, value); }
        }

        public MotionSpeedPage()
        {
            new MotionSpeedFlags();
        }

        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            txBuffer[0] = DataPageNumber;
            // Resetting byte 1 before setting bit 0 keeps the remaining bits at the reserved
            // pattern instead of stale buffer contents.
            txBuffer[1] = DataPage.ReservedZeroes;
            BitManipulation.SetBit(ref txBuffer[1], 0, Flags.StopIndicatorFlag);
        }

        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // The flag is written into the existing Flags instance rather than a new one, so the
            // Flags setter is not called here.
            Flags.StopIndicatorFlag = rxBuffer[1].GetBoolean(0);
        }
    }
}
