// Stand-in for the OpenFlows water API of the host program (WaterGEMS, WaterCAD, WaterOPS), which no registry serves.
// Written from the designer's callers, with only the members it calls. The product licence is never granted here:
// StartSession always refuses. Open, RunActiveScenario and SaveAs work on a JSON model file (Syrofen.Domain.ModelingObjects.Water).
using System;
using System.Collections.Generic;
using Syrofen.Domain.ModelingObjects.Water;
using Syrofen.Support.Units;
using OpenFlows.Domain.ModelingElements;
using OpenFlows.Water.Domain;
using OpenFlows.Water.Domain.ModelingElements;
using OpenFlows.Water.Domain.ModelingElements.NetworkElements;

namespace OpenFlows
{
    public class UnitFormatter
    {
        public UnitFormatter(Unit unit)
        {
            Unit = unit;
        }

        public Unit GetUnit()
        {
            return Unit;
        }

        private Unit Unit { get; }
    }
}

namespace OpenFlows.Domain.ModelingElements
{
    public class ElementManager<TElement>
    {
        public ElementManager(List<TElement> elements)
        {
            ElementList = elements;
        }

        public List<TElement> Elements()
        {
            return new List<TElement>(ElementList);
        }

        private List<TElement> ElementList { get; }
    }
}

namespace OpenFlows.Water
{
    public enum WaterProductLicenseType
    {
        WaterGEMS,
        WaterCAD,
        WaterOPS
    }

    public static class OpenFlowsWater
    {
        // No licence server is reachable from here, so the licence is always refused.
        public static void StartSession(WaterProductLicenseType licenseType)
        {
            throw new InvalidOperationException("The " + licenseType + " product license was refused: no license server is available.");
        }

        public static void EndSession()
        {
        }

        public static IWaterModel Open(string path)
        {
            return new WaterModel(path);
        }
    }
}

namespace OpenFlows.Water.Domain
{
    public enum FrictionMethod
    {
        DarcyWeisbach = 0,
        HazenWilliams = 1,
        Mannings = 2,
        ModifiedHazenWilliams = 3
    }

    public interface IWaterModel : IDisposable
    {
        WaterUnits Units { get; }
        Scenario ActiveScenario { get; }
        WaterNetwork Network { get; }
        void RunActiveScenario();
        void SaveAs(string path);
    }

    public class WaterUnits
    {
        public WaterUnits(PipeUnits pipeUnits)
        {
            NetworkUnits = new NetworkUnits(pipeUnits);
        }

        public double ConvertValue(double value, Unit fromUnit, Unit toUnit)
        {
            return toUnit.ConvertFrom(value, fromUnit);
        }

        public NetworkUnits NetworkUnits { get; }
    }

    public class NetworkUnits
    {
        public NetworkUnits(PipeUnits pipe)
        {
            Pipe = pipe;
        }

        public PipeUnits Pipe { get; }
    }
}

namespace OpenFlows.Water.Domain.ModelingElements
{
    public class Scenario
    {
        public Scenario(string label, FrictionMethod frictionMethod)
        {
            Label = label;
            Options = new ScenarioOptions(frictionMethod);
        }

        public string Label { get; }
        public ScenarioOptions Options { get; }
    }

    public class ScenarioOptions
    {
        public ScenarioOptions(FrictionMethod frictionMethod)
        {
            FrictionMethod = frictionMethod;
        }

        public FrictionMethod FrictionMethod { get; }
    }

    public class WaterNetwork
    {
        public WaterNetwork(List<IPipe> pipes)
        {
            Pipes = new ElementManager<IPipe>(pipes);
        }

        public ElementManager<IPipe> Pipes { get; }
    }
}

namespace OpenFlows.Water.Domain.ModelingElements.NetworkElements
{
    public interface IPipe
    {
        PipeInput Input { get; }
        PipeResults Results { get; }
        PipeUnits Units { get; }
    }

    // The pipe's inputs, as they stand in the model file.
    public class PipeInput
    {
        public string Label { get; set; }
        public string StartNode { get; set; }
        public string StopNode { get; set; }
        public double Diameter { get; set; }
        public string Material { get; set; }
        public double FrictionCoefficient { get; set; }
        public bool IsActive { get; set; }
    }

    public class PipeResults
    {
        public double? Flow()
        {
            return FlowValue;
        }

        public double? Velocity()
        {
            return VelocityValue;
        }

        public double? FlowValue { get; set; }
        public double? VelocityValue { get; set; }
    }

    public class PipeUnits
    {
        public PipeUnits(Unit diameterUnit, Unit velocityUnit, Unit flowUnit)
        {
            DiameterUnit = new UnitFormatter(diameterUnit);
            VelocityUnit = new UnitFormatter(velocityUnit);
            FlowUnit = new UnitFormatter(flowUnit);
        }

        public UnitFormatter DiameterUnit { get; }
        public UnitFormatter VelocityUnit { get; }
        public UnitFormatter FlowUnit { get; }
    }
}
