/*
 * Simulates a bike cadence sensor on an ANT master channel: it builds its data pages, places them
 * in a transmission scheduler and answers page requests from a receiving device. On each transmit
 * turn it asks the scheduler for the next page, encodes it and passes the buffer through the page
 * toggler. While a requested page is being sent, transmit events go to the page sender instead.
 * Received packets are parsed, dispatched by page type and raised again as events. The
 * operating-time page is fed from a running total updated on each simulator step, and the full
 * serial number is recomputed whenever the device number or the serial number changes.
 */
namespace MelmeTec.Profiles.BikeCadence
{
	using System;
	using System.ComponentModel;
	using ANT_Managed_Library;
	using MelmeTec.Profiles.Common;
	using MelmeTec.Profiles.Components;
	using MelmeTec.Types;
	using MelmeTec.Utils;
	using static Profiles.Components.EventSimulatorEngine;
	using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

	[ProfileInformation(Version = "2.0 M.002", Icon = "BikeSpeedIcon132.png")]
	[DisplayName("Bike Cadence Sensor")]
	public class BikeCadenceSensor : BaseBikeCadenceSensor
	{
        private readonly PageParser dataPageParser;
        private readonly PageRequestee requestee;
        private readonly PageSenderMaster pageSender;
        private readonly PageToggler pageToggler;
        private readonly TransmissionScheduler txScheduler;
		/// <summary>
		/// Running total of simulator interval lengths. The page holds this total divided by 2000,
		/// so this field also keeps the remainder the page can't show.
		/// </summary>
		private ulong cumulativeOperatingTime;
		private bool cumulativeOperatingTimePageEnabled;
		private uint fullSerialNumber;
		private bool motionCadencePageEnabled;
		private bool batteryStatusPageEnabled;

		public event Action<DataPage> DataPageReceived = delegate { };

		public event Action<ManufacturerSpecificPage> ManufacturerSpecificPageReceived = delegate { };

		public event Action<RequestDataPage> RequestDataPageReceived = delegate { };

		#region Properties
		[DisplayName("Default Data")]
		[Category("Data Pages")]
		[ExpandableObject]
		public DefaultDataPage DefaultData { get; private set; }

		[DisplayName("Manufacturer ID")]
		[Category("Data Pages")]
		[ExpandableObject]
		public ManufacturerIdPage ManufacturerID { get; private set; }

		[DisplayName("Product ID")]
		[Category("Data Pages")]
		[ExpandableObject]
		public ProductIdPage ProductID { get; private set; }

		[DisplayName("Cumulative Operating Time")]
		[Category("Data Pages")]
		[ExpandableObject]
		public CumulativeOperatingTimePage CumulativeOperatingTime { get; private set; }

		[DisplayName("Battery Status")]
		[Category("Data Pages")]
		[ExpandableObject]
		public BatteryStatusPage BatteryStatus { get; private set; }

		[DisplayName("Motion and Cadence")]
		[Category("Data Pages")]
		[ExpandableObject]
		public MotionCadencePage MotionCadence { get; private set; }

		[DisplayName("Background Page Interval")]
		[Category("Transmission Pattern")]
		public byte BackgroundPageInterval
		{
			get
			{
				return this.txScheduler.BackgroundInterval;
			}
			set
			{
				// The scheduler's interval field is passed by reference, so the value is stored
				// only in the scheduler and not in this class.
				this.Set(ref this.txScheduler.BackgroundInterval, value, "BackgroundPageInterval");
			}
		}

		[DisplayName("Cumulative Operating Time Page Enabled")]
		[Category("Transmission Pattern")]
		public bool CumulativeOperatingTimePageEnabled
		{
			get
			{
				return this.cumulativeOperatingTimePageEnabled;
			}
			set
			{
				this.Set(ref this.cumulativeOperatingTimePageEnabled, value, "CumulativeOperatingTimePageEnabled");
				// The property is read after Set, so the page is added or removed according to the
				// stored value; because the constructor sets it to true, the operating-time page
				// is in the background rotation by default.
				if (this.CumulativeOperatingTimePageEnabled)
				{
					this.txScheduler.AddBackgroundPage(this.CumulativeOperatingTime);
				}
				else
				{
					this.txScheduler.RemoveBackgroundPage(this.CumulativeOperatingTime);
				}
			}
		}

		[DisplayName("Battery Status Page Enabled")]
		[Category("Transmission Pattern")]
		public bool BatteryStatusPageEnabled
		{
			get
			{
				return this.batteryStatusPageEnabled;
			}
			set
			{
				this.Set(ref this.batteryStatusPageEnabled, value, "BatteryStatusPageEnabled");
				if (this.BatteryStatusPageEnabled)
				{
					this.txScheduler.AddBackgroundPage(this.BatteryStatus);
				}
				else
				{
					this.txScheduler.RemoveBackgroundPage(this.BatteryStatus);
				}
			}
		}

