/*
 * Sizes the pipes of a water network model from command-line options. IrrigationDesigner opens the
 * model through an OpenFlows Water session and runs the active scenario. For each active pipe it
 * picks a PipeLibrary size that meets both a velocity band and a maximum headloss gradient, using
 * HydraulicCalculator to turn flow into a minimum diameter. Sizing runs twice so the second pass
 * works from results computed with the first pass's diameters; the scenario then runs again and
 * the model is saved. SimpleLogger echoes every message to the console and optionally to a file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Syrofen.Domain.ModelingObjects.Water;
using Syrofen.Support.Support;
using Syrofen.Support.Units;
using OpenFlows;
using OpenFlows.Domain.ModelingElements;
using OpenFlows.Water;
using OpenFlows.Water.Domain;
using OpenFlows.Water.Domain.ModelingElements;
using OpenFlows.Water.Domain.ModelingElements.NetworkElements;

namespace Syrofen.DendriticDesigner
{
    /// <summary>
    /// One named option whose typed value starts at its default and is replaced through SetValue;
    /// it also renders its own help entry, listing unit labels when a Dimension is supplied.
    /// </summary>
    public class CommandLineOption<TReturnType> : ICommandLineOptionHelp
    {
        public CommandLineOption(string key, TReturnType defaultValue, string helpMessage, bool isRequired, Syrofen.Support.Units.Dimension dimension = null)
        {
            // The key is stored lower-cased, so anything matching arguments against it must
            // lower-case argument names too, as the help text promises case-insensitive names.
            Key = key.ToLower();
            DefaultValue = defaultValue;
            // Until SetValue is called, Value equals the default, so an optional option that was
            // never supplied reads as DefaultValue.
            Value = DefaultValue;
            HelpMessage = helpMessage;
            IsRequired = isRequired;
            Dimension = dimension;
        }

        public void SetValue(TReturnType newValue)
        {
            Value = newValue;
        }

        public string GetCommandLineOptionHelp()
        {
            string requiredOrOptionalString;
            string availableUnitsDimension = string.Empty;

            if (IsRequired)
            {
                requiredOrOptionalString = "[REQUIRED]";
            }
            else
            {
                requiredOrOptionalString = "[OPTIONAL]";
            }

            if (Dimension != null)
            {
                availableUnitsDimension = "\n        Available Units: ";

                foreach (Unit unit in Dimension.Units)
                {
                    // Each unit label is appended quoted with a leading space, giving text such as
                    // ' "m/s" "ft/s"'.
                    availableUnitsDimension = availableUnitsDimension + " \"" + unit.Label + "\"";
                }
            }
            
            // Produces four spaces, the tag, two spaces, key="default", then the help on an
            // indented second line; a required key inputfile with default "" starts '
            // [REQUIRED]  inputfile=""'. The invariant culture keeps a default such as 0.5 printed
            // with a dot in every locale.
            return "    " + requiredOrOptionalString + "  " + Key + "=\"" + Convert.ToString(DefaultValue, CultureInfo.InvariantCulture) + "\" \n        " + HelpMessage + " " + availableUnitsDimension;
        }

        public bool GetCommandLineOptionIsRequired()
        {
            return IsRequired;
        }

        public string Key { get; }
        public string HelpMessage { get; }
        public TReturnType Value { get; private set; }
        public TReturnType DefaultValue { get; }
        public bool IsRequired { get; }
        public Syrofen.Support.Units.Dimension Dimension { get; }
    }
}

namespace Syrofen.DendriticDesigner
{
    /// <summary>
    /// Inverts friction headloss formulas: given flow in cubic meters per second, a headloss
    /// gradient in meters per meter and a friction coefficient, each method returns the diameter in
    /// meters at which the pipe loses exactly that gradient. Inputs must already be in SI units.
    /// </summary>
    public class HydraulicCalculator
    {
        public HydraulicCalculator()
        {
        }

        public double GetDiameterInMeters_HazenWilliams(double flowCubicMetersPerSecond, double headlossGradientInMeterPerMeter, double hazenCoefficient)
        {
            const double hazenConstant = 10.67;

            // The absolute value lets reversed (negative) flow size the same as forward flow; a
            // negative base raised to the fractional powers below would give NaN.
            double flow = Math.Abs(flowCubicMetersPerSecond);
            double exponent = 1.0 / 4.8655;

            // Solves S = 10.67 Q^1.85 / (C^1.85 D^4.8655) for D. Worked: Q = 0.01, S = 0.01, C =
            // 130 gives Q^1.85 ≈ 0.0001995, C^1.85 ≈ 8143, ratio ≈ 2.61e-5, so D ≈ 0.114 m. A
            // gradient of zero divides by zero and yields positive infinity.
            double diameterInMeters = Math.Pow(hazenConstant * Math.Pow(flow, 1.85) / (headlossGradientInMeterPerMeter * Math.Pow(hazenCoefficient, 1.85)), exponent);

            return diameterInMeters;
        }

        public double GetDiameterInMeters_ModifiedHazenWilliams(double flowCubicMetersPerSecond, double headlossGradientInMeterPerMeter, double modifiedHazenCoefficient)
        {
            double flow = Math.Abs(flowCubicMetersPerSecond);
            double exponent = 1.0 / 4.81;

            // Solves S = (Q/C)^1.81 / (994.62 D^4.81) for D; here the coefficient divides the flow
            // before the power is taken.
            double diameterInMeters = Math.Pow(Math.Pow(flow / modifiedHazenCoefficient, 1.81) / (994.62 * headlossGradientInMeterPerMeter), exponent);

            return diameterInMeters;
        }

        public double GetDiameterInMeters_Mannings(double flowCubicMetersPerSecond, double headlossGradientInMeterPerMeter, double manningsNCoefficient)
        {
            double flow = Math.Abs(flowCubicMetersPerSecond);

            // Inverts full-pipe Manning flow Q = π S^½ D^(8/3) / (4^(5/3) n). Worked: n = 0.012, Q
            // = 0.01, S = 0.01 gives numerator ≈ 10.08 × 0.00012 ≈ 0.00121, denominator ≈ 0.314,
            // ratio ≈ 0.00385, so D ≈ 0.124 m.
            double diameterInMeters = Math.Pow((Math.Pow(4.0, 5.0 / 3.0) * manningsNCoefficient * flow) / (Math.PI * Math.Pow(headlossGradientInMeterPerMeter, 1.0 / 2.0)), 3.0 / 8.0);

            return diameterInMeters;
        }

        public double GetDiameterInMeters_DarcyWeisbach(double flowCubicMetersPerSecond, double headlossGradientInMeterPerMeter, double roughnessHeightInMeters)
        {
            throw new NotImplementedException();
        }


        private double GetDarcyFrictionFactor(double roughnessHeightInMeters, double diameterInMeters)
        {
            throw new NotImplementedException();
        }
    }
}

namespace Syrofen.DendriticDesigner
{
    /// <summary>
    /// Drives one sizing run: the constructor parses options and sets up logging, and Design opens
    /// the model, sizes active pipes twice, reruns and saves. Each step returns 0 on success or 1
    /// on failure, and the first failure ends the run.
    /// </summary>
    public class IrrigationDesigner
    {
        public IrrigationDesigner(Dictionary<string, string> argumentDictionary)
        {
            UserOptions = new UserOptions(argumentDictionary);
            // The logger is built from the parsed options, so option parsing must come first; an
            // empty LogFile value limits logging to the console.
            Logger = new SimpleLogger(UserOptions.LogFile.Value);

            const string appVersion = "0.0.3";

            Logger.Divider();
            Logger.Log("DendriticDesigner " + appVersion);

            // When true, the constructor has only printed the help listing and done no further
            // setup.
            IsMissingRequiredOption = UserOptions.IsMissingRequiredOption;

            if (IsMissingRequiredOption)
            {
                PrintHelp();
                return;
            }
        }

        public int Design()
        {
            int result;

            try
            {
                // The session starts before any model access and is ended in finally, so it closes
                // even when DoDesign throws; any exception, such as NotImplementedException for an
                // unsupported friction method, becomes result 1 with its message and stack trace
                // logged.
                OpenFlowsWater.StartSession(UserOptions.LicenseType.Value);
                result = DoDesign();
            }
            catch (Exception ex)
            {
                result = 1;
                Logger.Log(ex.Message);
                Logger.Log(ex.StackTrace);
            }
            finally
            {
                OpenFlowsWater.EndSession();
            }

            return result;
        }


        private void PrintHelp()
        {
            Logger.EmptyLine();
            Logger.Log("Argument names are case insensitive. Use quotes if the argument value has whitespace, such as in a filepath.");
            Logger.Log("Optional arguments are shown with their default values.");
            Logger.EmptyLine();

            foreach (var item in UserOptions.CommandLineOptionsHelp)
            {
                Logger.Log(item.GetCommandLineOptionHelp());
            }

            Logger.EmptyLine();
        }

        private int DoDesign()
        {
            if (!File.Exists(UserOptions.InputFile.Value))
            {
                Logger.Log("Input file not found: " + UserOptions.InputFile.Value);
                return 1;
            }

            Logger.Log("Opening Input File: " + UserOptions.InputFile.Value);

            int result;

            // Disposing the model through using also covers the early returns below, so a failed
            // run or save still releases it.
            using (Model = OpenFlowsWater.Open(UserOptions.InputFile.Value))
            {
                // Display units must be read first: ConvertUserInputs converts velocities into
                // VelocityDisplayUnit, and PipeLibrary needs DiameterDisplayUnit to convert its
                // catalogue.
                GetDisplayUnits();

                ConvertUserInputs();

                // Stored as an int; PipeLibrary and SizePipeByHeadlossGradient both branch on
                // these numeric codes.
                FrictionMethod = (int)Model.ActiveScenario.Options.FrictionMethod;

                PipeLibrary = new PipeLibrary(UserOptions, Logger, FrictionMethod, DiameterDisplayUnit);

                int sizingIteration = 1;
                result = SizePipesForActiveScenario(sizingIteration);

                if (result > 0)
                {
                    return result;
                }

                // The second pass reruns the scenario first, so its velocities and flows come from
                // the diameters and coefficients chosen in the first pass.
                sizingIteration++;

                result = SizePipesForActiveScenario(sizingIteration);

                if (result > 0)
                {
                    return result;
                }

                Logger.Log("Rerunning scenario to update results.");

                // A final run makes the saved model's results match the diameters set in the
                // second pass.
                result = RunActiveScenario();

                if (result > 0)
                {
                    return result;
                }

                result = SaveModel();

                if (result > 0)
                {
                    return result;
                }

                Logger.Log("Sizing complete.");
                result = 0;
            }

            return result;
        }

        private void GetDisplayUnits()
        {
            DiameterDisplayUnit = Model.Units.NetworkUnits.Pipe.DiameterUnit.GetUnit();
            VelocityDisplayUnit = Model.Units.NetworkUnits.Pipe.VelocityUnit.GetUnit();
        }

        private void ConvertUserInputs()
        {
            // The headloss limit goes to meters per meter because HydraulicCalculator works in SI,
            // while velocity limits go to display units because they are compared directly with
            // pipe velocity results.
            MaxHeadlossGradientInMeterPerMeter = Model.Units.ConvertValue(UserOptions.MaxHeadlossGradient.Value, UserOptions.HeadlossGradientUnit.Value, Unit.MeterPerMeter);
            MinVelocityInDisplayUnits = Model.Units.ConvertValue(UserOptions.MinVelocity.Value, UserOptions.VelocityUnit.Value, VelocityDisplayUnit);
            MaxVelocityInDisplayUnits = Model.Units.ConvertValue(UserOptions.MaxVelocity.Value, UserOptions.VelocityUnit.Value, VelocityDisplayUnit);
        }

        private int SizePipesForActiveScenario(int iterationNum)
        {
            Logger.Log(string.Format("Sizing Pipe Diameters for Scenario {0}. Iteration {1}.", Model.ActiveScenario.Label, iterationNum));

            int result = RunActiveScenario();

            if (result > 0)
            {
                return result;
            }

            // Inactive pipes are left unchanged. Keeping the larger of the two candidates means
            // the chosen size meets the headloss limit and, as far as the catalogue allows, the
            // velocity rule.
            foreach (var pipe in Model.Network.Pipes.Elements().FindAll(p => p.Input.IsActive))
            {
                PipeSize pipeSize_Velocity = SizePipeByVelocity(pipe);
                PipeSize pipeSize_Headloss = SizePipeByHeadlossGradient(pipe);

                PipeSize chosenPipeSize;

                // Both sizes come from the same library, so their InnerDiameter values share one
                // unit and compare directly; on a tie the headloss size is taken.
                if (pipeSize_Velocity.InnerDiameter > pipeSize_Headloss.InnerDiameter)
                {
                    chosenPipeSize = pipeSize_Velocity;
                }
                else
                {
                    chosenPipeSize = pipeSize_Headloss;
                }

                // Diameter, material label and coefficient are written together, so the next run
                // and the next headloss calculation use the coefficient of the new size.
                pipe.Input.Diameter = chosenPipeSize.InnerDiameterInDisplayUnits;
                pipe.Input.Material = chosenPipeSize.Label;
                pipe.Input.FrictionCoefficient = chosenPipeSize.FrictionCoefficient;
            }

            result = 0;
            return result;
        }

        private int RunActiveScenario()
        {
            Logger.Log("Running Active Scenario: " + Model.ActiveScenario.Label);

            try
            {
                Model.RunActiveScenario();
                return 0;
            }
            catch
            {
                Logger.Log("Error running scenario. Check hydraulic model for valid simulation results.");
                return 1;
            }
        }

        private int SaveModel()
        {
            try
            {
                Logger.Log("Saving output: " + UserOptions.OutputFile.Value);
                Model.SaveAs(UserOptions.OutputFile.Value);

                return 0;
            }
            catch (Exception ex)
            {
                Logger.Log("Error while saving output file: " + UserOptions.OutputFile.Value);
                Logger.Log(ex.Message);
                Logger.Log(ex.StackTrace);

                return 1;
            }

        }

        #region Pipe Sizer

        /*
            Scale diameter up or down to meet target velocity.
            Alternate PipeSize if necessary
        */
        private PipeSize SizePipeByVelocity(IPipe pipe)
        {
            // Velocity falls with the square of diameter, so the diameter scaled to MaxVelocity is
            // the smallest keeping velocity at or below the maximum, and the one scaled to
            // MinVelocity is the largest keeping it at or above the minimum. The smallest
            // catalogue size at or above the first is taken when it does not exceed the second,
            // keeping velocity inside the band; otherwise PreferLowVelocity chooses between
            // undershooting the minimum and overshooting the maximum.
            PipeSize chosenPipeSize;

            double pipeDiameterInDisplayUnits = pipe.Input.Diameter;
            double pipeVelocityInDisplayUnits = pipe.Results.Velocity().Value;

            double diameterScaledForMaxVelocityInDisplayUnits = ScaleDiameterForTargetVelocity(pipeDiameterInDisplayUnits, pipeVelocityInDisplayUnits, MaxVelocityInDisplayUnits);
            double diameterScaledForMinVelocityInDisplayUnits = ScaleDiameterForTargetVelocity(pipeDiameterInDisplayUnits, pipeVelocityInDisplayUnits, MinVelocityInDisplayUnits);

            // Worked: a 100 mm pipe at 2 m/s with a 1.5 m/s maximum scales to 100 × √(2/1.5) ≈
            // 115.5 mm; with catalogue sizes 80, 100 and 125, small is 100 and large is 125.
            PipeSize smallPipeSize = PipeLibrary.GetNextSmallerPipeSize(diameterScaledForMaxVelocityInDisplayUnits);
            PipeSize largePipeSize = PipeLibrary.GetNextLargerPipeSize(diameterScaledForMaxVelocityInDisplayUnits);

            // Continuing, a 0.5 m/s minimum scales to 100 × √4 = 200 mm; 125 ≤ 200, so 125 is
            // chosen whatever PreferLowVelocity says.
            if (largePipeSize.InnerDiameterInDisplayUnits <= diameterScaledForMinVelocityInDisplayUnits)
            {
                chosenPipeSize = largePipeSize;
            }
            else if (UserOptions.PreferLowVelocity.Value)
            {
                chosenPipeSize = largePipeSize;
            }
            else
            {
                chosenPipeSize = smallPipeSize;
            }

            return chosenPipeSize;
        }

        private PipeSize SizePipeByHeadlossGradient(IPipe pipe)
        {
            HydraulicCalculator hydraulicCalculator = new HydraulicCalculator();

            double diameterInMeters;
            double diameterInDisplayUnits;

            // Flow is converted from the pipe's own flow unit to match the SI formulas; the
            // coefficient is the pipe's current one, which after the first pass is the library
            // coefficient of its chosen size.
            double flowInMetersCubedPerSecond = Model.Units.ConvertValue(pipe.Results.Flow().Value, pipe.Units.FlowUnit.GetUnit(), Unit.CubicMetersPerSecond);
            double hydraulicCoefficient = pipe.Input.FrictionCoefficient;

            if (FrictionMethod == 1) // Hazen Williams
            {
                diameterInMeters = hydraulicCalculator.GetDiameterInMeters_HazenWilliams(flowInMetersCubedPerSecond, MaxHeadlossGradientInMeterPerMeter, hydraulicCoefficient);
            }
            else if (FrictionMethod == 0) // Darcy Weisbach
            {
                Logger.Log("Darcy-Weisbach friction method is currently not supported.");
                throw new NotImplementedException();
            }
            else if (FrictionMethod == 3) // Modified Hazen Williams
            {
                diameterInMeters = hydraulicCalculator.GetDiameterInMeters_ModifiedHazenWilliams(flowInMetersCubedPerSecond, MaxHeadlossGradientInMeterPerMeter, hydraulicCoefficient);
            }
            else if (FrictionMethod == 2) // Manning's n
            {
                diameterInMeters = hydraulicCalculator.GetDiameterInMeters_Mannings(flowInMetersCubedPerSecond, MaxHeadlossGradientInMeterPerMeter, hydraulicCoefficient);
            }
            else
            {
                throw new NotImplementedException();
            }

            // Rounding up to the next catalogue size keeps the gradient at or below the maximum,
            // except when the required diameter exceeds every size and the largest is returned.
            diameterInDisplayUnits = Model.Units.ConvertValue(diameterInMeters, Unit.Meters, DiameterDisplayUnit);

            return PipeLibrary.GetNextLargerPipeSize(diameterInDisplayUnits);
        }

        // Solve V2/Vp = (D2/Dp)^2 for D2 (the scaled diameter)
        private double ScaleDiameterForTargetVelocity(double initialDiameter, double initialVelocity, double targetVelocity)
        {
            // Worked: 200 mm at 1 m/s with a 2 m/s target gives 200 × √0.5 ≈ 141 mm. A zero pipe
            // velocity gives 0, which both library lookups answer with the smallest size.
            double scaledDiameter = initialDiameter * Math.Sqrt(initialVelocity / targetVelocity);
            return scaledDiameter;
        }
        #endregion


        #region Properties

        public bool IsMissingRequiredOption { get; private set; }

        #region Private
        private UserOptions UserOptions { get; }
        /// <summary>
        /// Assigned by DoDesign's using statement; the helper methods read it only while that model
        /// is open.
        /// </summary>
        private IWaterModel Model { get; set; }
        private double MinVelocityInDisplayUnits { get; set; }
        private double MaxVelocityInDisplayUnits { get; set; }
        private double MaxHeadlossGradientInMeterPerMeter { get; set; }
        private PipeLibrary PipeLibrary { get; set; }
        private SimpleLogger Logger { get; }
        private int FrictionMethod { get; set; }
        private Unit DiameterDisplayUnit { get; set; }
        private Unit VelocityDisplayUnit { get; set; }
        #endregion

        #endregion
    }
}

