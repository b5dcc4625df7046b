// Stand-in for the host program's water model behind the OpenFlows API: a model file in JSON (see the README),
// solved by mass balance alone, for branched networks only. Written from the designer's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using OpenFlows.Water.Domain;
using OpenFlows.Water.Domain.ModelingElements;
using OpenFlows.Water.Domain.ModelingElements.NetworkElements;

namespace Syrofen.Domain.ModelingObjects.Water
{
    public class WaterModel : IWaterModel
    {
        public WaterModel(string path)
        {
            Document = ModelFile.Read(path);

            PipeUnits pipeUnits = new PipeUnits(Unit.FromLabel(Dimension.Length, Document.DiameterUnit), Unit.FromLabel(Dimension.Velocity, Document.VelocityUnit), Unit.FromLabel(Dimension.Flow, Document.FlowUnit));
            Units = new WaterUnits(pipeUnits);
            ActiveScenario = new Scenario(Document.Scenario, Document.FrictionMethod);

            Pipes = new List<Pipe>();

            foreach (PipeInput input in Document.Pipes)
            {
                Pipes.Add(new Pipe(input, pipeUnits));
            }

            Network = new WaterNetwork(new List<IPipe>(Pipes));
        }

        // The flow in each active pipe is the sum of the demands of every node beyond it, seen from the reservoir.
        public void RunActiveScenario()
        {
            foreach (Pipe pipe in Pipes)
            {
                pipe.SetFlow(0.0);
            }

            HashSet<string> reachedNodes = new HashSet<string>();
            SumDemandsBeyond(Document.Reservoir, null, reachedNodes);

            foreach (KeyValuePair<string, double> demand in Document.Demands)
            {
                if (demand.Value != 0.0 && !reachedNodes.Contains(demand.Key))
                {
                    throw new InvalidOperationException("Node " + demand.Key + " has a demand but can't be reached from the reservoir " + Document.Reservoir + ".");
                }
            }

            // Parts cut off from the reservoir carry nothing, but may still hold a loop.
            foreach (Pipe pipe in Pipes)
            {
                if (pipe.Input.IsActive && !reachedNodes.Contains(pipe.Input.StartNode))
                {
                    SumDemandsBeyond(pipe.Input.StartNode, null, reachedNodes);
                }
            }
        }

        private double SumDemandsBeyond(string node, Pipe fromPipe, HashSet<string> reachedNodes)
        {
            if (!reachedNodes.Add(node))
            {
                throw new InvalidOperationException("The active pipes form a loop at node " + node + ": only branched networks can be solved.");
            }

            Document.Demands.TryGetValue(node, out double total);

            foreach (Pipe pipe in Pipes)
            {
                bool drawnFromNode = pipe.Input.StartNode == node;

                if (pipe == fromPipe || !pipe.Input.IsActive || (!drawnFromNode && pipe.Input.StopNode != node))
                {
                    continue;
                }

                double flow = SumDemandsBeyond(drawnFromNode ? pipe.Input.StopNode : pipe.Input.StartNode, pipe, reachedNodes);
                pipe.SetFlow(drawnFromNode ? flow : -flow);
                total += flow;
            }

            return total;
        }

        public void SaveAs(string path)
        {
            Document.Write(path);
        }

        public void Dispose()
        {
        }

        public WaterUnits Units { get; }
        public Scenario ActiveScenario { get; }
        public WaterNetwork Network { get; }
        private ModelFile Document { get; }
        private List<Pipe> Pipes { get; }
    }

    public class Pipe : IPipe
    {
        public Pipe(PipeInput input, PipeUnits units)
        {
            Input = input;
            Units = units;
            Results = new PipeResults();
        }

        // The flow in the model's flow unit; the velocity follows from it and the diameter, in the model's velocity unit.
        public void SetFlow(double flow)
        {
            double flowInCubicMetersPerSecond = Unit.CubicMetersPerSecond.ConvertFrom(flow, Units.FlowUnit.GetUnit());
            double diameterInMeters = Unit.Meters.ConvertFrom(Input.Diameter, Units.DiameterUnit.GetUnit());
            double velocityInMetersPerSecond = Math.Abs(flowInCubicMetersPerSecond) / (Math.PI * diameterInMeters * diameterInMeters / 4.0);

            Results.FlowValue = flow;
            Results.VelocityValue = Units.VelocityUnit.GetUnit().ConvertFrom(velocityInMetersPerSecond, Unit.VelocityMetersPerSecond);
        }

        public PipeInput Input { get; }
        public PipeResults Results { get; }
        public PipeUnits Units { get; }
    }
}

namespace Syrofen.Support.Support
{
    // The model file: units are labels of Syrofen.Support.Units, demands are in the flow unit.
    public class ModelFile
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        public static ModelFile Read(string path)
        {
            return JsonSerializer.Deserialize<ModelFile>(File.ReadAllText(path), JsonOptions);
        }

        public void Write(string path)
        {
            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
        }

        public string Scenario { get; set; }
        public FrictionMethod FrictionMethod { get; set; }
        public string DiameterUnit { get; set; }
        public string VelocityUnit { get; set; }
        public string FlowUnit { get; set; }
        public string Reservoir { get; set; }
        public Dictionary<string, double> Demands { get; set; } = new Dictionary<string, double>();
        public List<PipeInput> Pipes { get; set; } = new List<PipeInput>();
    }
}