		[DisplayName("Motion and Cadence Page Enabled")]
		[Category("Transmission Pattern")]
		public bool MotionCadencePageEnabled
		{
			get
			{
				return this.motionCadencePageEnabled;
			}
			set
			{
				this.Set(ref this.motionCadencePageEnabled, value, "MotionCadencePageEnabled");

				// The main page is either MotionCadence or DefaultData; turning the flag off
				// restores DefaultData, which is also the constructor's main page.
				if (this.motionCadencePageEnabled)
				{
					this.txScheduler.SetMainPage(this.MotionCadence);
				}
				else
				{
					this.txScheduler.SetMainPage(this.DefaultData);
				}
			}
		}

		[DisplayName("Data Page Requests Enabled")]
		[Category("Transmission Pattern")]
		public bool DataPageRequestsEnabled
		{
			get
			{
				return this.requestee.DataPageRequestEnabled;
			}
			set
			{
				// The flag is stored in the requestee, and the constructor never sets it, so its
				// starting value is whatever PageRequestee holds.
				this.Set(ref this.requestee.DataPageRequestEnabled, value, "DataPageRequestsEnabled");
			}
		}

		[DisplayName("Full Serial Number")]
		[Category("Calculated Data")]
		public uint FullSerialNumber
		{
			get
			{
				return this.fullSerialNumber;
			}

			private set
			{
				this.Set(ref this.fullSerialNumber, value, "FullSerialNumber");
			}
		}

		#endregion

		public BikeCadenceSensor(ANT_Channel channel, Network network) : base(channel, network)
		{
			this.ChannelParameters.LowerTransmissionType = BikeCadence.LowerTransmissionType;

			this.DefaultData = new DefaultDataPage();
			this.ManufacturerID = new ManufacturerIdPage();
			this.ProductID = new ProductIdPage();
			this.CumulativeOperatingTime = new CumulativeOperatingTimePage();
			this.BatteryStatus = new BatteryStatusPage();
			this.MotionCadence = new MotionCadencePage();

			this.PageList.Add(this.DefaultData);
			this.PageList.Add(this.ManufacturerID);
			this.PageList.Add(this.ProductID);
			this.PageList.Add(this.CumulativeOperatingTime);
			this.PageList.Add(this.BatteryStatus);
			this.PageList.Add(this.MotionCadence);

			this.pageToggler = new PageToggler();

			// The scheduler must be created before the transmission-pattern properties below are
			// set, because their setters call into it; the requestee is created later, and none of
			// those setters use it.
			this.txScheduler = new TransmissionScheduler(BikeCadence.MaximumDecimationFactor);
			this.txScheduler.SetMainPage(this.DefaultData);
			this.txScheduler.AddBackgroundPage(this.ManufacturerID);
			this.txScheduler.AddBackgroundPage(this.ProductID);
			this.BackgroundPageInterval = BikeCadence.BackgroundInterval;
			// Enabling adds the operating-time page to the background rotation next to
			// ManufacturerID and ProductID; the battery page stays out, and DefaultData stays the
			// main page.
			this.CumulativeOperatingTimePageEnabled = true;
			this.BatteryStatusPageEnabled = false;
			this.MotionCadencePageEnabled = false;

			this.CumulativeOperatingTime.PropertyChanged += this.CumulativeOperatingTimeChanged;
			this.ManufacturerID.PropertyChanged += this.UpdateFullSerialNumber;
			this.ChannelParameters.PropertyChanged += this.UpdateFullSerialNumber;

			this.dataPageParser = new PageParser();
			// Only request pages are registered here; with manufacturer-specific pages allowed as
			// well, these are the two page types that HandlePage has overloads for.
			this.dataPageParser.AddPage(new RequestDataPage());
			this.dataPageParser.AllowManufacturerSpecificPages = true;

			this.requestee = new PageRequestee();
			this.LogSources.Add(this.requestee);
			this.requestee.AddPage(this.ProductID);
			this.requestee.AddPage(this.ManufacturerID);
			// The predicate reads the enable flag when a request arrives, so requests for this
			// page follow the current CumulativeOperatingTimePageEnabled value; the other three
			// pages are registered without a predicate.
			this.requestee.AddPage(this.CumulativeOperatingTime, () => this.CumulativeOperatingTimePageEnabled);
			this.requestee.AddPage(this.BatteryStatus);

			this.pageSender = new PageSenderMaster(this.masterChannel);
			this.LogSources.Add(this.pageSender);

			// The receive handler is attached last, once the parser, requestee and page sender it
			// uses all exist.
			this.masterChannel.ReceivedDataPacket += this.HandleReceive;

			// Seeds the serial number once; after this, the two PropertyChanged handlers attached
			// above keep it current.
			this.FullSerialNumber = BitManipulation.GetUint(this.ChannelParameters.DeviceNumber, this.ManufacturerID.SerialNumber);
		}