namespace Syrofen.DendriticDesigner
{
    /// <summary>
    /// Holds the catalogue of pipe sizes, loaded from a delimited file when one is named and
    /// otherwise from a built-in metric list, sorted ascending by inner diameter so the lookups can
    /// walk it in order.
    /// </summary>
    public class PipeLibrary
    {
        public PipeLibrary(UserOptions userOptions, SimpleLogger logger, int frictionMethod, Unit diameterDisplayUnit)
        {
            Logger = logger;
            Logger.Log("Initializing Pipe Library.");

            UserOptions = userOptions;
            // The default factor must exist before either loader runs, since both use it when no
            // coefficient is given.
            GetDefaultFrictionFactor(frictionMethod);
            DiameterDisplayUnit = diameterDisplayUnit;

            PipeSizes = new List<PipeSize>();

            bool externalPipeLibraryImported = false;

            // An empty PipeLibraryFile means no file; an import that returns false because the
            // NominalDiameter column is missing falls back to the built-in sizes.
            if (UserOptions.PipeLibraryFile.Value != string.Empty)
            {
                externalPipeLibraryImported = ImportExternalPipeLibrary();
            }

            if (!externalPipeLibraryImported)
            {
                InitializeDefaultPipeSizes();
            }

            // Both lookup methods assume this ascending order. If an import yields no rows the
            // list is empty and First throws InvalidOperationException.
            SortByInnerDiameter();

            MinPipeSize = PipeSizes.First();
            MaxPipeSize = PipeSizes.Last();
        }

