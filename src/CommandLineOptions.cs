/*
 * Turns a map of argument keys to raw text into typed settings for a tool that reads and writes
 * .wtg water models: file paths, headloss gradient and velocity limits with their units, pipe
 * library CSV options, a low-velocity preference and a product license. The constructor first
 * builds every option with its key, default and help text and adds each one to a help list. It
 * then parses any matching value from the map. A value that fails to parse is reported on the
 * console and the option keeps its constructed value. A required option that is absent or unusable
 * sets a flag for callers to check; no exception is thrown.
 */
using Syrofen.Support.Units;
using OpenFlows.Water;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Syrofen.DendriticDesigner
{
    public class UserOptions
    {
        /// <summary>
        /// The order of steps matters: the flag is cleared and the help list is created before the
        /// options are built and added to it, and the options must exist before SetOptions reads
        /// them.
        /// </summary>
        public UserOptions(Dictionary<string, string> argumentDictionary) 
        {
            IsMissingRequiredOption = false;
            ArgumentDictionary = argumentDictionary;

            CommandLineOptionsHelp = new List<ICommandLineOptionHelp>();

            InitialzeOptions();
            SetOptions();
        }

        /// <summary>
        /// The order of the Add calls fixes the order in which entries appear in
        /// CommandLineOptionsHelp.
        /// </summary>
        private void InitialzeOptions()
        {
            string help = "Absolute or relative path to the input .wtg water model.";
            InputFile = new CommandLineOption<string>("input", string.Empty, help, true, null);
            CommandLineOptionsHelp.Add(InputFile);

            help = "Absolute or relative path to the output .wtg water model.";
            OutputFile = new CommandLineOption<string>("output", string.Empty, help, true, null);
            CommandLineOptionsHelp.Add(OutputFile);

            help = "Absolute or relative path to a log text file. If file exists, it will be appended.";
            LogFile = new CommandLineOption<string>("log", string.Empty, help, false);
            CommandLineOptionsHelp.Add(LogFile);

            help = "Absolute or relative path to CSV file. See help documentation for CSV columns.";
            PipeLibraryFile = new CommandLineOption<string>("pipelibrary", string.Empty, help, false);
            CommandLineOptionsHelp.Add(PipeLibraryFile);

            help = "Maximum Allowable Headloss Gradient";
            MaxHeadlossGradient = new CommandLineOption<double>("maxgradient", 0.008, help, false);
            CommandLineOptionsHelp.Add(MaxHeadlossGradient);

            help = "Target Minimum Velocity";
            MinVelocity = new CommandLineOption<double>("minvelocity", 0.5, help, false);
            CommandLineOptionsHelp.Add(MinVelocity);

            help = "Target Maximum Velocity";
            MaxVelocity = new CommandLineOption<double>("maxvelocity", 1.8, help, false);
            CommandLineOptionsHelp.Add(MaxVelocity);

            help = "Units for user-defined Headloss Gradient";
            Dimension labelDimension = Dimension.Slope;
            // Each Unit option carries a Dimension, which SetOptionUnit passes to Unit.FromLabel
            // together with the user's label.
            HeadlossGradientUnit = new CommandLineOption<Unit>("gradientunit", Unit.MeterPerMeter, help, false, labelDimension);
            CommandLineOptionsHelp.Add(HeadlossGradientUnit);

            help = "Units for user-defined velocity";
            labelDimension = Dimension.Velocity;
            VelocityUnit = new CommandLineOption<Unit>("velocityunit", Unit.VelocityMetersPerSecond, help, false, labelDimension);
            CommandLineOptionsHelp.Add(VelocityUnit);

            help = "Units for diameter in Pipe Library CSV File";
            labelDimension = Dimension.Length;
            DiameterUnit = new CommandLineOption<Unit>("diameterunit", Unit.Millimeters, help, false, labelDimension);
            CommandLineOptionsHelp.Add(DiameterUnit);

            help = "If true, when a pipe with target velocity range is not available, use a lower velocity (higher diameter) pipe. If false, use a higher velocity (lower diameter) pipe.";
            PreferLowVelocity = new CommandLineOption<bool>("preferlowvelocity", true, help, false);
            CommandLineOptionsHelp.Add(PreferLowVelocity);

            help = "Options: WaterGEMS, WaterCAD, WaterOPS";
            LicenseType = new CommandLineOption<WaterProductLicenseType>("license", WaterProductLicenseType.WaterGEMS, help, false);
            CommandLineOptionsHelp.Add(LicenseType);

            help = "Single character delimiter for Pipe Library CSV file, wrapped in quotes.";
            CsvDelimiter = new CommandLineOption<char>("csvdelimiter", ',', help, false);
            CommandLineOptionsHelp.Add(CsvDelimiter);
        }

        /// <summary>
        /// Each option is read once. Every setter touches only its own option and the shared flag,
        /// so the order of these calls carries no dependency.
        /// </summary>
        private void SetOptions()
        {
            SetOptionPath(InputFile);
            SetOptionPath(OutputFile);
            SetOptionPath(LogFile);
            SetOptionPath(PipeLibraryFile);
            SetOptionDouble(MaxHeadlossGradient);
            SetOptionDouble(MinVelocity);
            SetOptionDouble(MaxVelocity);
            SetOptionUnit(HeadlossGradientUnit);
            SetOptionUnit(VelocityUnit);
            SetOptionUnit(DiameterUnit);
            SetOptionBool(PreferLowVelocity);
            SetOptionChar(CsvDelimiter);
            SetOptionLicense(LicenseType);
        }

        /// <summary>
        /// Relative paths are resolved against the process's current working directory, so
        /// "models\a.wtg" becomes that directory plus the relative part. Input that
        /// Path.GetFullPath rejects, such as an empty value, lands in the catch block.
        /// </summary>
        private void SetOptionPath(CommandLineOption<string> commandLineOption)
        {
            if (ArgumentDictionary.ContainsKey(commandLineOption.Key))
            {
                try
                {
                    commandLineOption.SetValue(Path.GetFullPath(ArgumentDictionary[commandLineOption.Key]));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Full filepath for key " + commandLineOption.Key + " not recognized: " + ArgumentDictionary[commandLineOption.Key]);
                    Console.WriteLine("Error: " + ex.Message);
                    Console.WriteLine("Proceeding without the specified file.");

                    // A path that cannot be resolved counts as missing when the option is
                    // required, just as an absent key does.
                    if (commandLineOption.IsRequired)
                    {
                        IsMissingRequiredOption = true;
                        Console.WriteLine("Missing valid value for required key " + commandLineOption.Key + ".");
                    }
                }
            }
            else if (commandLineOption.IsRequired)
            {
                IsMissingRequiredOption = true;
                Console.WriteLine("Missing valid value for required key " + commandLineOption.Key + ".");
            }
        }

        /// <summary>
        /// Parsing uses the invariant culture and NumberStyles.Float, so "0.01" and "1e-2" parse to
        /// 0.01. "0,01" fails because Float does not allow group separators, and the option then
        /// keeps its constructed value.
        /// </summary>
        private void SetOptionDouble(CommandLineOption<double> commandLineOption)
        {
            if (ArgumentDictionary.ContainsKey(commandLineOption.Key))
            {
                double parsedDouble;

                if (Double.TryParse(ArgumentDictionary[commandLineOption.Key], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedDouble))
                {
                    commandLineOption.SetValue(parsedDouble);
                }
                else
                {
                    Console.WriteLine("Value for key " + commandLineOption.Key + " not recognized: " + ArgumentDictionary[commandLineOption.Key]
                        + ". Default value " + commandLineOption.DefaultValue.ToString() + " used instead.");

                    if (commandLineOption.IsRequired)
                    {
                        IsMissingRequiredOption = true;
                        Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
                    }
                }
            }
            else if (commandLineOption.IsRequired)
            {
                IsMissingRequiredOption = true;
                Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
            }
        }

        /// <summary>
        /// Boolean.TryParse accepts only "true" or "false", in any letter case. "1" or "yes" fails
        /// and leaves the constructed value in place.
        /// </summary>
        private void SetOptionBool(CommandLineOption<bool> commandLineOption)
        {
            if (ArgumentDictionary.ContainsKey(commandLineOption.Key))
            {
                bool parsedBool;

                if (Boolean.TryParse(ArgumentDictionary[commandLineOption.Key], out parsedBool))
                {
                    commandLineOption.SetValue(parsedBool);
                }
                else
                {
                    Console.WriteLine("Value for key " + commandLineOption.Key + " not recognized: " + ArgumentDictionary[commandLineOption.Key]
                        + ". Default value " + commandLineOption.DefaultValue.ToString() + " used instead.");

                    if (commandLineOption.IsRequired)
                    {
                        IsMissingRequiredOption = true;
                        Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
                    }
                }
            }
            else if (commandLineOption.IsRequired)
            {
                IsMissingRequiredOption = true;
                Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
            }
        }

        /// <summary>
        /// Char.TryParse needs a string of exactly one character: "," or ";" succeeds, while ",;"
        /// or an empty value fails.
        /// </summary>
        private void SetOptionChar(CommandLineOption<char> commandLineOption)
        {
            if (ArgumentDictionary.ContainsKey(commandLineOption.Key))
            {
                char parsedChar;

                if (Char.TryParse(ArgumentDictionary[commandLineOption.Key], out parsedChar))
                {
                    commandLineOption.SetValue(parsedChar);
                }
                else
                {
                    Console.WriteLine("Value for key " + commandLineOption.Key + " not recognized: " + ArgumentDictionary[commandLineOption.Key]
                        + ". Default value " + commandLineOption.DefaultValue.ToString() + " used instead.");

                    if (commandLineOption.IsRequired)
                    {
                        IsMissingRequiredOption = true;
                        Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
                    }
                }
            }
            else if (commandLineOption.IsRequired)
            {
                IsMissingRequiredOption = true;
                Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
            }
        }

        /// <summary>
        /// Any exception from Unit.FromLabel, whatever its type, is treated as an unrecognized
        /// label.
        /// </summary>
        private void SetOptionUnit(CommandLineOption<Unit> commandLineOption)
        {
            if (ArgumentDictionary.ContainsKey(commandLineOption.Key))
            {
                try
                {
                    commandLineOption.SetValue(Unit.FromLabel(commandLineOption.Dimension, ArgumentDictionary[commandLineOption.Key]));
                }
                catch
                {
                    Console.WriteLine("Value for key " + commandLineOption.Key + " not recognized: " + ArgumentDictionary[commandLineOption.Key]
                        + ". Default value " + commandLineOption.DefaultValue.ToString() + " used instead.");

                    if (commandLineOption.IsRequired)
                    {
                        IsMissingRequiredOption = true;
                        Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
                    }
                }
            }
            else if (commandLineOption.IsRequired)
            {
                IsMissingRequiredOption = true;
                Console.WriteLine("Missing valid value for required key: " + commandLineOption.Key + ".");
            }
        }

        /// <summary>
        /// Unlike the other setters, this one always calls SetValue and prints nothing. It compares
        /// the value in lower case, so "WaterCAD" or "WATERCAD" gives WaterCAD. A missing key or
        /// any other text, such as "gems", gives WaterGEMS.
        /// </summary>
        private void SetOptionLicense(CommandLineOption<WaterProductLicenseType> commandLineOption)
        {
            WaterProductLicenseType parsedLicensedType;

            if (ArgumentDictionary.ContainsKey(commandLineOption.Key) && ArgumentDictionary[commandLineOption.Key].ToLower() == "watercad")
            {
                parsedLicensedType = WaterProductLicenseType.WaterCAD;
            }
            else if (ArgumentDictionary.ContainsKey(commandLineOption.Key) && ArgumentDictionary[commandLineOption.Key].ToLower() == "waterops")
            {
                parsedLicensedType = WaterProductLicenseType.WaterOPS;
            }
            else
            {
                parsedLicensedType = WaterProductLicenseType.WaterGEMS;
            }

            commandLineOption.SetValue(parsedLicensedType);
        }                     

        public IList<ICommandLineOptionHelp> CommandLineOptionsHelp { get; }
        /// <summary>
        /// Within this class the flag only goes from false to true, so one failed required option
        /// stays recorded after later options parse successfully.
        /// </summary>
        public bool IsMissingRequiredOption { get; private set; }

        public CommandLineOption<String> InputFile { get; private set; }
        public CommandLineOption<String> OutputFile { get; private set; }
        public CommandLineOption<String> LogFile { get; private set; }
        public CommandLineOption<String> PipeLibraryFile { get; private set; }
        public CommandLineOption<double> MaxHeadlossGradient { get; private set; }
        public CommandLineOption<double> MinVelocity { get; private set; }
        public CommandLineOption<double> MaxVelocity { get; private set; }
        public CommandLineOption<Unit> HeadlossGradientUnit { get; private set; }
        public CommandLineOption<Unit> VelocityUnit { get; private set; }
        public CommandLineOption<Unit> DiameterUnit { get; private set; }
        public CommandLineOption<bool> PreferLowVelocity { get; set; }
        public CommandLineOption<WaterProductLicenseType> LicenseType { get; private set; }
        public CommandLineOption<char> CsvDelimiter { get; private set; }
        /// <summary>
        /// Holds the raw argument map that every SetOption method reads. Lookups use whatever key
        /// comparer the caller's dictionary was built with.
        /// </summary>
        private Dictionary<string, string> ArgumentDictionary { get; set; }
    }
}
