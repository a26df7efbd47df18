using System;
using System.ComponentModel;
using MelmeTec.Profiles.Common;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using static MelmeTec.Profiles.Controls.Controls;

namespace MelmeTec.Profiles.Controls
{
	/// <summary>
	/// A profile that gives control over peripheral devices via generic remote commands transmitted over
	/// an ANT network.
	/// </summary>
	[ProfileInformation(Version = "3.0 M.001", Icon = "GenericControlIcon132.png")]
	[DisplayName("Generic Remote Control")]
	public class GenericRemoteControl: BaseRemoteControl
	{
        /// <summary>
        /// Raised after each status page is logged; the empty default delegate means raising it
        /// needs no null check when nobody subscribes.
        /// </summary>
        public event System.Action<GenericCommandStatusPage> GenericCommandStatusPageReceived = delegate { };

		/// <summary>
		/// Creates a new instance of Generic Remote Control using the specified <see cref="ANT_Managed_Library.ANT_Channel"/>
		/// and <see cref="MelmeTec.Types.Network"/>.
		/// </summary>
		public GenericRemoteControl(
			ANT_Managed_Library.ANT_Channel channel, Network network)
			: base(channel, network)
		{
            // The same page type is registered under both 73 and 72, so a status reply arriving as
            // either index is parsed the same way.
            PageParser.AddIndexPage(new GenericCommandStatusPage(), 73);
            PageParser.AddIndexPage(new GenericCommandStatusPage(), 72);
		}

        /// <summary>
        /// Sends a generic command over the <see cref="Network"/>.
        /// </summary>
        /// <param name="command">The command to send</param>
        public void SendGenericCommand(ushort command = 36)
        {
            // The cast to GenericCommand only affects the log text; numbers outside the enum are
            // logged as their raw value and still sent.
            LogEvent(string.Format("Sending generic command: {0}", (GenericCommand)command));
            GenericCommandPage page = new GenericCommandPage();
            page.CommandNumber = command;
            page.SlaveManufacturerID = ManufacturerID.ManufacturerIdentification;
            page.SlaveSerialNumber = (ushort)ProductInformation.SerialNumber;
            // The page carries the current sequence number, and the counter advances only after
            // the send call returns, so consecutive commands get distinct numbers.
            page.SequenceNumber = SequenceNumber;
            PageSender.SendPage(page, true, 8, true);
            SequenceNumber++;
        }

        /// <summary>
        /// Sends the specified <see cref="GenericCommandPage"/> to the <see cref="Network"/>.
        /// </summary>
        [Browsable(false)]
        public void SendGenericCommand(GenericCommandPage page)
        {
            // Unlike the overload above, this sends the page as given and leaves SequenceNumber
            // untouched, so the caller owns the page's sequence and addressing fields.
            LogEvent(string.Format("Sending generic command: {0}", (GenericCommand)page.CommandNumber));
            PageSender.SendPage(page, true, 8, true);
        }

        internal override void HandlePage(GenericCommandStatusPage page)
        {
            LogEvent(string.Format("Received Command Status page:\n" +
                "   Command Page: {0}\tCommand Status: {1}\n" +
                "   Sequence Number: {2}\tCommand: {3}",
                page.LastReceivedCommandID,
                page.Status,
                page.SequenceNumber,
                (GenericCommand)page.RequestedCommandID));

            GenericCommandStatusPageReceived(page);
        }       
	}
}