        public PipeSize GetNextLargerPipeSize(double targetDiameterInDisplayUnits)
        {
            // Walks upward and returns the first size whose display diameter is at least the
            // target, or the largest when none is: with 80, 100 and 125, a target of 90 gives 100
            // and 130 gives 125.
            Queue<PipeSize> pipeQueue = new Queue<PipeSize>(PipeSizes);

            PipeSize p = pipeQueue.Dequeue();

            while (p.InnerDiameterInDisplayUnits < targetDiameterInDisplayUnits && pipeQueue.Count > 0)
            {
                p = pipeQueue.Dequeue();
            }

            return p;
        }

        public PipeSize GetNextSmallerPipeSize(double targetDiameterInDisplayUnits)
        {
            // A reversed copy leaves PipeSizes ascending. Returns the largest size not above the
            // target, or the smallest when all exceed it: with 80, 100 and 125, a target of 115.5
            // gives 100 and 50 gives 80.
            List<PipeSize> reversedPipeSizes = new List<PipeSize>(PipeSizes);
            reversedPipeSizes.Reverse();

            Queue<PipeSize> pipeQueue = new Queue<PipeSize>(reversedPipeSizes);

            PipeSize p = pipeQueue.Dequeue();

            while (p.InnerDiameterInDisplayUnits > targetDiameterInDisplayUnits && pipeQueue.Count > 0)
            {
                p = pipeQueue.Dequeue();
            }

            return p;
        }

