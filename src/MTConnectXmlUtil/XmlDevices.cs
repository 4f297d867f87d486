/*
 * Keeps the last known value of each configured data item and turns an MTConnectStreams
 * current-data file into pipe-delimited lines of changes. The constructor loads the device list
 * once. Each GetDataItems or GetConditions call reloads the current file, picks the first stream
 * named like a loaded device, and reports only items whose value differs from the stored one,
 * updating the stored copy as it compares. A second call on an unchanged file therefore returns an
 * empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using log4net;
using MCAdapter;

namespace MTConnectXmlUtil
{
    /// <summary>
    /// Value starts empty, so the first non-empty value read counts as a change. Time is stamped
    /// once at construction, in UTC with seven fractional digits.
    /// </summary>
    public class DataItem
    {
        public DataItem(string name, string type, string subType, string category, string id)
        {
            Name = name;
            Type = type;
            SubType = subType;
            Category = category;
            Id = id;
            Value = string.Empty;
            Time = DateTime.UtcNow.ToString("yyyy-MM-dd\\THH:mm:ss.fffffffK");
        }

        public string Name { get; set; }
        public string Type { get; set; }
        public string SubType { get; set; }
        public string Value { get; set; }
        public string Time { get; set; }
        public string Category { get; set; }
        public string Id { get; set; }
    }

    public class Device
    {
        public Device(string name, string id)
        {
            Name = name;
            Id = id;
            DataItems = new List<DataItem>();
        }

        public string Name { get; set; }
        public string Id { get; set; }
        public List<DataItem> DataItems { get; set; }
    }

    public class XmlDevices
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(XmlDevices));
        private const string TimeFormat = "yyyy-MM-dd\\THH:mm:ss.fffffffK";

        public List<Device> Devices { get; set; }
        public string DevicesFileName { get; set; }
        public string CurrentFileName { get; set; }

        /// <summary>
        /// The device list is read only here, so later edits to the devices file are not seen. Any
        /// read error is logged and leaves an empty list.
        /// </summary>
        public XmlDevices(string currentFileName, string devicesFileName)
        {
            DevicesFileName = devicesFileName;
            CurrentFileName = currentFileName;

            try
            {
                Devices = DeviceFileParse.ReadDevicesFile(DevicesFileName);
            }
            catch (Exception e)
            {
                log.Error($"Failed to read {devicesFileName} file", e);
                Devices = new List<Device>();
            }
        }

        /// <summary>
        /// Builds one line: a UTC timestamp, then |id|value for each changed event or sample, then
        /// a newline. For example, changed items a=5 and b=OK give time|a|5|b|OK. Only the first
        /// stream whose name matches a device is processed, even if it has no changes. A missing or
        /// malformed current file, Streams element or stream name attribute throws to the caller.
        /// </summary>
        public string GetDataItems()
        {
            var sampleDocument = XDocument.Load(CurrentFileName);
            var ns = sampleDocument.Root.Name.Namespace;

            var deviceStreams = sampleDocument.Element(ns + "MTConnectStreams").Element(ns + "Streams");
            foreach (XElement deviceStream in deviceStreams.Elements(ns + "DeviceStream"))
            {
                var deviceStreamName = deviceStream.Attribute(XNamespace.None + "name").Value;
                // Devices is empty when the devices file failed to load in the constructor, so no
                // stream matches.
                var device = Devices.FirstOrDefault(d => d.Name == deviceStreamName);
                if (device != null)
                {
                    var dataSets = ParseDeviceEventCurrentElement(deviceStream, device, ns).Where(i => i != null);
                    var time = DateTime.UtcNow.ToString(TimeFormat);
                    var items = string.Empty;

                    foreach (var dataSet in dataSets)
                    {
                        // Pipes inside a value become underscores so they cannot be taken for
                        // field separators.
                        items += $"|{dataSet.Id}|{dataSet.Value.Replace('|', '_')}";
                    }

                    // When nothing has changed the result is empty, not a bare timestamp.
                    if (items == string.Empty)
                    {
                        return string.Empty;
                    }

                    return time + items + "\n";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes one line per changed condition as
        /// time|id|level|nativeCode|nativeSeverity|qualifier|message, all sharing one timestamp. It
        /// appends one more newline, so the block ends with a blank line. As in GetDataItems, only
        /// the first matching stream counts.
        /// </summary>
        public string GetConditions()
        {
            var sampleDocument = XDocument.Load(CurrentFileName);
            var ns = sampleDocument.Root.Name.Namespace;
            var deviceStreams = sampleDocument.Element(ns + "MTConnectStreams").Element(ns + "Streams");

            foreach (XElement deviceStream in deviceStreams.Elements(ns + "DeviceStream"))
            {
                var deviceStreamName = deviceStream.Attribute(XNamespace.None + "name").Value;
                var device = Devices.FirstOrDefault(d => d.Name == deviceStreamName);
                if (device != null)
                {
                    var dataSets = ParseDeviceConditionsCurrentElement(deviceStream, device, ns)
                        .Where(i => i != null);

                    var time = DateTime.UtcNow.ToString(TimeFormat);
                    var items = string.Empty;

                    foreach (var dataSet in dataSets)
                    {
                        items += $"{time}|{dataSet.Id}|{dataSet.Level}|{dataSet.NativeCode}|" +
                                 $"{dataSet.NativeSeverity}|{dataSet.Qualifier}|{dataSet.Message}\n";
                    }

                    if (items == string.Empty)
                    {
                        return string.Empty;
                    }

                    return $"{items}\n";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads only the first ComponentStream, taking its Events children before its Samples
        /// children. Yields entries for reported elements, null when the id is unknown or the value
        /// unchanged; callers drop the nulls. The iterator is lazy, so stored values change only as
        /// the caller enumerates.
        /// </summary>
        private IEnumerable<DataItem> ParseDeviceEventCurrentElement(XElement deviceElement, Device device, XNamespace documentNamespace)
        {
            var allChildren = new List<XElement>();

            var events = deviceElement.Element(documentNamespace + "ComponentStream")?.Element(documentNamespace + "Events")?.Elements();
            var samples = deviceElement.Element(documentNamespace + "ComponentStream")?.Element(documentNamespace + "Samples")?.Elements();

            if (events != null)
            {
                allChildren = allChildren.Concat(events).ToList();
            }
            if (samples != null)
            {
                allChildren = allChildren.Concat(samples).ToList();
            }

            string planned = null;
            string actual = null;
            foreach (var element in allChildren)
            {
                string dataItemId = element.Attribute(XNamespace.None + "dataItemId")?.Value;
                string newValue = element.Value;

                // Elements without dataItemId are matched by element name, and the first three
                // branches use the element name as the id.
                if (dataItemId == null)
                {
                    //special cases
                    var elementName = element.Name.LocalName;
                    if (elementName == "MachineControllerProgram")
                    {
                        dataItemId = "MachineControllerProgram";

                    }
                    else if (elementName == "MachinePart")
                    {
                        dataItemId = "MachinePart";
                    }
                    else if (elementName == "PlannedRepetition")
                    {
                        dataItemId = "PlannedRepetition";
                        planned = newValue;
                    }
                    else if (elementName == "ActualRepetition")
                    {
                        // ActualRepetition is kept only for the remaining count below. dataItemId
                        // stays null, so it is not reported by itself.
                        actual = newValue;
                    }
                    else if (elementName == "MachineState")
                    {
                        // MachineState is reported as two items: its mapped execution state under
                        // id MachineState and its functional mode under FunctionalMode. dataItemId
                        // stays null, so the raw code itself is not reported.
                        var newExecutionState = StateToEventsMapping.GetExecutionValueFromStatus(newValue);
                        var newFunctionalMode = StateToEventsMapping.GetFunctionalModeValueFromStatus(newValue);

                        yield return UpdateDataItemIfPossible(device.DataItems, "MachineState", newExecutionState);
                        yield return UpdateDataItemIfPossible(device.DataItems, "FunctionalMode", newFunctionalMode);
                    }
                    else if (elementName == "MachineError")
                    {
                    }
                }
                if (dataItemId != null)
                {
                    yield return UpdateDataItemIfPossible(device.DataItems, dataItemId, newValue);
                }
            }

            // Computed after the loop from the last planned and actual values seen. For example,
            // planned 10 and actual 4 give 6, while actual 12 gives 0 instead of -2. It is skipped
            // unless both values are present and parse as integers.
            if (planned != null && actual != null)
            {
                var planIsParsable = int.TryParse(planned, out int plan);
                var actualIsParsable = int.TryParse(actual, out int act);

                if (planIsParsable && actualIsParsable)
                {
                    var remain = plan - act;
                    if (remain < 0)
                    {
                        remain = 0;
                    }
                    yield return UpdateDataItemIfPossible(device.DataItems, "RemainingRepetition", remain.ToString());
                }
            }
        }

        /// <summary>
        /// When the first ComponentStream has no Condition block, derives the StatusCond condition
        /// from the MachineState event. Otherwise compares each condition element with its stored
        /// Condition.
        /// </summary>
        private IEnumerable<Condition> ParseDeviceConditionsCurrentElement(XElement deviceElement, Device device, XNamespace documentNamespace)
        {
            var conditionEvents = deviceElement?.Element(documentNamespace + "ComponentStream")?.Element(documentNamespace + "Condition")?.Elements();

            if (conditionEvents == null)
            {
                var storedCondition = device.DataItems.OfType<Condition>().FirstOrDefault(c => c.Id == "StatusCond");
                if (storedCondition == null)
                {
                    yield break;
                }
                // Compares the raw mapped level and qualifier with the stored ones before
                // normalization. For example, status 4 stores Fault, HIGH and native fields 0, and
                // a repeated 4 then matches and yields nothing. A missing MachineState event also
                // yields nothing.
                if (ReadConditionFromMachineStateEvent(deviceElement, documentNamespace, out string newLevel, out string newQualifier) &&
                     (newQualifier != storedCondition.Qualifier || newLevel != storedCondition.Level))
                {
                    storedCondition.Qualifier = newQualifier;
                    storedCondition.Level = newLevel;
                    storedCondition.NativeCode = string.Empty;
                    storedCondition.NativeSeverity = string.Empty;
                    storedCondition.Message = string.Empty;
                    Condition.ValidateAndCorrectCondition(storedCondition);
                    yield return storedCondition;
                }
                yield break;
            }

            foreach (XElement element in conditionEvents)
            {
                string conditionDataItemId = element.Attribute(XNamespace.None + "dataItemId")?.Value;

                // Elements without a dataItemId, or whose id is not a configured Condition, are
                // skipped.
                if (conditionDataItemId == null)
                {
                    continue;
                }
                var storedCondition = device.DataItems.OfType<Condition>().FirstOrDefault(c => c.Id == conditionDataItemId);
                if (storedCondition == null)
                {
                    continue;
                }

                string nativeCode = element.Attribute(XNamespace.None + "nativeCode")?.Value ?? string.Empty;
                string nativeSeverity = element.Attribute(XNamespace.None + "nativeSeverity")?.Value ?? string.Empty;
                string qualifier = element.Attribute(XNamespace.None + "qualifier")?.Value ?? string.Empty;
                string message = element.Value ?? string.Empty;
                // The element's local name is the level, e.g. Normal, Warning or Fault.
                string level = element.Name.LocalName ?? string.Empty;

                // The temporary copy is normalized before comparing, so it matches the stored
                // condition's corrected form. For example, a Fault element without qualifier or
                // nativeCode becomes LOW and 0, equal to a stored condition already normalized
                // that way.
                var newCondition = new Condition(storedCondition.Name, storedCondition.Type, storedCondition.SubType,
                    storedCondition.Category, conditionDataItemId)
                {
                    Qualifier = qualifier,
                    NativeCode = nativeCode,
                    NativeSeverity = nativeSeverity,
                    Message = message,
                    Level = level
                };
                Condition.ValidateAndCorrectCondition(newCondition);
                if (newCondition.Qualifier != storedCondition.Qualifier ||
                    newCondition.NativeSeverity != storedCondition.NativeSeverity ||
                    newCondition.NativeCode != storedCondition.NativeCode ||
                    newCondition.Message != storedCondition.Message ||
                    newCondition.Level != storedCondition.Level)
                {
                    // Raw values are written back and normalized again, which gives the same state
                    // as the temporary copy.
                    storedCondition.Qualifier = qualifier;
                    storedCondition.NativeCode = nativeCode;
                    storedCondition.NativeSeverity = nativeSeverity;
                    storedCondition.Message = message;
                    storedCondition.Level = level;
                    Condition.ValidateAndCorrectCondition(storedCondition);
                    yield return storedCondition;
                }
            }
        }

        /// <summary>
        /// Maps the status code of the first ComponentStream's MachineState event to a level and
        /// qualifier. Without that event it returns false with both outputs null.
        /// </summary>
        private bool ReadConditionFromMachineStateEvent(XElement deviceElement, XNamespace documentNamespace, out string newLevel, out string newQualifier)
        {
            var machineStateEvent = deviceElement.Element(documentNamespace + "ComponentStream")?.Element(documentNamespace + "Events")?.Element(documentNamespace + "MachineState");
            if (machineStateEvent != null)
            {
                string newValue = machineStateEvent.Value;
                newLevel = StateToEventsMapping.GetConditionValueFromStatus(newValue);
                newQualifier = StateToEventsMapping.GetConditionQualifierFromStatus(newValue);
                return true;
            }
            newLevel = null;
            newQualifier = null;
            return false;
        }

        /// <summary>
        /// Updates and returns the first item with that id, but only when its value differs. Null
        /// means an unknown id or no change. The string comparison is ordinal, so e.g. 5 and 5.0
        /// count as different values.
        /// </summary>
        private static DataItem UpdateDataItemIfPossible(List<DataItem> dataItems, string dataItemId, string newValue)
        {
            var existingDataItem = dataItems.FirstOrDefault(di => di.Id == dataItemId);
            if (existingDataItem != null && existingDataItem.Value != newValue)
            {
                existingDataItem.Value = newValue;
                return existingDataItem;
            }
            return null;
        }
    }

}
