/*
 * Splits each key=value argument into a case-insensitive dictionary and hands it to
 * IrrigationDesigner. Main returns 1 when a required option is missing, and otherwise returns
 * whatever Design returns.
 */
using System;
using System.Collections.Generic;

namespace Syrofen.DendriticDesigner
{
    public static class Program
    {
        // Each argument key=value: the key case-insensitive, the value all that follows the first '='.
        public static int Main(string[] args)
        {
            Dictionary<string, string> argumentDictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (string argument in args)
            {
                int separatorIndex = argument.IndexOf('=');

                // An index above 0 drops arguments with no '=' (IndexOf gives -1) and those whose
                // key would be empty. A repeated key keeps its last value.
                if (separatorIndex > 0)
                {
                    argumentDictionary[argument.Substring(0, separatorIndex)] = argument.Substring(separatorIndex + 1);
                }
            }

            IrrigationDesigner designer = new IrrigationDesigner(argumentDictionary);

            if (designer.IsMissingRequiredOption)
            {
                return 1;
            }

            return designer.Design();
        }
    }
}
