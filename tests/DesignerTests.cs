/*
 * xUnit tests drive IrrigationDesigner, UserOptions and PipeLibrary against a JSON model written
 * into a temporary folder, then read back the saved model, the log file or the console output.
 * Arguments fixes the input, output and log paths inside that folder and lets each test add or
 * override options. DoDesign reaches the designer's private DoDesign by reflection, which skips
 * the licence session that the stub always refuses. Dispose restores the culture that several
 * tests switch to de-DE, and it deletes the folder. The expected diameters come from the worked
 * sizing figures in the comments above each test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Syrofen.DendriticDesigner;
using Syrofen.Support.Units;
using Xunit;

namespace Syrofen.DendriticDesigner.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test and calls Dispose after it, so no folder or
    /// culture change carries over to the next test.
    /// </summary>
    public class DesignerTests : IDisposable
    {
        // R-1 -> J-1 -> J-2 <- J-3: P-3 is drawn against its flow; P-4 (inactive) would close a loop.
        // Flows by mass balance: P-1 1 + 3 + 0.5 = 4.5 L/s, P-2 3 + 0.5 = 3.5 L/s, P-3 -0.5 L/s.
        private const string BranchedModel = @"{ ""Scenario"": ""Base"", ""FrictionMethod"": ""HazenWilliams"",
  ""DiameterUnit"": ""mm"", ""VelocityUnit"": ""m/s"", ""FlowUnit"": ""L/s"", ""Reservoir"": ""R-1"",
  ""Demands"": { ""J-1"": 1.0, ""J-2"": 3.0, ""J-3"": 0.5 },
  ""Pipes"": [
    { ""Label"": ""P-1"", ""StartNode"": ""R-1"", ""StopNode"": ""J-1"", ""Diameter"": 100, ""Material"": ""PVC"", ""FrictionCoefficient"": 100, ""IsActive"": true },
    { ""Label"": ""P-2"", ""StartNode"": ""J-1"", ""StopNode"": ""J-2"", ""Diameter"": 100, ""Material"": ""PVC"", ""FrictionCoefficient"": 100, ""IsActive"": true },
    { ""Label"": ""P-3"", ""StartNode"": ""J-3"", ""StopNode"": ""J-2"", ""Diameter"": 100, ""Material"": ""PVC"", ""FrictionCoefficient"": 100, ""IsActive"": true },
    { ""Label"": ""P-4"", ""StartNode"": ""J-3"", ""StopNode"": ""R-1"", ""Diameter"": 150, ""Material"": ""Steel"", ""FrictionCoefficient"": 120, ""IsActive"": false } ] }";

        /// <summary>
        /// Each test instance gets its own temporary folder, so the model, the sized output and the
        /// log never collide between tests.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The culture is captured at construction so that Dispose can undo a de-DE culture set by
        /// a test. Without this, the decimal-comma culture would stay on the thread for later
        /// tests.
        /// </summary>
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Input, output and log default to files in the test folder. Each extra argument is split
        /// at its first '=' and adds or replaces a key. Because the comparer ignores case,
        /// "LICENSE=watercad" lands on the same key as "license".
        /// </summary>
        private Dictionary<string, string> Arguments(params string[] arguments)
        {
            Dictionary<string, string> argumentDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["input"] = Path.Combine(folder, "model.wtg"),
                ["output"] = Path.Combine(folder, "sized.wtg"),
                ["log"] = Path.Combine(folder, "design.log")
            };

            foreach (string argument in arguments)
            {
                string[] keyAndValue = argument.Split('=', 2);
                argumentDictionary[keyAndValue[0]] = keyAndValue[1];
            }

            return argumentDictionary;
        }

        // Runs the designer's code behind the licence check, as Design() does after OpenFlowsWater.StartSession.
        private int DoDesign(string model, params string[] arguments)
        {
            File.WriteAllText(Path.Combine(folder, "model.wtg"), model);
            IrrigationDesigner designer = new IrrigationDesigner(Arguments(arguments));
            // GetMethod finds the private instance method by name. Invoke wraps any exception it
            // throws in a TargetInvocationException, which is what the Darcy-Weisbach test
            // expects.
            MethodInfo doDesign = typeof(IrrigationDesigner).GetMethod("DoDesign", BindingFlags.NonPublic | BindingFlags.Instance);

            return (int)doDesign.Invoke(designer, null);
        }

        /// <summary>
        /// Some tests read the log after the designer has failed, so they rely on the message
        /// having been written before the failure.
        /// </summary>
        private string Log()
        {
            return File.ReadAllText(Path.Combine(folder, "design.log"));
        }

        /// <summary>
        /// Returns the saved model's Pipes array in file order, so index 3 is still P-4 from
        /// BranchedModel.
        /// </summary>
        private JsonElement[] SavedPipes()
        {
            JsonDocument saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "sized.wtg")));
            return saved.RootElement.GetProperty("Pipes").EnumerateArray().ToArray();
        }

        /// <summary>
        /// Returns every pipe's diameter, inactive ones included, in the model's own diameter unit.
        /// </summary>
        private double[] SavedDiameters()
        {
            return SavedPipes().Select(p => p.GetProperty("Diameter").GetDouble()).ToArray();
        }

        /// <summary>
        /// Redirects Console.Out to a StringWriter while the action runs. The finally block
        /// restores it, so a throwing action doesn't leave the console captured for later tests.
        /// </summary>
        private static string CaptureConsole(Action action)
        {
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);

            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }

            return writer.ToString();
        }

        // Default library (inner = nominal, C 130), 0.5 to 1.8 m/s, at most 0.008 m/m; the second pass uses C 130.
        // Velocity: D = sqrt(4Q / (pi V)); at 1.8 m/s P-1 56.4 mm -> 65 (65 <= 107.0 at 0.5 m/s), P-2 49.8 -> 50, P-3 18.8 -> 20.
        // Hazen-Williams: D = (10.67 Q^1.85 / (S C^1.85))^(1 / 4.8655): P-1 88.3 mm -> 100, P-2 80.3 -> 100, P-3 38.3 -> 40.
        // The larger of the two: 100, 100, 40 mm. 0.8 % is 0.008 m/m, and 1.6404 to 5.9055 ft/s is 0.5 to 1.8 m/s.
        [Theory]
        [InlineData]
        [InlineData("gradientunit=%", "maxgradient=0.8", "velocityunit=ft/s", "minvelocity=1.6404", "maxvelocity=5.9055")]
        public void Design_SizesEachActivePipeAndSavesTheModel(params string[] arguments)
        {
            // Both data rows must give the same sizes. The second row restates the default limits
            // in % and ft/s, so it tests the conversion of option units rather than different
            // limits.
            Assert.Equal(0, DoDesign(BranchedModel, arguments));

            JsonElement[] pipes = SavedPipes();
            // P-4 is inactive, so it keeps its 150 mm, Steel and C 120. Each active pipe takes the
            // chosen size's label as its Material (for example "100mm") and that size's C of 130.
            Assert.Equal(new double[] { 100, 100, 40, 150 }, SavedDiameters());
            Assert.Equal(new[] { "100mm", "100mm", "40mm", "Steel" }, pipes.Select(p => p.GetProperty("Material").GetString()));
            Assert.Equal(new double[] { 130, 130, 130, 120 }, pipes.Select(p => p.GetProperty("FrictionCoefficient").GetDouble()));
            Assert.False(pipes[3].GetProperty("IsActive").GetBoolean());
            Assert.EndsWith("Sizing complete.", Log().TrimEnd());
        }

        [Fact]
        public void Design_StopsAtTheRefusedLicence()
        {
            File.WriteAllText(Path.Combine(folder, "model.wtg"), BranchedModel);
            // The lower-case value must map to WaterCAD, because the stub's refusal message names
            // the licence type and the test looks for that name in the log.
            IrrigationDesigner designer = new IrrigationDesigner(Arguments("LICENSE=watercad"));

            // The stub's StartSession always throws, so Design must return 1 without writing the
            // sized model.
            Assert.Equal(1, designer.Design());
            Assert.False(File.Exists(Path.Combine(folder, "sized.wtg")));
            Assert.Contains("WaterCAD", Log());
        }

        [Fact]
        public void Help_IsPrintedWhenInputAndOutputAreMissing()
        {
            // The culture is set to de-DE before construction so the test can check that defaults
            // such as 0.008 print with a dot, not a comma.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            IrrigationDesigner designer = null;
            // The constructor itself prints the help, which is why the designer is created inside
            // the captured action and assigned from the lambda.
            string output = CaptureConsole(() => designer = new IrrigationDesigner(new Dictionary<string, string>()));

            Assert.True(designer.IsMissingRequiredOption);
            Assert.Contains("Missing valid value for required key input.", output);
            Assert.Contains("Missing valid value for required key output.", output);

            string[] keys = { "input", "output", "log", "pipelibrary", "maxgradient", "minvelocity", "maxvelocity", "gradientunit", "velocityunit", "diameterunit", "preferlowvelocity", "license", "csvdelimiter" };

            foreach (string key in keys)
            {
                // Each key must appear indented by two spaces and followed by =" at the start of
                // its default value.
                Assert.Contains("  " + key + "=\"", output);
            }

            Assert.Contains("Available Units:  \"m\" \"mm\" \"in\" \"ft\"", output);
            Assert.Contains("maxgradient=\"0.008\"", output);
        }

        [Fact]
        public void Options_KeepTheDefaultForAValueThatDoesNotParse()
        {
            UserOptions options = null;
            // Bad values for maxgradient and velocityunit fall back to their defaults with a
            // console message, while "in" is a valid diameter unit and is taken. No required
            // option counts as missing, because Arguments supplies input and output.
            string output = CaptureConsole(() => options = new UserOptions(Arguments("maxgradient=abc", "velocityunit=xyz", "diameterunit=in")));

            Assert.Equal(0.008, options.MaxHeadlossGradient.Value);
            Assert.Contains("Value for key maxgradient not recognized: abc. Default value 0.008 used instead.", output);
            // Assert.Same requires the very Unit instance held by the unit library, not just an
            // equal one.
            Assert.Same(Unit.VelocityMetersPerSecond, options.VelocityUnit.Value);
            Assert.Contains("Value for key velocityunit not recognized: xyz. Default value m/s used instead.", output);
            Assert.Equal("in", options.DiameterUnit.Value.Label);
            Assert.False(options.IsMissingRequiredOption);

            // A locale with a decimal comma still reads the dot as the decimal point.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            Assert.Equal(0.01, new UserOptions(Arguments("maxgradient=0.01")).MaxHeadlossGradient.Value);
        }

        // A model in in, ft/s and gpm; 150 and 100 gpm are 9.464 and 6.309 L/s. The library in inches, C 150.
        // Velocity at 1.8 m/s: 3.22 in -> 3.284 and 2.63 in -> 3.284 (both reach 0.5 m/s below 6.11 and 4.99 in).
        // Hazen-Williams at 0.008 m/m: 4.37 in -> 6.301 and 3.75 in -> 4.280.
        [Fact]
        public void PipeLibrary_SizesFromACsvFileInItsOwnUnits()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string model = @"{ ""Scenario"": ""Base"", ""FrictionMethod"": ""HazenWilliams"",
  ""DiameterUnit"": ""in"", ""VelocityUnit"": ""ft/s"", ""FlowUnit"": ""gpm"", ""Reservoir"": ""R-1"",
  ""Demands"": { ""J-1"": 50, ""J-2"": 100 },
  ""Pipes"": [
    { ""Label"": ""P-1"", ""StartNode"": ""R-1"", ""StopNode"": ""J-1"", ""Diameter"": 4, ""Material"": ""PVC"", ""FrictionCoefficient"": 130, ""IsActive"": true },
    { ""Label"": ""P-2"", ""StartNode"": ""J-1"", ""StopNode"": ""J-2"", ""Diameter"": 4, ""Material"": ""PVC"", ""FrictionCoefficient"": 130, ""IsActive"": true } ] }";
            string library = Path.Combine(folder, "library.csv");
            // The file is semicolon-separated with a header row, and its diameters are in inches,
            // as diameterunit=in states. With de-DE active, values such as 3.284 must still parse
            // with a dot.
            File.WriteAllText(library, "Label;NominalDiameter;InnerDiameter;FrictionCoefficient\nPVC 1;1;1.195;150\nPVC 2;2;2.193;150\nPVC 3;3;3.284;150\nPVC 4;4;4.280;150\nPVC 6;6;6.301;150\n");

            Assert.Equal(0, DoDesign(model, "pipelibrary=" + library, "csvdelimiter=;", "diameterunit=in"));

            JsonElement[] pipes = SavedPipes();
            // The saved diameters are the library's inner diameters, not its nominal ones, given
            // in the model's inch unit.
            Assert.Equal(new[] { 6.301, 4.28 }, SavedDiameters());
            Assert.Equal(new[] { "PVC 6", "PVC 4" }, pipes.Select(p => p.GetProperty("Material").GetString()));
            Assert.Equal(new double[] { 150, 150 }, pipes.Select(p => p.GetProperty("FrictionCoefficient").GetDouble()));
        }

        [Fact]
        public void PipeLibrary_FillsMissingColumnsAndRefusesAValueThatDoesNotParse()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            string library = Path.Combine(folder, "library.csv");

            File.WriteAllText(library, "Label,InnerDiameter\nSmall,20\n");
            // Without a NominalDiameter column, the test expects 30 sizes with the first labelled
            // "10mm", in the default library's label style, rather than the file's single row
            // "Small".
            PipeLibrary withoutNominal = new PipeLibrary(new UserOptions(Arguments("pipelibrary=" + library)), new SimpleLogger(string.Empty), 1, Unit.Millimeters);
            Assert.Equal(30, withoutNominal.PipeSizes.Count);
            Assert.Equal("10mm", withoutNominal.PipeSizes[0].Label);

            File.WriteAllText(library, "NominalDiameter,FrictionCoefficient\n4,140\n2,140\n");
            PipeLibrary withoutLabel = new PipeLibrary(new UserOptions(Arguments("pipelibrary=" + library, "diameterunit=in")), new SimpleLogger(string.Empty), 1, Unit.Millimeters);
            // Without a Label column, sizes are named from the nominal diameter and the option's
            // unit. They come out ascending even though the file lists 4 before 2.
            Assert.Equal(new[] { "2 in", "4 in" }, withoutLabel.PipeSizes.Select(p => p.Label));
            // With no InnerDiameter column, the inner diameter equals the nominal one: 2 in × 25.4
            // = 50.8 mm, checked to 9 decimal places.
            Assert.Equal(50.8, withoutLabel.PipeSizes[0].InnerDiameterInDisplayUnits, 9);

            File.WriteAllText(library, "NominalDiameter\n100\n");
            PipeLibrary withoutFriction = new PipeLibrary(new UserOptions(Arguments("pipelibrary=" + library)), new SimpleLogger(string.Empty), 2, Unit.Millimeters);
            // With no friction column and 2 as the third argument, the coefficient falls back to
            // 0.012, the Manning's n used in the friction tests. FrictionMethod.Mannings has the
            // value 2.
            Assert.Equal(0.012, withoutFriction.PipeSizes[0].FrictionCoefficient);

            File.WriteAllText(library, "NominalDiameter,InnerDiameter\n100,abc\n");
            // Unlike an option value, a library value that doesn't parse throws a FormatException
            // instead of falling back to a default.
            Assert.Throws<FormatException>(() => new PipeLibrary(new UserOptions(Arguments("pipelibrary=" + library)), new SimpleLogger(string.Empty), 1, Unit.Millimeters));
        }

        // Manning's, n 0.012: D = (4^(5/3) n Q / (pi S^0.5))^(3/8): 96.1, 87.4, 42.2 mm -> 100, 100, 50.
        // Modified Hazen-Williams, C 1: D = ((Q / C)^1.81 / (994.62 S))^(1 / 4.81): 85.0, 77.4, 37.2 mm -> 100, 80, 40.
        [Theory]
        [InlineData("Mannings", new double[] { 100, 100, 50, 150 })]
        [InlineData("ModifiedHazenWilliams", new double[] { 100, 80, 40, 150 })]
        public void FrictionMethods_SizeByTheirOwnFormula(string frictionMethod, double[] expectedDiameters)
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // Replace touches only the friction method, because "HazenWilliams" appears nowhere
            // else in BranchedModel. JsonStringEnumConverter then reads the new name.
            Assert.Equal(0, DoDesign(BranchedModel.Replace("HazenWilliams", frictionMethod)));
            Assert.Equal(expectedDiameters, SavedDiameters());
        }

        [Fact]
        public void FrictionMethods_DarcyWeisbachIsNotSupported()
        {
            // The exception reaches the test wrapped by reflection. Its message must already be in
            // the log, and no sized model may exist.
            Assert.Throws<TargetInvocationException>(() => DoDesign(BranchedModel.Replace("HazenWilliams", "DarcyWeisbach")));
            Assert.Contains("Darcy-Weisbach friction method is currently not supported.", Log());
            Assert.False(File.Exists(Path.Combine(folder, "sized.wtg")));
        }

        // 1.5 to 1.8 m/s, the gradient out of the way: P-1 (4.5 L/s) needs 56.4 to 61.8 mm, between 50 and 65.
        [Theory]
        [InlineData("true", 65)]
        [InlineData("false", 50)]
        public void PreferLowVelocity_ChoosesBetweenTheNeighbouringSizes(string preferLowVelocity, double expectedDiameter)
        {
            // maxgradient=1 m/m makes the head-loss bound far looser than the velocity bound.
            // 4.9213 and 5.9055 ft/s are 1.5 and 1.8 m/s. At 4.5 L/s, 65 mm gives about 1.36 m/s
            // and 50 mm about 2.29 m/s, so neither size fits and the flag chooses between them.
            Assert.Equal(0, DoDesign(BranchedModel, "preferlowvelocity=" + preferLowVelocity, "maxgradient=1", "velocityunit=ft/s", "minvelocity=4.9213", "maxvelocity=5.9055"));
            Assert.Equal(expectedDiameter, SavedDiameters()[0]);
        }

        [Theory]
        [InlineData("false", "true")]
        [InlineData("\"J-3\": 0.5", "\"J-5\": 0.5")]
        public void Run_StopsOnALoopOrACutOffDemand(string find, string replacement)
        {
            // Turning "false" into "true" activates P-4 and closes the loop R-1, J-1, J-2, J-3.
            // Renaming J-3's demand to J-5, a node no pipe touches, cuts that demand off from the
            // reservoir. Both cases must return 1, log the scenario error and save nothing.
            Assert.Equal(1, DoDesign(BranchedModel.Replace(find, replacement)));
            Assert.Contains("Error running scenario", Log());
            Assert.False(File.Exists(Path.Combine(folder, "sized.wtg")));
        }
    }
}