        private void GetDefaultFrictionFactor(int frictionMethod)
        {
            // The codes match those tested in SizePipeByHeadlossGradient; any other code leaves
            // the factor at 0.
            switch (frictionMethod)
            {
                case 1:
                    DefaultFrictionFactor = 130;
                    break;
                case 2:
                    DefaultFrictionFactor = 0.012;
                    break;
                case 0:
                    DefaultFrictionFactor = 0.3048;
                    break;
                case 3:
                    DefaultFrictionFactor = 1;
                    break;
                default:
                    break;
            }
        }

        private void InitializeDefaultPipeSizes()
        {
            Logger.Log("Initializing default pipe sizes.");

            // Thirty sizes from 10 to 2400, each used as both nominal and inner diameter and read
            // in UserOptions.DiameterUnit; the label ends in mm whatever that unit is.
            List<string> commonPipeSizes = new List<string>()
            {
                "10","15","20","25","32","40","50","65","80","100","125","150","200","250","300","350","400","450","500","600","700","800","900","1000","1200","1400","1600","1800","2000","2400"
            };

            // Invariant formatting matches the invariant parse in PipeSize, so a value such as
            // 0.012 survives the round trip in any locale.
            string defaultValue = DefaultFrictionFactor.ToString(CultureInfo.InvariantCulture);

            for (int i = 0; i < commonPipeSizes.Count; i++)
            {
                string fakeLabel = commonPipeSizes[i] + "mm";
                string nominalDiameter = commonPipeSizes[i];
                string innerDiameter = nominalDiameter;

                PipeSize newPipeSize = new PipeSize(fakeLabel, nominalDiameter, innerDiameter, defaultValue, UserOptions.DiameterUnit.Value, DiameterDisplayUnit);
                PipeSizes.Add(newPipeSize);
            }
        }

