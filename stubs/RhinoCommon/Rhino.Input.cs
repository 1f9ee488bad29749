// Stand-in for the Rhino.Input namespace of RhinoCommon's API, written for this project; it is not their code.
using System;
using System.Globalization;
using Rhino.Commands;

namespace Rhino.Input
{
    /// <summary>
    /// Holds only the results this stub produces, with the same numbers as RhinoCommon's GetResult,
    /// which also has other members such as Number and Miss.
    /// </summary>
    public enum GetResult
    {
        NoResult = 0,
        Cancel = 1,
        Nothing = 2,
        Object = 12,
        Option = 3,
        Point = 8,
        Undo = 6,
    }

    public static partial class RhinoGet
    {
        public static Result GetInteger(string prompt, bool acceptNothing, ref int outputNumber, int lowerLimit, int upperLimit)
        {
            var number = AskNumber(prompt, outputNumber, lowerLimit, upperLimit, true);
            if (number == null) return Result.Cancel;
            outputNumber = (int)number.Value;
            return Result.Success;
        }

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            var number = AskNumber(prompt, outputNumber, lowerLimit, upperLimit, false);
            if (number == null) return Result.Cancel;
            outputNumber = number.Value;
            return Result.Success;
        }

        /// <summary>
        /// Asks <c>prompt &lt;current&gt;</c> until a number within the limits is typed; Enter takes the
        /// current value, Esc gives null.
        /// </summary>
        internal static double? AskNumber(string prompt, double current, double low, double high, bool integer)
        {
            while (true)
            {
                var answer = RhinoApp.ReadAnswer($"{prompt} <{Show(current)}>");
                if (answer == null) return null;
                if (answer.Length == 0) return current;
                if (TryNumber(answer, low, high, integer, out var number)) return number;
            }
        }

        /// <summary>Reads a number within the limits, or says what is wrong with the text.</summary>
        internal static bool TryNumber(string text, double low, double high, bool integer, out double number)
        {
            bool read;
            if (!integer) read = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
            else
            {
                read = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole);
                number = whole;
            }
            if (!read)
                RhinoApp.WriteLine(integer ? $"\"{text}\" is not a whole number." : $"\"{text}\" is not a number.");
            else if (number < low)
                RhinoApp.WriteLine($"The number must be at least {Show(low)}.");
            else if (number > high)
                RhinoApp.WriteLine($"The number must be at most {Show(high)}.");
            else
                return true;
            return false;
        }

        internal static string Show(double number) => number.ToString(CultureInfo.InvariantCulture);
    }
}
