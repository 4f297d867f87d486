/*
 * Builds the inputs that the adapter tests hand over as file paths. Devices describes device M1
 * and its data items. Current wraps given Events, Samples and Condition markup in a streams
 * document. Write saves any text to a fresh temporary file and returns the path. The path goes to
 * Adapter.Main or XmlDevices, and tests rewrite that path between calls to change what is read.
 */
using System.IO;

namespace MCAdapter.Tests
{
    /// <summary>
    /// Writes the devices, current and INI files the tests hand to the adapter.
    /// </summary>
    internal static class TestFiles
    {
        public const string Devices = @"<MTConnectDevices><Devices><Device name=""M1"" id=""d1""><DataItems>
            <DataItem category=""EVENT"" id=""MachineState"" type=""EXECUTION""/>
            <DataItem category=""EVENT"" id=""FunctionalMode"" type=""FUNCTIONAL_MODE""/>
            <DataItem category=""EVENT"" id=""MachineControllerProgram"" type=""PROGRAM""/>
            <DataItem category=""EVENT"" id=""MachinePart"" type=""PART_ID""/>
            <DataItem category=""EVENT"" id=""PlannedRepetition"" type=""PART_COUNT""/>
            <DataItem category=""EVENT"" id=""RemainingRepetition"" type=""PART_COUNT""/>
            <DataItem category=""SAMPLE"" id=""Speed"" type=""ROTARY_VELOCITY""/>
            <DataItem category=""CONDITION"" id=""StatusCond"" type=""SYSTEM""/>
            <DataItem category=""CONDITION"" id=""Alarm"" type=""SYSTEM""/>
            </DataItems></Device></Devices></MTConnectDevices>";

        /// <summary>
        /// A current file for device M1; samples stand before events, as the adapter must still
        /// send events first.
        /// </summary>
        public static string Current(string events, string samples = "", string conditions = null)
        {
            // A null conditions argument leaves out the Condition element entirely, which the
            // StatusCond tests need. An empty string would give an empty Condition element
            // instead.
            var conditionBlock = conditions == null ? "" : $"<Condition>{conditions}</Condition>";
            // The stream of device "Other" comes first and carries MachinePart X. A reader that
            // ignored the device name would report X for M1.
            return "<MTConnectStreams xmlns=\"urn:mtconnect.org:MTConnectStreams:1.3\"><Streams>" +
                   "<DeviceStream name=\"Other\"><ComponentStream><Events><MachinePart>X</MachinePart></Events></ComponentStream></DeviceStream>" +
                   $"<DeviceStream name=\"M1\"><ComponentStream><Samples>{samples}</Samples><Events>{events}</Events>{conditionBlock}" +
                   "</ComponentStream></DeviceStream></Streams></MTConnectStreams>";
        }

        public static string Write(string content)
        {
            // Each call yields a new, uniquely named file, and nothing here deletes it.
            var path = Path.GetTempFileName();
            File.WriteAllText(path, content);
            return path;
        }
    }
}