        private bool ImportExternalPipeLibrary()
        {
            Logger.Log("Importing custom pipe sizes.");

            string csvLabelColumnName = "Label";
            string csvNominalDiameterColumnName = "NominalDiameter";
            string csvInnerDiameterColumnName = "InnerDiameter";
            string csvFrictionCoefficientColumnName = "FrictionCoefficient";

            Dictionary<string, int> columnNames_to_indices = new Dictionary<string, int>();

            var reader = new StreamReader(File.Open(UserOptions.PipeLibraryFile.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            String csvText = reader.ReadLine();

            // Header names are matched exactly and case-sensitively; if a name repeats, the later
            // column's index wins.
            string[] csvColumnNames = csvText.Split(UserOptions.CsvDelimiter.Value);

            for (int i = 0; i < csvColumnNames.Length; i++)
            {
                string csvColumnName = csvColumnNames[i];
                columnNames_to_indices[csvColumnName] = i;
            }

            if (!columnNames_to_indices.ContainsKey(csvNominalDiameterColumnName))
            {
                Logger.Log("Pipe Library CSV file is missing required column: " + csvNominalDiameterColumnName);
                return false;
            }

            // Every remaining line is treated as a data row, blank ones included, with fields
            // found by header position; only NominalDiameter must be present as a column.
            while (!reader.EndOfStream)
            {
                string[] csvValues = reader.ReadLine().Split(UserOptions.CsvDelimiter.Value);

                string nominalDiameter = csvValues[columnNames_to_indices[csvNominalDiameterColumnName]];
                string label;

                if (columnNames_to_indices.ContainsKey(csvLabelColumnName))
                {
                    label = csvValues[columnNames_to_indices[csvLabelColumnName]];
                }
                else
                {
                    // Without a Label column the label is the nominal value, a space, and the
                    // unit's ToString text.
                    label = nominalDiameter + " " + UserOptions.DiameterUnit.Value.ToString();
                }

                string innerDiameter;
                if (columnNames_to_indices.ContainsKey(csvInnerDiameterColumnName))
                {
                    innerDiameter = csvValues[columnNames_to_indices[csvInnerDiameterColumnName]];
                }
                else
                {
                    // Without an InnerDiameter column the nominal value serves as the inner
                    // diameter used for sizing.
                    innerDiameter = nominalDiameter;
                }

                string frictionCoefficient;

                if (columnNames_to_indices.ContainsKey(csvFrictionCoefficientColumnName))
                {
                    frictionCoefficient = csvValues[columnNames_to_indices[csvFrictionCoefficientColumnName]];
                }
                else
                {
                    frictionCoefficient = DefaultFrictionFactor.ToString(CultureInfo.InvariantCulture);
                }

                PipeSize newPipeSize = new PipeSize(label, nominalDiameter, innerDiameter, frictionCoefficient, UserOptions.DiameterUnit.Value, DiameterDisplayUnit);
                PipeSizes.Add(newPipeSize);
            }

            return true;
        }

        private void SortByInnerDiameter()
        {
            PipeSizes = PipeSizes.OrderBy(p => p.InnerDiameter).ToList();
        }

        #region Properties
        public List<PipeSize> PipeSizes { get; private set; }
        private UserOptions UserOptions { get; }
        private PipeSize MinPipeSize { get; }
        private PipeSize MaxPipeSize { get; }
        private SimpleLogger Logger { get; }
        private double DefaultFrictionFactor { get; set; }
        private Unit DiameterDisplayUnit { get; set; }
        #endregion
    }
}

namespace Syrofen.DendriticDesigner
{
    /// <summary>
    /// One catalogue entry; the constructor parses its numeric fields from text and precomputes the
    /// inner diameter in the model's display unit so lookups need no conversion.
    /// </summary>
    public class PipeSize
    {
        public PipeSize(string label, string nominalDiameter, string innerDiameter, string frictionCoefficient, Unit diameterUnit, Unit diameterDisplayUnit)
        {
            Label = label;

            // Float style with the invariant culture accepts a sign, a dot decimal point, an
            // exponent and surrounding whitespace but no thousands separators; malformed text
            // throws FormatException.
            NominalDiameter = double.Parse(nominalDiameter, NumberStyles.Float, CultureInfo.InvariantCulture);

            InnerDiameter = double.Parse(innerDiameter, NumberStyles.Float, CultureInfo.InvariantCulture);

            FrictionCoefficient = double.Parse(frictionCoefficient, NumberStyles.Float, CultureInfo.InvariantCulture);

            DiameterUnit = diameterUnit;
            // InnerDiameter stays in the catalogue unit and drives sorting and the size
            // comparison, while this converted value drives the lookups and is written to the
            // model.
            InnerDiameterInDisplayUnits = diameterDisplayUnit.ConvertFrom(InnerDiameter, diameterUnit);
        }

