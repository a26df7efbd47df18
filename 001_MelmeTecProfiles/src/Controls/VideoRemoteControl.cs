/*
 * Acts as the remote side of a video control link on an ANT channel. It sends audio-video command
 * pages marked with the Video identifier, and takes in video update, command status and peripheral
 * video update pages. Incoming pages are logged, the two update kinds are kept as the latest value
 * in properties with private setters, and each kind raises its own event. Raw-value commands use
 * the shared SequenceNumber and advance it after sending, while the page overload leaves numbering
 * to the caller.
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
    [DisplayName("Video Remote Control")]
    [ProfileInformation(Version = "3.0 M.001", Icon = "VideoControlIcon132.png")]
    public class VideoRemoteControl : BaseManyRemoteControl
    {
        #region Properties
        /// <summary>
        /// Latest video update page; null until the first arrives, which lets HandlePage log the
        /// first arrival just once.
        /// </summary>
        [DisplayName("Video Update Data")]
        [Category("Data Pages")]
        [ExpandableObject]
        public VideoUpdateDataPage VideoUpdateData
        {
            get { return videoUpdateData; }
            private set { Set(ref videoUpdateData, value, "VideoUpdateData"); }
        }
        private VideoUpdateDataPage videoUpdateData;

        [DisplayName("Reported Peripheral Video Update")]
        [Category("Reported Data")]
        [ExpandableObject]
        public PeripheralVideoUpdatePage ReportedPeripheralVideoUpdate
        {
            get { return reportedPeripheralVideoUpdate; }
            private set { Set(ref reportedPeripheralVideoUpdate, value, "ReportedPeripheralVideoUpdate"); }
        }
        private PeripheralVideoUpdatePage reportedPeripheralVideoUpdate = null;
        #endregion

        #region Initialization
        
        /// <summary>
        /// Adds the command status page type to PageParser on top of the base setup; the
        /// AudioVideoCommandStatusPage override below is the handler for that type.
        /// </summary>
        public VideoRemoteControl(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // Specific to Video
            PageParser.AddIndexPage(new AudioVideoCommandStatusPage(), 16);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Initialised with empty handlers so they can be raised from the page handlers with no
        /// subscribers and no null check.
        /// </summary>
        public event Action<VideoUpdateDataPage> VideoUpdateDataPageReceived = delegate { };
        public event Action<AudioVideoCommandStatusPage> AudioVideoCommandStatusPageReceived = delegate { };
        public event Action<PeripheralVideoUpdatePage> PeripheralVideoUpdatePageReceived = delegate { };
        #endregion

        #region Commands
        /// <summary>
        /// Commands to be sent to a ControllableDevice that has an Audio or Video CS capabilities
        /// </summary>
        /// <param name="command">Volume Down / Volume Up / Mute Toggle</param>
        public void SendVideoCommand(byte command = 1,
                                        byte commandData = 0xFF,
                                        bool applySynchronization = false)
        {
            // Any byte converts to AudioVideoCommand; values without a named member show up in the
            // log as plain numbers.
            LogEvent(string.Format("Sending video command: {0}", (AudioVideoCommand)command));

            AudioVideoCommandPage page = new AudioVideoCommandPage();
            page.CommandNumber = (AudioVideoCommand)command;
            page.SlaveSerialNumber = (ushort)ProductInformation.SerialNumber;
            page.CommandIdentifier = AudioVideoCommandIdentifier.Video;
            page.ApplySynchronization = applySynchronization;
            // The current SequenceNumber is stamped on the page and advanced only after SendPage
            // returns, so if the send throws, the next command reuses the same number.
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
        public void SendVideoCommand(AudioVideoCommandPage page)
        {
            // The caller's page is sent unchanged, with the same SendPage arguments as the
            // overload above; SequenceNumber is not applied or incremented here.
            LogEvent(string.Format("Sending video command: {0}", page.CommandNumber));
            PageSender.SendPage(page, true, 8, true, false);
        }
        #endregion

        #region Page Handlers
        internal override void HandlePage(VideoUpdateDataPage page)
        {
            // True only before the first update page, so the log line is written once; later pages
            // just replace the stored one.
            if (VideoUpdateData == null)
                LogEvent("Receiving Video Update data page");

            VideoUpdateData = page;
            VideoUpdateDataPageReceived ( page );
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

        internal override void HandlePage(PeripheralVideoUpdatePage page)
        {
            LogEvent(string.Format("Received Peripheral Video Update page: Shared Address: {0}", page.SharedAddress));
            ReportedPeripheralVideoUpdate = page;
            PeripheralVideoUpdatePageReceived(page);
        }
        #endregion

    }
}
