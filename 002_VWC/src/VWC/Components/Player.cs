/*
 * Wraps the ANT connector for one rider. It reads live power, heart rate and cadence, and keeps a
 * target wattage that is sent to the connector and echoed to the page. It also turns a slope and a
 * power into a speed using the rider's mass and height. Defaults are 85 kg, 1.85 m and 90 W until
 * SetUserParams or setTargetWatt change them.
 */
using System;
using CefSharp;
using VWC.ANT;
using VWC.Components;

namespace VWC.Components
{
    public class Player
    {
        public RoutePosition Position { get; set; }

        private ANT_BikePower AntBikePower;

        private double user_kg = 85;
        private double user_m = 1.85;


        private int targetWatt = 90;

        public Player(ANT_BikePower ant)
        {
            AntBikePower = ant;
            AntBikePower.SetWatt(targetWatt);
        }

        public void SetUserParams(double user_kg, double user_cm)
        {
            this.user_kg = user_kg;
            this.user_m = user_cm/100;
        }

        public double GetPower()
        {
            return AntBikePower.GetCurrentPower();
        }

        public double GetHeartrate()
        {
            return AntBikePower.GetCurrentHeartrate();
        }

        public double GetCadence()
        {
            return AntBikePower.GetCurrentCadence();
        }

        public void setTargetWatt(int value)
        {
            targetWatt = value;
            if (targetWatt < 0)
                targetWatt = 0;

            AntBikePower.SetWatt(targetWatt);
            VirtualWorldCycle.getSingleton().GetBrowser().EvaluateScriptAsync("VWC_setTargetWatt(" + targetWatt + ");");
        }

        /// <summary>
        /// Relative change; e.g. a target of 90 with cw = -100 is clamped to 0, and 0 is returned.
        /// </summary>
        public int changeTargetWatt(int cw)
        {
            setTargetWatt(targetWatt + cw);
            return targetWatt;
        }

        /// <summary>
        /// Builds a cubic in speed from gravity, rolling resistance, air drag and the given power,
        /// and solves it in closed form for a real root.
        /// </summary>
        public double calcSpeedForWatt(double slope, double watt)
        {
            double curwatt = watt;
            slope = slope / 100;

            double tp = this.user_kg; // Rider mass in KG
            double bc = 7; // Bikes weight
            double rh = this.user_m; // Rider Height
            // Width estimate from mass and height; e.g. 85 kg and 1.85 m give sqrt(85 / 1387.5) ≈
            // 0.25.
            double wf = Math.Sqrt(tp / (rh * 750));
            double ws = 50;
            double rho = 0.77;
            double A2 = 0.85;
            double eps = 1.5;
            double Crb = 0.048;
            double ktot = 1.1;
            double kr = 0.9;
            double Str = 0.4;
            double eta = 1.0;
            double etam = 1.025;
            double Crolo = 0.0033;
            double Crolo2 = 0.0033;
            double Croad = 0.021;
            double Croad2 = 0.021;
            double ka = 0.002;
            double alps = 350;
            double Vwind = 0.0;
            double Tc = 20;

            double roll = Str * eta * Crolo + (1 - Str) * Crolo2;
            // Weight component along the road plus rolling resistance, using the rider mass plus
            // the 7 kg bike weight.
            double force = 9.81 * (bc + tp) * (roll * Math.Cos(slope) + Math.Sin(slope));
            double dragBody = (1.0 + ws * ka) * rho * wf * ((rh - wf) * A2 + wf);
            double dragBike = eps * (ktot * Croad + kr * Croad2 + Crb);
            // Body and bike drag terms, scaled by an exponential altitude factor with alps and
            // divided by the absolute temperature 273 + Tc.
            double myDrag = 176.5 * Math.Exp(-alps * 0.0001253) * (dragBody + dragBike) / (273 + Tc);

            double Crr = 0.1 * Math.Cos(slope);
            double a = (3 * force - 4 * Vwind * Crr) / (9 * myDrag) -
                        Math.Pow(Crr, 2) / (9 * Math.Pow(myDrag, 2)) - (Vwind * Vwind / 9);
            double b = -((Math.Pow(Crr, 3) - Math.Pow(Vwind, 3)) / 27 + Vwind * (5 * Vwind * Crr + 4 * Math.Pow(Crr, 2) / myDrag - 6 * force) / (18 * myDrag) - curwatt / (2 * myDrag * etam) - Crr * force / (6 * Math.Pow(myDrag, 2)));

            if (b < 0)
                b = 0;

            double c = Math.Pow(b, 2) + Math.Pow(a, 3);
            double d = b - Math.Sqrt(c);

            double mydouble;
            // When c >= 0 there is one real root, taken by Cardano's formula with a sign-aware
            // cube root, because Math.Pow returns NaN for a negative base. Otherwise all three
            // roots are real and the trigonometric form picks one.
            if (c >= 0)
            {
                mydouble = Math.Pow((b + Math.Sqrt(c)), 1.0 / 3.0) + ((d < 0) ? -Math.Pow(-d, 1.0 / 3.0) : Math.Pow(d, 1.0 / 3.0));
            }
            else
            {
                mydouble = (2 * Math.Sqrt(-a) * Math.Cos(Math.Acos(b / Math.Sqrt(Math.Pow(-a, 3))) / 3));
            }
            // Undoes the substitution that removed the squared term, shifting the root back to the
            // speed variable.
            mydouble = mydouble - ((2 * Vwind / 3) + Crr / (3 * myDrag));

            return mydouble;
        }
    }
}
