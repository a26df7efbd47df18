/*
 * Acts as the remote side of an audio control link on an ANT channel. It builds and sends audio
 * command pages, and takes in audio update, command status and peripheral audio update pages. Each
 * received page is logged, the latest update pages are kept in properties with private setters,
 * and a matching event is raised. Commands built from raw values take the shared SequenceNumber
 * and advance it after the send call returns, while the page overload sends the caller's page
 * untouched.
 */
using System;
using System.ComponentModel;
using ANT_Managed_Library;

using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Controls;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
    [ProfileInformation(Version = "3.0 M.001", Icon = "AudioControlIcon132.png")]
    [DisplayName("Audio Remote Control")]
    public class AudioRemoteControl : BaseManyRemoteControl
    {
        #region Properties
        /// <summary>
        /// Holds the most recent audio update page; it stays null until the first one arrives,
        /// which is how HandlePage logs its first-arrival message only once.
        /// </summary>
        [DisplayName("Audio Update Data")]
        [Category("Data Pages")]
        [ExpandableObject]
        public AudioUpdateDataPage AudioUpdateData
        {
            get { return audioUpdateData; }
            private set { Set(ref audioUpdateData, value, "AudioUpdateData"); }
        }
        private AudioUpdateDataPage audioUpdateData;

        [DisplayName("Reported Peripheral Audio Update")]
        [Category("Reported Data")]
        [ExpandableObject]
        public PeripheralAudioUpdatePage ReportedPeripheralAudioUpdate
        {
            get { return reportedPeripheralAudioUpdate; }
            private set { Set(ref reportedPeripheralAudioUpdate, value, "ReportedPeripheralAudioUpdate"); }
        }
        private PeripheralAudioUpdatePage reportedPeripheralAudioUpdate = null;
        #endregion

        #region Initialization

        
        /// <summary>
        /// Besides the base setup, this adds the command status page type to PageParser; that is
        /// the page type the AudioVideoCommandStatusPage override below logs and forwards.
        /// </summary>
        public AudioRemoteControl(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // Specific to Audio
            PageParser.AddIndexPage(new AudioVideoCommandStatusPage(), 16);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Each event starts with an empty handler, so the page handlers can raise it without a
        /// null check even when nobody has subscribed.
        /// </summary>
        public event Action<AudioUpdateDataPage> AudioUpdateDataPageReceived = delegate { };
        public event Action<AudioVideoCommandStatusPage> AudioVideoCommandStatusPageReceived = delegate { };
        public event Action<PeripheralAudioUpdatePage> PeripheralAudioUpdatePageReceived = delegate { };
        #endregion

        #region Commands
        /// <summary>
        /// Commands to be sent to a ControllableDevice that has an Audio or Video CS capabilities
        /// </summary>
        /// <param name="command">Volume Down / Volume Up / Mute Toggle</param>
        public void SendAudioCommand(byte command = 1,
                                        byte commandData = 0xFF,
                                        bool applySynchronization = false)
        {
            // Casting the byte to AudioVideoCommand accepts any value; a value with no named
            // member is logged as its number.
            LogEvent(string.Format("Sending audio command: {0}", (AudioVideoCommand)command));

            AudioVideoCommandPage page = new AudioVideoCommandPage();
            page.CommandNumber = (AudioVideoCommand)command;
            page.SlaveSerialNumber = (ushort)ProductInformation.SerialNumber;
            page.CommandIdentifier = AudioVideoCommandIdentifier.Audio;
            page.ApplySynchronization = applySynchronization;
            // The page carries the current SequenceNumber, which is incremented only after
            // SendPage returns, so a send that throws leaves the same number for the next command.
            page.SequenceNumber = SequenceNumber;
            page.CommandData = commandData;

            PageSender.SendPage(page, true, 8, true, false);
            SequenceNumber++;
        }

        /// <summary>
        /// Send an AudioVideoCommand page
        /// </summary>
        /// <param name="page">An AudioVideoCommandPage</param>
        [Browsable(false)]
        public void SendAudioCommand(AudioVideoCommandPage page)
        {
            // Sends the caller's page as is, with the same SendPage arguments as the overload
            // above; SequenceNumber is neither copied in nor advanced, so the caller sets the
            // page's own fields.
            LogEvent(string.Format("Sending audio command: {0}", page.CommandNumber));
            PageSender.SendPage(page, true, 8, true, false);
        }
        #endregion

        #region Page Handlers
        internal override void HandlePage(AudioUpdateDataPage page)
        {
            // Null only before the first update page, so this message appears once; later pages
            // replace the stored page without logging.
            if (AudioUpdateData == null)
                LogEvent("Receiving audio update data page");

            AudioUpdateData = page;
            AudioUpdateDataPageReceived(page);
        }

        internal override void HandlePage(AudioVideoCommandStatusPage page)
        {
            LogEvent(string.Format ("Received Command Status page:" +
                "\n   Command Page: {0}\tCommand Status: {1}" +
                "\n   Sequence Number: {2}\tCommand: {3}" +
                "\n   Identifier: {4}",
                page.LastReceivedCommandID, page.Status,
                page.SequenceNumber, page.RequestedCommandNumber,
                page.CommandIdentifier) );

            AudioVideoCommandStatusPageReceived(page);
        }

        internal override void HandlePage(PeripheralAudioUpdatePage page)
        {
            LogEvent(string.Format("Received Peripheral Audio Update page: Shared Address: {0}", page.SharedAddress));
            ReportedPeripheralAudioUpdate = page;
            PeripheralAudioUpdatePageReceived(page);
        }
        #endregion

    }
}
