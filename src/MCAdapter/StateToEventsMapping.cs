/*
 * Maps a machine status code, a decimal string holding one bit value from 1 to 64, to
 * MTConnect-style values: functional mode, condition qualifier, condition level and execution
 * state. Any other string, such as a combined value like 3, falls to the default case.
 */
using System.Diagnostics.CodeAnalysis;

namespace MCAdapter
{
    [SuppressMessage("ReSharper", "LocalizableElement")]
    internal class StateToEventsMapping
    {
        /// <summary>
        /// Every known code maps to a mode; unknown codes give an empty string.
        /// </summary>
        public static string GetFunctionalModeValueFromStatus(string newValue)
        {
            switch (newValue)
            {
                case "1": return "PRODUCTION";
                case "2": return "PRODUCTION";
                case "4": return "PRODUCTION";
                case "8": return "PROCESS_DEVELOPMENT";
                case "16": return "PRODUCTION";
                case "32": return "MAINTENANCE";
                case "64": return "MAINTENANCE";
                default: return "";
            }
        }

        /// <summary>
        /// Only 4, 32 and 64 carry a qualifier: 4 pairs with Fault and HIGH, 32 with Warning and
        /// HIGH, and 64 with Warning and LOW.
        /// </summary>
        public static string GetConditionQualifierFromStatus(string newValue)
        {
            const string noQualifier = "";
            const string highQualifier = "HIGH";
            const string lowQualifier = "LOW";
            switch (newValue)
            {
                case "1": return noQualifier;
                case "2": return noQualifier;
                case "4": return highQualifier;
                case "8": return noQualifier;
                case "16": return noQualifier;
                case "32": return highQualifier;
                case "64": return lowQualifier;
                default: return noQualifier;
            }
        }

        /// <summary>
        /// The empty level returned for unknown codes is not Normal, so ValidateAndCorrectCondition
        /// later gives such a condition qualifier LOW and native code 0.
        /// </summary>
        public static string GetConditionValueFromStatus(string newValue)
        {
            const string warning = "Warning";
            const string normal = "Normal";
            const string fault = "Fault";
            switch (newValue)
            {
                case "1": return normal;
                case "2": return normal;
                case "4": return fault;
                case "8": return normal;
                case "16": return normal;
                case "32": return warning;
                case "64": return warning;
                default: return "";
            }
        }

        /// <summary>
        /// Codes 8, 32 and 64 have no execution state and return an empty string, the same as
        /// unknown codes.
        /// </summary>
        public static string GetExecutionValueFromStatus(string newValue)
        {
            switch (newValue)
            {
                case "1": return "ACTIVE";
                case "2": return "READY";
                case "4": return "STOPPED";
                case "8": return "";
                case "16": return "PROGRAM_STOPPED";
                case "32": return "";
                case "64": return "";
                default: return "";
            }
        }
    }
}