        #region Properties
        public string Label { get; }
        public double NominalDiameter { get; }
        public double InnerDiameter { get; }
        public double InnerDiameterInDisplayUnits { get; }
        public double FrictionCoefficient { get; }
        public Unit DiameterUnit { get; }
        #endregion
    }
}

namespace Syrofen.DendriticDesigner
{
    /// <summary>
    /// Writes each message to the console and, when a log path is given, appends it to that file;
    /// the file is opened and closed on every call, so it is created on first use and earlier lines
    /// are kept.
    /// </summary>
    public class SimpleLogger
    {
        public SimpleLogger(string logPath)
        {
            LogPath = logPath;

            // An empty path turns file logging off. Only Log adds a timestamp, and only to the
            // file line.
            if (logPath == string.Empty) { UseLog = false; }
            else { UseLog = true; }
        }

        public void Log(string message)
        {
            Console.WriteLine(message);

            if (UseLog)
            {
                using (StreamWriter w = File.AppendText(LogPath))
                {
                    // DateTime.Now gives local time in the current culture's default format.
                    w.WriteLine($"{DateTime.Now} - {message}");
                }
            }
        }

        public void Divider()
        {
            string message = "--------------------------------------------------------------------------------------";
            Console.WriteLine(message);

            if (UseLog)
            {
                using (StreamWriter w = File.AppendText(LogPath))
                {
                    w.WriteLine(message);
                }
            }
        }

        public void EmptyLine()
        {
            string message = string.Empty;
            Console.WriteLine(message);

            if (UseLog)
            {
                using (StreamWriter w = File.AppendText(LogPath))
                {
                    w.WriteLine(message);
                }
            }
        }

        #region Properties
        private bool UseLog { get; }

        private string LogPath { get; }
        #endregion
    }
}