		public override void TurnOn()
		{
			// Clears sends queued from an earlier session before the channel opens, so stale
			// requested pages are not transmitted.
			this.pageSender.CancelPendingSends();
			base.TurnOn();
		}

		internal override void UpdateDataPages(SimulatorResults results)
		{
			base.UpdateDataPages(results);

			// While the page is disabled the total does not advance, so the page resumes from
			// where it stopped once it is enabled again.
			if (this.CumulativeOperatingTimePageEnabled)
			{
				// The whole interval is added, so a single interval of 65536 units or more counts
				// in full.
				this.cumulativeOperatingTime += (ulong)results.IntervalLength;
				// Example: a total of 10,000 gives 5. The mask keeps 24 bits, so past 0xFFFFFF the
				// page value wraps instead of tripping the setter's range check, while the ulong
				// total keeps counting.
				this.CumulativeOperatingTime.CumulativeOperatingTime = 0xFFFFFF & (uint)(this.cumulativeOperatingTime / 2000);
			}
		}

		internal override void EncodeTransmissions(byte[] txBuffer)
		{
			DataPage page = this.txScheduler.NextPage();
			page.Encode(txBuffer);
			// Toggling runs after Encode, so it acts on the bytes the page has just written.
			this.pageToggler.Toggle(txBuffer);
		}

		internal override void HandleTransmit(ANT_ReferenceLibrary.ANTEventID eventID)
		{
			// While a requested page is in flight, the page sender receives the transmit events
			// and the base class's normal broadcast path is skipped.
			if (this.pageSender.IsBusy)
			{
				this.pageSender.HandleTransmit(eventID);
			}
			else
			{
				base.HandleTransmit(eventID);
			}
		}

		private void HandleReceive(byte[] rxBuffer)
		{
			try
			{
				// Because the value is dynamic, the HandlePage overload is chosen by the parsed
				// page's runtime type. A type that matches neither overload fails binding at run
				// time and, like a parse error, lands in the catch below, so DataPageReceived
				// fires only for pages that were handled.
				dynamic parsedData = this.dataPageParser.Parse(rxBuffer);
				HandlePage(parsedData);
				this.DataPageReceived(parsedData);
			}
			catch (Exception ex)
			{
				// Exceptions thrown by event subscribers are also caught and logged here rather
				// than rethrown.
				LogEvent("Error: " + ex.Message);
			}
		}

		private void HandlePage(ManufacturerSpecificPage receivedPage)
		{
			this.LogEvent(string.Format("Received manufacturer specific page {0}", receivedPage.DataPageNumber));
			this.ManufacturerSpecificPageReceived(receivedPage);
		}

		private void HandlePage(RequestDataPage request)
		{
			// The event fires before the request is handled, even if the requestee then returns no
			// page.
			this.RequestDataPageReceived(request);

			DataPage requestedPage = this.requestee.HandleRequest(request);
			// A null result from the requestee means no reply is sent.
			if (requestedPage != null)
			{
				// The fourth argument is true only when an acknowledged reply is requested with a
				// count of zero, e.g. UseAck true and RequestedNumberTx 0; when UseAck is false it
				// is false whatever the count.
				this.pageSender.SendPage(requestedPage, request.UseAck, request.RequestedNumberTx, request.UseAck && (request.RequestedNumberTx == 0), true);
			}
		}

		private void CumulativeOperatingTimeChanged(object sender, PropertyChangedEventArgs args)
		{
			// Outside Tracking, an edit to the page value rebuilds the total (for example 5
			// becomes 10,000), so counting continues from the edited value. While tracking, writes
			// made from UpdateDataPages are not fed back, since that would drop the remainder
			// below 2000.
			if ((this.masterChannel.ChannelState != BroadcastAntMaster<ushort>.State.Tracking) && args.PropertyName.Equals("CumulativeOperatingTime"))
			{
				this.cumulativeOperatingTime = (ulong)(this.CumulativeOperatingTime.CumulativeOperatingTime) * 2000;
			}
		}

		private void UpdateFullSerialNumber(object sender, PropertyChangedEventArgs args)
		{
			// Only the two property names that feed the combined value trigger a recompute; other
			// changes on either source are ignored.
			if (args.PropertyName.Equals("SerialNumber") || args.PropertyName.Equals("DeviceNumber"))
			{
				this.FullSerialNumber = BitManipulation.GetUint(this.ChannelParameters.DeviceNumber, this.ManufacturerID.SerialNumber);
			}
		}
	}
}
