/*
 * Checks a virtual machine's final configuration against a reconcile plan, and reads it again when
 * a failure looks transient. Each attempt reads a fresh configuration through the injected reader
 * and passes it, with the plan and optionally the device bindings, to an ExistVmDeviceValidator.
 * The outcome is wrapped together with the attempt number. Another read happens only when every
 * error code of a failure is in a fixed retryable set, and only after the injected delay. Any
 * other failure, a success or the last permitted attempt ends the loop.
 */
namespace VMM65
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Vim25Api;

    internal sealed class ExistVmFinalConfigResult
    {
        /// <summary>
        /// True only when a validation was recorded and it succeeded; a result with no Validation
        /// reports failure instead of throwing.
        /// </summary>
        internal bool Success
        {
            get { return Validation != null && Validation.Success; }
        }

        internal VirtualMachineConfigInfo Config { get; set; }

        internal ExistVmValidationResult Validation { get; set; }

        /// <summary>
        /// One-based count of the configuration reads made up to and including the one this result
        /// describes.
        /// </summary>
        internal int Attempts { get; set; }
    }

    internal sealed class ExistVmFinalConfigValidator
    {
        /// <summary>
        /// Error codes treated as transient. Matching is ordinal, so a code from the validator must
        /// equal one of these exactly, including case.
        /// </summary>
        private static readonly ISet<string> RetryableCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "required-controller-missing",
            "required-disk-missing",
            "required-network-missing",
            "required-cdrom-missing",
            "required-disk-final-slot-invalid",
            "required-task-disk-missing",
            "required-disk-backing-mismatch",
            "required-network-properties-mismatch",
            "required-cdrom-properties-mismatch",
            "extra-device-remains",
            "historical-disk-remains",
            "unmapped-network-still-connected",
            "boot-device-key-stale",
            "boot-device-not-in-plan"
        };

        private readonly Func<VirtualMachineConfigInfo> _readConfig;
        private readonly Action<int> _delay;
        private readonly int _maxAttempts;
        private readonly int _delayMilliseconds;
        private readonly ExistVmDeviceValidator _validator;

        internal ExistVmFinalConfigValidator(
            Func<VirtualMachineConfigInfo> readConfig,
            Action<int> delay,
            int maxAttempts = 3,
            int delayMilliseconds = 200)
        {
            if (readConfig == null)
            {
                throw new ArgumentNullException("readConfig");
            }

            if (delay == null)
            {
                throw new ArgumentNullException("delay");
            }

            // At least one attempt is required, so the loop always builds a result before it
            // returns.
            if (maxAttempts < 1)
            {
                throw new ArgumentOutOfRangeException("maxAttempts");
            }

            // Zero is accepted, and the delay callback is still invoked with it between attempts.
            if (delayMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException("delayMilliseconds");
            }

            _readConfig = readConfig;
            _delay = delay;
            _maxAttempts = maxAttempts;
            _delayMilliseconds = delayMilliseconds;
            _validator = new ExistVmDeviceValidator();
        }

        internal ExistVmFinalConfigResult Validate(
            ExistVmReconcilePlan plan,
            ExistVmDeviceBindingSet bindings)
        {
            ExistVmFinalConfigResult result = null;

            for (int attempt = 1; attempt <= _maxAttempts; attempt++)
            {
                VirtualMachineConfigInfo config = _readConfig();
                ExistVmValidationResult validation = _validator.ValidateFinal(
                    plan,
                    config,
                    bindings);
                result = new ExistVmFinalConfigResult
                {
                    Config = config,
                    Validation = validation,
                    Attempts = attempt
                };

                // With the defaults of 3 attempts and 200 ms, three retryable failures give two
                // delay(200) calls and a result with Attempts = 3. The last attempt always returns
                // here, whatever its outcome.
                if (validation.Success || !IsRetryable(validation) || attempt == _maxAttempts)
                {
                    return result;
                }

                // The delay runs only between attempts, never after the final read.
                _delay(_delayMilliseconds);
            }

            return result;
        }

        /// <summary>
        /// Same retry loop as the overload above, but validates without device bindings.
        /// </summary>
        internal ExistVmFinalConfigResult Validate(ExistVmReconcilePlan plan)
        {
            ExistVmFinalConfigResult result = null;

            for (int attempt = 1; attempt <= _maxAttempts; attempt++)
            {
                VirtualMachineConfigInfo config = _readConfig();
                ExistVmValidationResult validation = _validator.ValidateFinal(plan, config);
                result = new ExistVmFinalConfigResult
                {
                    Config = config,
                    Validation = validation,
                    Attempts = attempt
                };

                if (validation.Success || !IsRetryable(validation) || attempt == _maxAttempts)
                {
                    return result;
                }

                _delay(_delayMilliseconds);
            }

            return result;
        }

        /// <summary>
        /// A failure with no errors is not retryable; otherwise every code must be listed. For
        /// example, errors extra-device-remains and boot-device-key-stale lead to a retry, but
        /// adding any unlisted code stops the retries.
        /// </summary>
        private static bool IsRetryable(ExistVmValidationResult validation)
        {
            return validation != null
                && !validation.Success
                && validation.Errors.Count > 0
                && validation.Errors.All(x => RetryableCodes.Contains(x.Code));
        }
    }
}
