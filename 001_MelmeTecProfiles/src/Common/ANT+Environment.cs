/*
 * Five environment sub-pages each hold one 16-bit reading and move it to and from the SubPage
 * DataField. Temperature is sub-page 1, barometric pressure 2, humidity 3, wind speed 4 and wind
 * direction 5. Encode copies the backing field into DataField, and Decode copies DataField back
 * through the property setter. No scaling or range checking is applied, so the stored number is
 * exactly what travels in DataField.
 */
using System.ComponentModel;
using MelmeTec.Utils;
using MelmeTec.Profiles.Components;
using BitManipulation = MelmeTec.Utils.BitManipulation;

namespace MelmeTec.Profiles.Common
{
    [DisplayName("Barometric Pressure")]
    public class BarometricPressureSubPage : SubPage
    {
        /// <summary>
        /// Hidden from property grids because the number is fixed for each class and is not a
        /// setting.
        /// </summary>
        [Browsable(false)]
        public override byte SubPageNumber => 2;

        private ushort barometricPressure;
        [DisplayName("Barometric Pressure")]
        public ushort BarometricPressure
        {
            get { return barometricPressure; }
            set { Set(ref barometricPressure, value); }
        }

        public override void Encode()
        {
            // Writes the backing field rather than the property, so encoding never triggers Set.
            DataField = barometricPressure;
        }

        /// <summary>
        /// Decode reads DataField through the property, so decoded values raise a change
        /// notification.
        /// </summary>
        public override void Decode()
        {
            BarometricPressure = DataField;
        }
    }

    [DisplayName("Wind Direction")]
    public class WindDirectionSubPage : SubPage
    {
        [Browsable(false)]
        public override byte SubPageNumber => 5;

        private ushort windDirection;
        [DisplayName("Wind Direction")]
        public ushort WindDirection
        {
            get { return windDirection; }
            set { Set(ref windDirection, value); }
        }

        public override void Encode()
        {
            // As with the other sub-pages, Encode only copies the value; filling DataField is all
            // it does.
            DataField = windDirection;
        }

        public override void Decode()
        {
            WindDirection = DataField;
        }
    }

    [DisplayName("Wind Speed")]
    public class WindSpeedSubPage : SubPage
    {
        [Browsable(false)]
        public override byte SubPageNumber => 4;

        private ushort windSpeed;
        [DisplayName("Wind Speed")]
        public ushort WindSpeed
        {
            get { return windSpeed; }
            set { Set(ref windSpeed, value); }
        }

        public override void Encode()
        {
            DataField = windSpeed;
        }

        public override void Decode()
        {
            WindSpeed = DataField;
        }
    }

    [DisplayName("Humidity")]
    public class HumiditySubPage : SubPage
    {
        [Browsable(false)]
        public override byte SubPageNumber => 3;

        private ushort humidity;
        [DisplayName("Humidity")]
        public ushort Humidity
        {
            get { return humidity; }
            set { Set(ref humidity, value); }
        }

        public override void Encode()
        {
            DataField = humidity;
        }

        public override void Decode()
        {
            Humidity = DataField;
        }
    }

    [DisplayName("Temperature")]
    public class TemperatureSubPage : SubPage
    {
        [Browsable(false)]
        public override byte SubPageNumber => 1;

        private ushort temperature;
        [DisplayName("Temperature")]
        public ushort Temperature
        {
            get { return temperature; }
            set { Set(ref temperature, value); }
        }

        public override void Encode()
        {
            DataField = temperature;
        }

        public override void Decode()
        {
            // The whole ushort is taken unchanged, so decoding followed by encoding reproduces the
            // same DataField.
            Temperature = DataField;
        }
    }
}
