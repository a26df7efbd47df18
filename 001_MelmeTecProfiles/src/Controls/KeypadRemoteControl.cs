/*
 * Acts as the remote side of a keypad link. It sends character command pages, and logs and
 * publishes the keypad command status pages the device returns. The character overload stamps each
 * page with the shared SequenceNumber and advances it after sending, while the page overload sends
 * the caller's page without touching it.
 */
using System;
using System.ComponentModel;
using ANT_Managed_Library;

using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using MelmeTec.Profiles.Controls;

namespace MelmeTec.Profiles.Controls
{
    [DisplayName("Keypad Remote Control")]
    [ProfileInformation(Version = "3.0 M.001", Icon = "KeypadControlIcon132.png")]
    public class KeypadRemoteControl : BaseRemoteControl
    {
        #region Initialization
        
        /// <summary>
        /// Adds the keypad command status page type to PageParser; that is the page type the status
        /// override below receives.
        /// </summary>
        public KeypadRemoteControl(ANT_Channel channel, Network network)
            : base(channel, network)
        {
            // Specific to Keypad
            PageParser.AddIndexPage(new KeypadCommandStatusPage(), 17);
        }

        #endregion

        #region Event Handlers
        public event Action<KeypadCommandStatusPage> KeypadCommandStatusPageReceived = delegate { };
        #endregion

        #region Commands
        /// <summary>
        /// Commands to be sent to a ControllableDevice that has a Keypad CS capability
        /// </summary>
        /// <param name="command">Character to be send to the device</param>
        public void SendCharacterCommand(char command = '\u00B6')
        {
            LogEvent(string.Format("Sending character command: {0}", command));

            // Send the character
            CharacterCommandPage page = new CharacterCommandPage();
            page.Utf8Character = command;
            page.SlaveSerialNumber = (ushort)ProductInformation.SerialNumber;
            // The current SequenceNumber goes into the page and is incremented only once SendPage
            // returns.
            page.SequenceNumber = SequenceNumber;

            PageSender.SendPage(page, true, 8, true, false);
            SequenceNumber++;
        }

        /// <summary>
        /// Send a Character Command page
        /// </summary>
        /// <param name="page">CharacterCommandPage</param>
        [Browsable(false)]
        public void SendCharacterCommand(CharacterCommandPage page)
        {
            LogEvent(string.Format("Sending character command: {0}", page.Utf8Character));
            // No sequence handling here: the page goes out with whatever SequenceNumber the caller
            // gave it.
            PageSender.SendPage(page, true, 8, true, false);
        }
        #endregion

        #region Page Handlers
        internal override void HandlePage(KeypadCommandStatusPage page)
        {
            LogEvent(string.Format ("Received Command Status page:" +
                "\n   Command Page: {0}\tCommand Status: {1}" +
                "\n   Sequence Number: {2}\tCommand: {3}",
                page.LastReceivedCommandID, page.Status,
                page.SequenceNumber, page.RequestedUtf8Character));

            // Status pages are only logged and forwarded; none is stored on this object.
            KeypadCommandStatusPageReceived(page);
        }
        #endregion
    }
}
