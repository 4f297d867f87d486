/*
 * Checks what XmlDevices reads from a devices file and reports from a current file. An instance
 * remembers what it has already returned, so a repeated call on an unchanged file yields an empty
 * string. The tests rewrite the file in between to see that only changes come back. Each reported
 * line starts with a timestamp before its first '|', which WithoutTime strips so the rest can be
 * compared exactly.
 */
using System.IO;
using System.Linq;
using MTConnectXmlUtil;
using Xunit;

namespace MCAdapter.Tests
{
    public class XmlDevicesTests
    {
        [Fact]
        public void DevicesFileKeepsEventSampleAndConditionItemsOfCompleteDevices()
        {
            var devicesFile = TestFiles.Write(@"<MTConnectDevices xmlns=""urn:mtconnect.org:MTConnectDevices:1.3""><Devices>
                <Device name=""M1"" id=""d1""><DataItems>
                    <DataItem category=""EVENT"" id=""e"" type=""EXECUTION""/>
                    <DataItem category=""SAMPLE"" id=""s"" type=""POSITION""/>
                    <DataItem category=""CONDITION"" id=""c"" type=""SYSTEM""/>
                    <DataItem category=""ASSET"" id=""a"" type=""X""/>
                    <DataItem category=""EVENT"" id=""noType""/>
                    <DataItem category=""EVENT"" type=""NO_ID""/>
                    <DataItem id=""noCategory"" type=""PROGRAM""/>
                </DataItems></Device>
                <Device id=""noName""><DataItems/></Device>
                <Device name=""noId""><DataItems/></Device>
                <Device name=""noDataItems"" id=""d4""/>
                </Devices></MTConnectDevices>");

            // Only M1 survives, because devices lacking a name, an id or a DataItems element are
            // dropped. A null current path is enough for reading devices.
            var device = Assert.Single(new XmlDevices(null, devicesFile).Devices);

            Assert.Equal(("M1", "d1"), (device.Name, device.Id));
            // Items of category ASSET and items missing a type, an id or a category are left out.
            // The remaining items keep the file's order.
            Assert.Equal(new[] { "e", "s", "c" }, device.DataItems.Select(i => i.Id));
            Assert.Equal("CONDITION", Assert.IsType<Condition>(device.DataItems[2]).Category);
        }

        [Fact]
        public void GetDataItemsSendsOnlyChangedValuesEventsFirst()
        {
            var current = TestFiles.Write(TestFiles.Current(
                "<MachineState>16</MachineState><MachineControllerProgram>A|B</MachineControllerProgram>" +
                "<PlannedRepetition>10</PlannedRepetition><ActualRepetition>4</ActualRepetition>",
                "<RotaryVelocity dataItemId=\"Speed\">5</RotaryVelocity>"));
            var devices = new XmlDevices(current, TestFiles.Write(TestFiles.Devices));

            // RemainingRepetition is planned minus actual, 10 − 4 = 6, and comes last. The '|' in
            // "A|B" becomes '_' so fields stay split. FunctionalMode reads PRODUCTION though the
            // file has no such element. Events precede Speed although samples come first in the
            // file.
            Assert.Equal("|MachineState|PROGRAM_STOPPED|FunctionalMode|PRODUCTION|MachineControllerProgram|A_B" +
                         "|PlannedRepetition|10|Speed|5|RemainingRepetition|6\n", WithoutTime(devices.GetDataItems()));
            Assert.Equal("", devices.GetDataItems());

            // Actual beyond planned floors RemainingRepetition at 0; unchanged items stay out.
            File.WriteAllText(current, TestFiles.Current(
                "<MachineState>16</MachineState><MachineControllerProgram>A|B</MachineControllerProgram>" +
                "<PlannedRepetition>10</PlannedRepetition><ActualRepetition>12</ActualRepetition>",
                "<RotaryVelocity dataItemId=\"Speed\">6</RotaryVelocity>"));
            // Actual 12 exceeds planned 10, so 10 − 12 = −2 is reported as 0. Only Speed (5 to 6)
            // and this count changed.
            Assert.Equal("|Speed|6|RemainingRepetition|0\n", WithoutTime(devices.GetDataItems()));

            // A matching stream without a ComponentStream has nothing to send.
            File.WriteAllText(current, "<MTConnectStreams><Streams><DeviceStream name=\"M1\"/></Streams></MTConnectStreams>");
            Assert.Equal("", devices.GetDataItems());
        }

        [Fact]
        public void GetConditionsSendsChangedConditionsAfterNormalising()
        {
            var current = TestFiles.Write(TestFiles.Current("", conditions:
                "<Warning dataItemId=\"Alarm\" qualifier=\"\">Hot</Warning>" +
                "<Normal dataItemId=\"StatusCond\" nativeCode=\"7\" nativeSeverity=\"2\" qualifier=\"HIGH\">ok</Normal>"));
            var devices = new XmlDevices(current, TestFiles.Write(TestFiles.Devices));

            var lines = devices.GetConditions().Split('\n');
            // An empty qualifier becomes LOW, and a Warning without codes gets 0 and 0. Normal
            // drops its codes and qualifier. The output ends in a blank line, hence the two empty
            // parts after splitting.
            Assert.Equal(new[] { "|Alarm|Warning|0|0|LOW|Hot", "|StatusCond|Normal||||ok", "", "" }, lines.Select(WithoutTime));
            Assert.Equal("", devices.GetConditions());

            // An unknown qualifier normalises to the LOW already sent, so only the new fault shows.
            File.WriteAllText(current, TestFiles.Current("", conditions:
                "<Warning dataItemId=\"Alarm\" qualifier=\"MEDIUM\" nativeCode=\"0\">Hot</Warning>" +
                "<Fault dataItemId=\"StatusCond\" nativeCode=\"7\" qualifier=\"HIGH\">bad</Fault>"));
            // The Fault keeps nativeCode 7 and takes 0 for the missing nativeSeverity.
            Assert.Equal("|StatusCond|Fault|7|0|HIGH|bad\n\n", WithoutTime(devices.GetConditions()));
        }

        [Fact]
        public void StatusCondFollowsMachineStateWithoutConditionBlock()
        {
            var current = TestFiles.Write(TestFiles.Current("<MachineState>4</MachineState>"));
            var devices = new XmlDevices(current, TestFiles.Write(TestFiles.Devices));

            // With no Condition element, StatusCond is derived from MachineState: 4 gives a HIGH
            // Fault with empty text.
            Assert.Equal("|StatusCond|Fault|0|0|HIGH|\n\n", WithoutTime(devices.GetConditions()));
            Assert.Equal("", devices.GetConditions());

            File.WriteAllText(current, TestFiles.Current("<MachineState>64</MachineState>"));
            // State 64 gives a LOW Warning.
            Assert.Equal("|StatusCond|Warning|0|0|LOW|\n\n", WithoutTime(devices.GetConditions()));
        }

        private static string WithoutTime(string line)
        {
            // An empty string is returned as it is, since IndexOf would give −1 and Substring
            // would throw.
            return line.Length == 0 ? line : line.Substring(line.IndexOf('|'));
        }
    }
}
