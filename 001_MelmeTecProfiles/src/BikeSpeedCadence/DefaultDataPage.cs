/*
 * Holds the four 16-bit fields of the combined speed and cadence broadcast and packs them into, or
 * unpacks them from, an 8-byte payload. The sensor adds simulated revolutions and elapsed time to
 * these fields, then calls Encode before each send. The display builds a fresh page for each
 * received packet, calls Decode, and feeds the fields to its accumulators. Encode and Decode share
 * one fixed layout, so they must change together.
 */
using System;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Utils;

namespace MelmeTec.Profiles.BikeSpeedCadence
{
	[DisplayName( "Default Data" )]
    public class DefaultDataPage : DataPage
	{
		/// <summary>
		/// Event times count in 1/1024 s, because the sensor adds elapsed milliseconds × 1024 /
		/// 1000. For example, 500 ms adds 512.
		/// </summary>
		ushort bikeCadenceEventTime;
		ushort cumulativeCadenceRevolutionCount;
		ushort bikeSpeedEventTime;
		ushort cumulativeSpeedRevolutionCount;

		#region Data Page Properties

		[Browsable( false )]
		[DisplayName( "Data Page Number" )]
		[Bindable( false )]
		public override byte DataPageNumber
		{
			// This page has no page-number byte, since all eight payload bytes carry data. Any
			// read throws, so the attributes above keep it out of the property grid.
			get { throw new NotSupportedException(); }
		}

		[DisplayName( "Bike Cadence Event Time" )]
        public ushort BikeCadenceEventTime
		{
			get { return this.bikeCadenceEventTime; }
			set { this.Set( ref this.bikeCadenceEventTime, value ); }
		}

		[DisplayName( "Cumulative Cadence Revolution Count" )]
		public ushort CumulativeCadenceRevolutionCount
		{
			get { return this.cumulativeCadenceRevolutionCount; }
			set { this.Set( ref this.cumulativeCadenceRevolutionCount, value ); }
		}

		[DisplayName( "Bike Speed Event Time" )]
        public ushort BikeSpeedEventTime
		{
			get { return this.bikeSpeedEventTime; }
			set { this.Set( ref this.bikeSpeedEventTime, value ); }
		}

		[DisplayName( "Cumulative Speed Revolution Count" )]
		public ushort CumulativeSpeedRevolutionCount
		{
			get { return this.cumulativeSpeedRevolutionCount; }
			set { this.Set( ref this.cumulativeSpeedRevolutionCount, value ); }
		}

		#endregion

		#region Data Page Coding

		/// <summary>
		/// Writes bytes 0 through 7, so txBuffer needs at least eight bytes: cadence time, cadence
		/// count, speed time, then speed count, each split with GetByte0 first.
		/// </summary>
		public override void Encode( byte[] txBuffer )
		{
			txBuffer[ 0 ] = BitManipulation.GetByte0( this.BikeCadenceEventTime );
			txBuffer[ 1 ] = BitManipulation.GetByte1( this.BikeCadenceEventTime );
			txBuffer[ 2 ] = BitManipulation.GetByte0( this.CumulativeCadenceRevolutionCount );
			txBuffer[ 3 ] = BitManipulation.GetByte1( this.CumulativeCadenceRevolutionCount );
			txBuffer[ 4 ] = BitManipulation.GetByte0( this.BikeSpeedEventTime );
			txBuffer[ 5 ] = BitManipulation.GetByte1( this.BikeSpeedEventTime );
			txBuffer[ 6 ] = BitManipulation.GetByte0( this.CumulativeSpeedRevolutionCount );
			txBuffer[ 7 ] = BitManipulation.GetByte1( this.CumulativeSpeedRevolutionCount );
		}

		/// <summary>
		/// Reads the same layout as Encode. A buffer shorter than eight bytes throws, and the
		/// display's receive handler catches and logs that.
		/// </summary>
		public override void Decode( byte[] rxBuffer )
		{
			this.BikeCadenceEventTime = BitManipulation.GetUshort( rxBuffer[ 0 ], rxBuffer[ 1 ] );
			this.CumulativeCadenceRevolutionCount = BitManipulation.GetUshort( rxBuffer[ 2 ], rxBuffer[ 3 ] );
			this.BikeSpeedEventTime = BitManipulation.GetUshort( rxBuffer[ 4 ], rxBuffer[ 5 ] );
			this.CumulativeSpeedRevolutionCount = BitManipulation.GetUshort( rxBuffer[ 6 ], rxBuffer[ 7 ] );
		}

		#endregion
	}
}
