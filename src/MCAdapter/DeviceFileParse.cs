/*
 * Builds the device list from an MTConnectDevices XML file: each Device element becomes a Device
 * holding its EVENT, SAMPLE and CONDITION data items in document order. A device or item whose
 * parsing throws is dropped, and the load goes on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Linq;
using MTConnectXmlUtil;

namespace MCAdapter
{
    [SuppressMessage("ReSharper", "LocalizableElement")]
    internal class DeviceFileParse
    {
        /// <summary>
        /// Element names are resolved in the root element's namespace, so any schema namespace
        /// works as long as all elements share it. A missing file, or a missing MTConnectDevices or
        /// Devices element, throws to the caller.
        /// </summary>
        public static List<Device> ReadDevicesFile(string path)
        {
            var deviceDocument = XDocument.Load(path);
            var ns = deviceDocument.Root.Name.Namespace;
            var devices = new List<Device>();
            foreach (var deviceElement in deviceDocument.Element(ns + "MTConnectDevices").Element(ns + "Devices").Elements(ns + "Device"))
            {
                var device = TryParseDevice(deviceElement, ns);
                if (device != null)
                {
                    devices.Add(device);
                }
            }
            return devices;
        }

        /// <summary>
        /// A missing name or id attribute, or no direct DataItems child, throws inside the try and
        /// yields null for the whole device.
        /// </summary>
        private static Device TryParseDevice(XElement deviceElement, XNamespace documentNamespace)
        {
            try
            {
                var deviceName = deviceElement.Attribute(XNamespace.None + "name").Value;
                var deviceId = deviceElement.Attribute(XNamespace.None + "id").Value;
                var result = new Device(deviceName, deviceId);

                foreach (var dataItem in deviceElement.Element(documentNamespace + "DataItems").Elements(documentNamespace + "DataItem"))
                {
                    var parsedItem = TryParseDataItem(dataItem);
                    if (parsedItem != null)
                    {
                        result.DataItems.Add(parsedItem);
                    }
                }

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// name and subType may be absent and stay null, while a missing type, id or category
        /// throws and drops only this item. Other categories return null and are skipped by the
        /// caller.
        /// </summary>
        private static DataItem TryParseDataItem(XElement dataItemElement)
        {
            try
            {
                var name = dataItemElement.Attribute(XNamespace.None + "name")?.Value;
                var type = dataItemElement.Attribute(XNamespace.None + "type").Value;
                var subType = dataItemElement.Attribute(XNamespace.None + "subType")?.Value;
                var id = dataItemElement.Attribute(XNamespace.None + "id").Value;
                var category = dataItemElement.Attribute(XNamespace.None + "category").Value;
                if (category == "EVENT" || category == "SAMPLE")
                {
                    return  new DataItem(name, type, subType, category, id);
                }
                if (category == "CONDITION")
                {
                    return new Condition(name, type, subType, category, id);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
