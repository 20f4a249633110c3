/*
 * Sorts vSphere SDK devices into optional restore kinds (USB controllers, USB devices, serial
 * ports) and builds comparable string signatures from both live SDK devices and saved source
 * records. It also recreates SDK device objects from those records so they can be added. Matches
 * compares a planned device with a current one by kind and signature, and BuildForAdd turns a plan
 * into a new VirtualDevice with keys supplied by the caller. Equality is an ordinal string
 * comparison, so both signature overloads, and both backing-signature overloads, must produce
 * identical text for equivalent data. Optional values that are not set render as "unspecified",
 * which keeps them distinct from explicit values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vim25Api;

namespace VMM65 {
    internal static class VmRestoreOptionalDevice {
        /// <summary>
        /// Tests the XHCI controller, generic USB controller, USB device and serial port types in
        /// that order, and the first match wins. Any other device, including null, returns false
        /// with kind set to SerialPort, so callers must rely on the return value rather than on
        /// kind.
        /// </summary>
        internal static bool TryGetKind(VirtualDevice device, out VmRestoreOptionalDeviceKind kind) {
            if (device is VirtualUSBXHCIController) {
                kind = VmRestoreOptionalDeviceKind.UsbXhciController;
                return true;
            }
            if (device is VirtualUSBController) {
                kind = VmRestoreOptionalDeviceKind.UsbController;
                return true;
            }
            if (device is VirtualUSB) {
                kind = VmRestoreOptionalDeviceKind.UsbDevice;
                return true;
            }
            if (device is VirtualSerialPort) {
                kind = VmRestoreOptionalDeviceKind.SerialPort;
                return true;
            }
            kind = VmRestoreOptionalDeviceKind.SerialPort;
            return false;
        }

        /// <summary>
        /// Wraps TryGetKind and discards the kind; null yields false.
        /// </summary>
        internal static bool IsOptional(VirtualDevice device) {
            VmRestoreOptionalDeviceKind kind;
            return TryGetKind(device, out kind);
        }

        /// <summary>
        /// True only for the two controller kinds; UsbDevice and SerialPort are not controllers.
        /// </summary>
        internal static bool IsController(VmRestoreOptionalDeviceKind kind) {
            return kind == VmRestoreOptionalDeviceKind.UsbController || kind == VmRestoreOptionalDeviceKind.UsbXhciController;
        }

        /// <summary>
        /// A match needs the plan and its source to exist, the current device to have an optional
        /// kind equal to the planned kind, and both signatures to be ordinally equal. Connection
        /// settings are in neither signature, so devices that differ only in connected or
        /// startConnected state still match.
        /// </summary>
        internal static bool Matches(VmRestoreOptionalDevicePlan desired, VirtualDevice current) {
            VmRestoreOptionalDeviceKind kind;
            return desired != null
                && desired.Source != null
                && TryGetKind(current, out kind)
                && kind == desired.Kind
                && string.Equals(Signature(desired.Source), Signature(current), StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks the signature format by runtime type, trying serial port, XHCI controller, USB
        /// controller and USB device in turn. Example: a USB controller on bus 0 with
        /// autoConnectDevices unspecified and ehciEnabled set to true gives
        /// "usb|0|unspecified|True". An unrecognised device yields its full type name, and null
        /// yields an empty string.
        /// </summary>
        internal static string Signature(VirtualDevice device) {
            var serial = device as VirtualSerialPort;
            if (serial != null) {
                return "serial|" + BackingSignature(serial.backing) + "|" + serial.yieldOnPoll + "|" + UnitSignature(serial);
            }
            var xhci = device as VirtualUSBXHCIController;
            if (xhci != null) {
                return "usb-xhci|" + xhci.busNumber + "|" + Specified(xhci.autoConnectDevicesSpecified, xhci.autoConnectDevices);
            }
            var controller = device as VirtualUSBController;
            if (controller != null) {
                return "usb|" + controller.busNumber + "|" + Specified(controller.autoConnectDevicesSpecified, controller.autoConnectDevices) + "|" + Specified(controller.ehciEnabledSpecified, controller.ehciEnabled);
            }
            var usb = device as VirtualUSB;
            if (usb != null) {
                // A missing family or speed array is joined as an empty list, the same as an empty
                // array.
                return "usb-device|" + Specified(usb.vendorSpecified, usb.vendor) + "|" + Specified(usb.productSpecified, usb.product) + "|" + string.Join(",", usb.family ?? new string[0]) + "|" + string.Join(",", usb.speed ?? new string[0]) + "|" + BackingSignature(usb.backing) + "|" + UnitSignature(usb);
            }
            return device == null ? string.Empty : device.GetType().FullName;
        }

        /// <summary>
        /// Serves as the source-side counterpart of the SDK signature, and each case must emit
        /// exactly the same layout as the matching branch above. A missing BusNumber becomes 0, so
        /// it compares equal to bus 0 on a live device. An absent nullable flag maps to
        /// "unspecified", mirroring a cleared Specified flag on the SDK side. A null source or an
        /// unknown kind yields an empty string.
        /// </summary>
        internal static string Signature(VmRestoreSourceOptionalDevice source) {
            if (source == null) return string.Empty;
            switch (source.Kind) {
                case VmRestoreOptionalDeviceKind.SerialPort:
                    return "serial|" + BackingSignature(source.Backing) + "|" + source.YieldOnPoll + "|" + UnitSignature(source.UnitNumber);
                case VmRestoreOptionalDeviceKind.UsbXhciController:
                    return "usb-xhci|" + Convert.ToString(source.BusNumber ?? 0) + "|" + Specified(source.AutoConnectDevices.HasValue, source.AutoConnectDevices.GetValueOrDefault());
                case VmRestoreOptionalDeviceKind.UsbController:
                    return "usb|" + Convert.ToString(source.BusNumber ?? 0) + "|" + Specified(source.AutoConnectDevices.HasValue, source.AutoConnectDevices.GetValueOrDefault()) + "|" + Specified(source.EhciEnabled.HasValue, source.EhciEnabled.GetValueOrDefault());
                case VmRestoreOptionalDeviceKind.UsbDevice:
                    return "usb-device|" + Specified(source.Vendor.HasValue, source.Vendor.GetValueOrDefault()) + "|" + Specified(source.Product.HasValue, source.Product.GetValueOrDefault()) + "|" + string.Join(",", source.Families ?? new string[0]) + "|" + string.Join(",", source.Speeds ?? new string[0]) + "|" + BackingSignature(source.Backing) + "|" + UnitSignature(source.UnitNumber);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Creates an SDK device from the plan's source and assigns the caller's device key. It
        /// sets controllerKey only when one is given, and otherwise marks it unspecified. Throws
        /// InvalidOperationException when the plan or its source is missing; CreateSdkDevice throws
        /// NotSupportedException for an unknown kind.
        /// </summary>
        internal static VirtualDevice BuildForAdd(VmRestoreOptionalDevicePlan desired, int key, int? controllerKey) {
            if (desired == null || desired.Source == null) {
                throw new InvalidOperationException("Optional device source is missing.");
            }

            VirtualDevice device = CreateSdkDevice(desired.Source);
            device.key = key;
            if (controllerKey.HasValue) {
                device.controllerKey = controllerKey.Value;
                device.controllerKeySpecified = true;
            } else {
                device.controllerKeySpecified = false;
            }
            return device;
        }

        /// <summary>
        /// Instantiates the SDK type for the source kind and carries each nullable value across as
        /// a value plus its Specified flag. For example, a null EhciEnabled gives ehciEnabled false
        /// with ehciEnabledSpecified false. Backing, connectable and unit number are applied after
        /// the switch because every kind shares them.
        /// </summary>
        private static VirtualDevice CreateSdkDevice(VmRestoreSourceOptionalDevice source) {
            VirtualDevice device;
            switch (source.Kind) {
                case VmRestoreOptionalDeviceKind.SerialPort:
                    device = new VirtualSerialPort { yieldOnPoll = source.YieldOnPoll };
                    break;
                case VmRestoreOptionalDeviceKind.UsbXhciController:
                    device = new VirtualUSBXHCIController {
                        busNumber = source.BusNumber ?? 0,
                        autoConnectDevices = source.AutoConnectDevices.GetValueOrDefault(),
                        autoConnectDevicesSpecified = source.AutoConnectDevices.HasValue
                    };
                    break;
                case VmRestoreOptionalDeviceKind.UsbController:
                    device = new VirtualUSBController {
                        busNumber = source.BusNumber ?? 0,
                        autoConnectDevices = source.AutoConnectDevices.GetValueOrDefault(),
                        autoConnectDevicesSpecified = source.AutoConnectDevices.HasValue,
                        ehciEnabled = source.EhciEnabled.GetValueOrDefault(),
                        ehciEnabledSpecified = source.EhciEnabled.HasValue
                    };
                    break;
                case VmRestoreOptionalDeviceKind.UsbDevice:
                    device = new VirtualUSB {
                        vendor = source.Vendor.GetValueOrDefault(),
                        vendorSpecified = source.Vendor.HasValue,
                        product = source.Product.GetValueOrDefault(),
                        productSpecified = source.Product.HasValue,
                        family = source.Families == null ? null : source.Families.ToArray(),
                        speed = source.Speeds == null ? null : source.Speeds.ToArray()
                    };
                    break;
                default:
                    throw new NotSupportedException("Optional device cannot be recreated: " + source.Kind);
            }

            device.backing = CreateBacking(source.Backing);
            device.connectable = CreateConnectable(source.Connectable);
            // unitNumberSpecified stays false when the source has no unit number.
            if (source.UnitNumber.HasValue) {
                device.unitNumber = source.UnitNumber.Value;
                device.unitNumberSpecified = true;
            }
            return device;
        }

        /// <summary>
        /// A null source leaves connectable null on the new device.
        /// </summary>
        private static VirtualDeviceConnectInfo CreateConnectable(VmRestoreSourceConnectable source) {
            if (source == null) return null;
            return new VirtualDeviceConnectInfo {
                connected = source.Connected,
                startConnected = source.StartConnected,
                allowGuestControl = source.AllowGuestControl
            };
        }

        /// <summary>
        /// The Device, File, Pipe and Uri kinds produce serial-port backings, and the three Usb
        /// kinds produce USB backings. None, a null source and any unlisted kind all give a null
        /// backing.
        /// </summary>
        private static VirtualDeviceBackingInfo CreateBacking(VmRestoreSourceOptionalBacking source) {
            if (source == null) return null;
            switch (source.Kind) {
                case VmRestoreSourceBackingKind.None:
                    return null;
                case VmRestoreSourceBackingKind.Device:
                    return new VirtualSerialPortDeviceBackingInfo {
                        deviceName = source.DeviceName,
                        useAutoDetect = source.UseAutoDetect.GetValueOrDefault(),
                        useAutoDetectSpecified = source.UseAutoDetect.HasValue
                    };
                case VmRestoreSourceBackingKind.File:
                    return new VirtualSerialPortFileBackingInfo { fileName = source.FileName };
                case VmRestoreSourceBackingKind.Pipe:
                    return new VirtualSerialPortPipeBackingInfo {
                        pipeName = source.PipeName,
                        endpoint = source.Endpoint,
                        noRxLoss = source.NoRxLoss.GetValueOrDefault(),
                        noRxLossSpecified = source.NoRxLoss.HasValue
                    };
                case VmRestoreSourceBackingKind.Uri:
                    return new VirtualSerialPortURIBackingInfo {
                        serviceURI = source.ServiceUri,
                        direction = source.Direction,
                        proxyURI = source.ProxyUri
                    };
                case VmRestoreSourceBackingKind.UsbLocal:
                    return new VirtualUSBUSBBackingInfo {
                        deviceName = source.DeviceName,
                        useAutoDetect = source.UseAutoDetect.GetValueOrDefault(),
                        useAutoDetectSpecified = source.UseAutoDetect.HasValue
                    };
                case VmRestoreSourceBackingKind.UsbRemoteClient:
                    return new VirtualUSBRemoteClientBackingInfo {
                        hostname = source.HostName,
                        deviceName = source.DeviceName,
                        useAutoDetect = source.UseAutoDetect.GetValueOrDefault(),
                        useAutoDetectSpecified = source.UseAutoDetect.HasValue
                    };
                case VmRestoreSourceBackingKind.UsbRemoteHost:
                    return new VirtualUSBRemoteHostBackingInfo {
                        hostname = source.HostName,
                        deviceName = source.DeviceName,
                        useAutoDetect = source.UseAutoDetect.GetValueOrDefault(),
                        useAutoDetectSpecified = source.UseAutoDetect.HasValue
                    };
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes an SDK backing as the same text as the source overload below, with null fields
        /// written as empty. The local USB backing uses its runtime type name as prefix, and the
        /// source overload spells that name out literally, so changing either side alone stops
        /// local USB devices from matching. A null backing gives "none", and an unrecognised
        /// backing gives its full type name.
        /// </summary>
        private static string BackingSignature(VirtualDeviceBackingInfo backing) {
            if (backing == null) return "none";
            var device = backing as VirtualSerialPortDeviceBackingInfo;
            if (device != null) {
                return "device:" + (device.deviceName ?? string.Empty);
            }
            var file = backing as VirtualSerialPortFileBackingInfo;
            if (file != null) return "file:" + (file.fileName ?? string.Empty);

            var pipe = backing as VirtualSerialPortPipeBackingInfo;
            if (pipe != null) {
                return "pipe:" + (pipe.pipeName ?? string.Empty) + ":" + (pipe.endpoint ?? string.Empty);
            }
            var uri = backing as VirtualSerialPortURIBackingInfo;
            if (uri != null) {
                return "uri:" + (uri.serviceURI ?? string.Empty) + ":" + (uri.direction ?? string.Empty);
            }
            var usb = backing as VirtualUSBUSBBackingInfo;
            if (usb != null) {
                return backing.GetType().Name + ":" + (usb.deviceName ?? string.Empty);
            }
            var remoteClient = backing as VirtualUSBRemoteClientBackingInfo;
            if (remoteClient != null) {
                return "usb-client:" + (remoteClient.hostname ?? string.Empty) + ":" + (remoteClient.deviceName ?? string.Empty);
            }
            var remoteHost = backing as VirtualUSBRemoteHostBackingInfo;
            if (remoteHost != null) {
                return "usb-host:" + (remoteHost.hostname ?? string.Empty) + ":" + (remoteHost.deviceName ?? string.Empty);
            }
            return backing.GetType().FullName;
        }

        /// <summary>
        /// String concatenation turns null names into empty text, so the output equals that of the
        /// SDK overload for equivalent data. Example: a Pipe backing named p with a null endpoint
        /// gives "pipe:p:" on both sides.
        /// </summary>
        private static string BackingSignature(VmRestoreSourceOptionalBacking backing) {
            if (backing == null || backing.Kind == VmRestoreSourceBackingKind.None) return "none";
            switch (backing.Kind) {
                case VmRestoreSourceBackingKind.Device: return "device:" + backing.DeviceName;
                case VmRestoreSourceBackingKind.File: return "file:" + backing.FileName;
                case VmRestoreSourceBackingKind.Pipe: return "pipe:" + backing.PipeName + ":" + backing.Endpoint;
                case VmRestoreSourceBackingKind.Uri: return "uri:" + backing.ServiceUri + ":" + backing.Direction;
                case VmRestoreSourceBackingKind.UsbLocal: return "VirtualUSBUSBBackingInfo:" + backing.DeviceName;
                case VmRestoreSourceBackingKind.UsbRemoteClient: return "usb-client:" + backing.HostName + ":" + backing.DeviceName;
                case VmRestoreSourceBackingKind.UsbRemoteHost: return "usb-host:" + backing.HostName + ":" + backing.DeviceName;
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Returns the unit number as text, or "unspecified" when the SDK flag is clear; the
        /// nullable overload below follows the same convention.
        /// </summary>
        private static string UnitSignature(VirtualDevice device) {
            return device.unitNumberSpecified ? device.unitNumber.ToString() : "unspecified";
        }

        private static string UnitSignature(int? unitNumber) {
            return unitNumber.HasValue ? unitNumber.Value.ToString() : "unspecified";
        }

        /// <summary>
        /// Returns the Convert.ToString text when the flag is set and "unspecified" otherwise; a
        /// boolean gives "True" or "False".
        /// </summary>
        private static string Specified(bool specified, object value) {
            return specified ? Convert.ToString(value) : "unspecified";
        }
    }
}
