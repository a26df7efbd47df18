using System;
using System.Collections.Generic;
using System.ComponentModel;
using MelmeTec.Profiles.Components;
using MelmeTec.Types;
using static MelmeTec.Profiles.BikePower.BikePower;

namespace MelmeTec.Profiles.BikePower
{
    /// <summary>
    /// This is the standard ANT+ calibration message. This class is set up to decode Power sensor calibration messages. Sending
    /// will require a separate data page be create.
    /// 
    /// </summary>
    [DisplayName("General Calibration")]
    public class StandardCalibrationPage : DataPage,IConstructWithParameter
    {
        /// <summary>
        /// Six calibration data bytes, one for each payload byte from rxBuffer[2] to rxBuffer[7].
        /// Decode writes into the existing elements by index, so the list must keep exactly six
        /// entries or Decode will index past its end.
        /// </summary>
        private BindableByteArray calibrationDataArray = 
                                new BindableByteArray(new List<byte>{DataPage.ReservedZeroes,DataPage.ReservedZeroes
                                                                    ,DataPage.ReservedZeroes,DataPage.ReservedZeroes
                                                                    ,DataPage.ReservedZeroes,DataPage.ReservedZeroes});

        /// <summary>
        /// Stays zero when the parameterless constructor is used, and it is readonly, so only the
        /// byte constructor can set it. Subclasses that fix their own ID override CalibrationID
        /// instead.
        /// </summary>
        private readonly byte calibrationID;

        /// <summary>
        /// Create a new StandardCalibrationPage
        /// </summary>
        public StandardCalibrationPage()
        {
        }

        /// <summary>
        /// Create a new StandardCalibrationPage given the Calibration Identifier
        /// </summary>
        /// <param name="calID">[byte] Calibration Identifier</param>
        public StandardCalibrationPage(byte calID)
        {
            calibrationID = calID;
        }

        /// <summary>
        /// Get the starting byte location for the decoded data on a receive buffer
        /// </summary>
        /// <returns>Data page rx buffer position</returns>
        public byte GetRxBufferLocation()
        {
            // Decoding starts at byte 1 because byte 0 holds the page number. Decode itself reads
            // the data from offset 2, after the calibration ID.
            return 1;
        }

        /// <summary>
        /// This is the standard calibration page, this is intended to be a abstract class. Any page that has 
        /// a unknown calibration configuration is decoded with this class.
        /// </summary>
        [DisplayName("Data Page Number")]
        public override byte DataPageNumber
        {
            get
            {
                // Every calibration variant shares page number 1. Subclasses are told apart by the
                // calibration ID byte, not by the page number.
                return 1;
            }
        }

        /// <summary>
        /// Get the Calibration Identifier
        /// </summary>
        [DisplayName("Calibration ID")]
        public virtual CalibrationID CalibrationID
        {
            get
            {
                // The raw byte is cast without checking, so an ID with no matching enum member
                // comes back as a plain number rather than failing.
                return (CalibrationID)calibrationID;
            }
        }

        /// <summary>
        /// This is an array of bytes that contain the Calibration Data
        /// </summary>
        [DisplayName("Calibration Data")]
        [Browsable(false)]
        public BindableByteArray CalibrationDataArray
        {
            get
            {
                return calibrationDataArray;
            }
            set
            {
                Set(ref calibrationDataArray, value, "CalibrationDataArray");
            }
        }

        
        /// <summary>
        /// Encode the data in this class to the Transmission Buffer
        /// </summary>
        /// <param name="txBuffer">Transmission Buffer</param>
        public override void Encode(byte[] txBuffer)
        {
            // The layout is fixed at eight bytes: page number, calibration ID, then six payload
            // bytes. The caller must pass a buffer of at least eight bytes.
            txBuffer[0] = DataPageNumber;
            txBuffer[1] = (byte)CalibrationID;
            // The base page has no payload to send, so bytes 2 to 7 are filled with reserved ones.
            // Subclasses call this first and then overwrite the bytes they use.
            txBuffer[2] = DataPage.ReservedOnes;
            txBuffer[3] = DataPage.ReservedOnes;
            txBuffer[4] = DataPage.ReservedOnes;
            txBuffer[5] = DataPage.ReservedOnes;
            txBuffer[6] = DataPage.ReservedOnes;
            txBuffer[7] = DataPage.ReservedOnes;
        }

        /// <summary>
        /// Decode the receive buffer into this class
        /// </summary>
        /// <param name="rxBuffer"></param>
        public override void Decode(byte[] rxBuffer)
        {
            // Only bytes 2 to 7 are copied. The calibration ID in byte 1 is not read here, so a
            // page built without an ID keeps reporting 0 after decoding.
            CalibrationDataArray[0] = rxBuffer[2];
            CalibrationDataArray[1] = rxBuffer[3];
            CalibrationDataArray[2] = rxBuffer[4];
            CalibrationDataArray[3] = rxBuffer[5];
            CalibrationDataArray[4] = rxBuffer[6];
            CalibrationDataArray[5] = rxBuffer[7];
            
        }
    
    }

    /// <summary>
    /// This class contains the Calibration message to set the autozero feature of the power sensor.
    /// This is part of the original standard power specification.
    /// </summary>
    [DisplayName("Auto Zero Configuration")]
    public class AutoZeroConfigurationPage : StandardCalibrationPage
    {
        AutoZeroStatus autoZeroStatus = AutoZeroStatus.NotSupported;

        /// <summary>
        /// This is the Auto Zero Configuration Class.This is a calibration message to
        /// set the Auto Zero state of the power meter.
        /// </summary>
        public AutoZeroConfigurationPage()
            : base()
        {
      
        }

        /// <summary>
        /// Get the calibration identifier
        /// </summary>
        [DisplayName("Calibration ID")]
        public override CalibrationID CalibrationID
        {
            get
            {
                return CalibrationID.CalibrationRequestAutoZeroConfiguration;
            }
        }

        /// <summary>
        /// This field represents the Auto Zero Configuration of the power sensor
        /// </summary>
        [DisplayName("Auto Zero Status")]
        public AutoZeroStatus AutoZeroStatus
        {
            get
            {
                return autoZeroStatus;
            }
            set
            {
                Set(ref autoZeroStatus, value, "AutoZeroStatus");
            }
        }

        /// <summary>
        /// Encode the data in this class to the Transmission Buffer
        /// </summary>
        /// <param name="txBuffer">Transmission Buffer</param>
        public override void Encode(byte[] txBuffer)
        {
            base.Encode(txBuffer);
            // This must come after base.Encode, because the base method fills byte 2 with reserved
            // ones and would otherwise overwrite the status.
            txBuffer[2] = (byte)AutoZeroStatus;
        }

        /// <summary>
        /// Decode the receive buffer into this class
        /// </summary>
        /// <param name="rxBuffer"></param>
        public override void Decode(byte[] rxBuffer)
        {
            base.Decode(rxBuffer);
            // The raw byte is cast without a range check, so an unknown status value is kept as a
            // plain number.
            AutoZeroStatus = (AutoZeroStatus)rxBuffer[2];
        }
    }
}
