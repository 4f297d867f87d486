/*
 * Holds one CONDITION data item with its level, qualifier, native code, native severity and
 * message, and normalizes these fields so stored and newly read conditions can be compared field
 * by field.
 */
using MTConnectXmlUtil;

namespace MCAdapter
{
    public class Condition : DataItem
    {
        public string Qualifier { get; set; }
        public string NativeSeverity { get; set; }
        public string NativeCode { get; set; }
        public string Message { get; set; }
        public string Level { get; internal set; }

        public Condition(string name, string type, string subType, string category, string id)
            : base(name, type, subType, "CONDITION", id)
        {
        }

        /// <summary>
        /// A Normal level clears the qualifier and native fields but keeps Message. Other levels
        /// turn any qualifier other than LOW or HIGH into LOW, and an empty native code or severity
        /// into 0. Null fields do not count as empty and stay null.
        /// </summary>
        public static void ValidateAndCorrectCondition(Condition condition)
        {
            if (condition.Level == "Normal")
            {
                condition.Qualifier = string.Empty;
                condition.NativeSeverity = string.Empty;
                condition.NativeCode = string.Empty;
                return;
            }

            if (condition.Qualifier != "LOW" && condition.Qualifier != "HIGH")
            {
                condition.Qualifier = "LOW";
            }

            if (condition.NativeCode == string.Empty)
            {
                condition.NativeCode = "0";
            }

            if (condition.NativeSeverity == string.Empty)
            {
                condition.NativeSeverity = "0";
            }
        }
    }

}
