/*
 * Sorts CBT-related failures into Cancelled, Unavailable or Fatal, and separately decides whether
 * an exception means a change id was rejected. Exceptions are judged by their type and, for SOAP
 * faults, by the element name of the fault detail in the urn:vim25 namespace. Task-wait results
 * are judged by the type of their fault object.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;

namespace VMM65
{
    internal static class EsxiCbtFailureClassifier
    {
        /// <summary>
        /// Returns true for an InvalidArgument fault, whether it arrives typed or is recognised by
        /// its detail element. It also returns true for any exception that Classify rates
        /// Unavailable.
        /// </summary>
        internal static bool IsChangeIdRejected(Exception exception)
        {
            if (exception is System.ServiceModel.FaultException<Vim25Api.InvalidArgument>)
                return true;
            if (exception is System.ServiceModel.FaultException faultEx)
            {
                MessageFault fault = faultEx.CreateMessageFault();
                if (fault.HasDetail)
                {
                    using (XmlDictionaryReader reader = fault.GetReaderAtDetailContents())
                    {
                        // Moves to the detail's first element, whose namespace and local name
                        // identify the fault.
                        reader.MoveToContent();
                        if (reader.NamespaceURI == "urn:vim25" &&
                            reader.LocalName == "InvalidArgumentFault")
                            return true;
                    }
                }
            }
            return Classify(exception) == EsxiCbtFailureKind.Unavailable;
        }

        internal static EsxiCbtFailureKind Classify(Exception exception)
        {
            if (exception is OperationCanceledException)
                return EsxiCbtFailureKind.Cancelled;
            if (exception is System.ServiceModel.FaultException faultEx)
            {
                MessageFault fault = faultEx.CreateMessageFault();
                if (fault.HasDetail)
                {
                    using (XmlDictionaryReader reader = fault.GetReaderAtDetailContents())
                    {
                        reader.MoveToContent();
                        if (reader.NamespaceURI == "urn:vim25")
                        {
                            if (reader.LocalName == "RequestCanceledFault")
                                return EsxiCbtFailureKind.Cancelled;
                            if (reader.LocalName == "NoPermissionFault" ||
                                reader.LocalName == "NotSupportedFault")
                                return EsxiCbtFailureKind.Unavailable;
                        }
                    }
                }
            }
            // Anything unrecognised is Fatal, including faults without detail and exceptions that
            // are not faults.
            return EsxiCbtFailureKind.Fatal;
        }

        /// <summary>
        /// Maps the explicit fault object produced by the VM task waiter. This avoids
        /// depending on WCF's default/custom fault serializer for subclass element names.
        /// </summary>
        internal static EsxiCbtFailureKind Classify(VsphereTaskWaitResult result)
        {
            // A missing result counts as Fatal, and only a successful result yields None.
            if (result == null) return EsxiCbtFailureKind.Fatal;
            if (result.Success) return EsxiCbtFailureKind.None;
            if (result.Fault is Vim25Api.RequestCanceled) return EsxiCbtFailureKind.Cancelled;
            // An authentication fault stays Fatal, like any fault not listed below.
            if (result.Fault is Vim25Api.NotAuthenticated) return EsxiCbtFailureKind.Fatal;
            if (result.Fault is Vim25Api.NoPermission || result.Fault is Vim25Api.NotSupported)
                return EsxiCbtFailureKind.Unavailable;
            return EsxiCbtFailureKind.Fatal;
        }
    }
}
