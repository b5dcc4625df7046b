// Stand-in for the host program's unit library (Syrofen.Support.Units), written from the designer's callers.
// Each unit carries its factor to the SI unit of its dimension.
using System;
using System.Collections.Generic;

namespace Syrofen.Support.Units
{
    public class Dimension
    {
        public static readonly Dimension Length = new Dimension(new Unit("m", 1.0), new Unit("mm", 0.001), new Unit("in", 0.0254), new Unit("ft", 0.3048));
        public static readonly Dimension Velocity = new Dimension(new Unit("m/s", 1.0), new Unit("ft/s", 0.3048));
        public static readonly Dimension Slope = new Dimension(new Unit("m/m", 1.0), new Unit("ft/ft", 1.0), new Unit("%", 0.01));
        public static readonly Dimension Flow = new Dimension(new Unit("m3/s", 1.0), new Unit("L/s", 0.001), new Unit("gpm", 0.003785411784 / 60.0));

        private Dimension(params Unit[] units)
        {
            Units = new List<Unit>(units);
        }

        public List<Unit> Units { get; }
    }

    public class Unit
    {
        public static readonly Unit Meters = Dimension.Length.Units[0];
        public static readonly Unit Millimeters = Dimension.Length.Units[1];
        public static readonly Unit VelocityMetersPerSecond = Dimension.Velocity.Units[0];
        public static readonly Unit MeterPerMeter = Dimension.Slope.Units[0];
        public static readonly Unit CubicMetersPerSecond = Dimension.Flow.Units[0];

        internal Unit(string label, double factorToSI)
        {
            Label = label;
            FactorToSI = factorToSI;
        }

        public static Unit FromLabel(Dimension dimension, string label)
        {
            foreach (Unit unit in dimension.Units)
            {
                if (unit.Label == label)
                {
                    return unit;
                }
            }

            throw new ArgumentException("Unit not recognized: " + label);
        }

        public double ConvertFrom(double value, Unit fromUnit)
        {
            return value * fromUnit.FactorToSI / FactorToSI;
        }

        public override string ToString()
        {
            return Label;
        }

        public string Label { get; }
        private double FactorToSI { get; }
    }
}
