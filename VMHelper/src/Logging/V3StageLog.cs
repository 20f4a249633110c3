/*
 * Builds validated V3StageLogEntry values and formats them as text. Create and its wrapper Format
 * keep a looser contract: step may be omitted, "canceled" is read as "cancelled", and control
 * characters in the message become spaces. Started and Completed require a step, check field lists
 * for nulls and duplicates, and escape the message. Every factory checks the stage against one
 * fixed list and the operation against a qualified-name pattern. Every factory also masks
 * password-like values in messages and caps message length.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace VMHelper.Logging
{
  public static class V3StageLog
  {
    /// <summary>
    /// SanitizeLegacyMessage cuts to exactly this length. EscapeMessage checks it before each
    /// character, so a two-character escape begun at 1023 ends at 1025.
    /// </summary>
    private const int MaximumMessageLength = 1024;
    internal static readonly string[] IdentityFieldOrder = { "schemaVersion", "runId", "vmUuid", "sourceVmUuid", "caseId", "buildId", "componentSetId", "sourceFingerprint", "environmentFingerprint", "planFingerprint", "failureSignature" };
    /// <summary>
    /// Stages accepted by every factory, covering restore stages as well as the areas
    /// BackupLogParser accepts.
    /// </summary>
    private static readonly HashSet<string> LegacyStages
      = new HashSet<string>(StringComparer.Ordinal)
      {
        "backup-execution", "restore-execution", "validation",
        "host-discovery", "vm-lookup", "worker-wait", "snapshot-cleanup", "resource-cleanup",
        "callback-finalize", "source-connect", "capability-probe", "snapshot-create",
        "disk-prepare", "disk-transfer", "manifest-commit", "target-connect",
        "route-select", "restore-route", "restore-point-mount", "restore-config",
        "original-restore", "vm-provision", "disk-binding", "disk-restore",
        "device-reconcile", "cbt-reset"
      };
    /// <summary>
    /// Completed needs an exact member, while Create first maps "canceled" to "cancelled".
    /// </summary>
    private static readonly HashSet<string> Results = new HashSet<string>(StringComparer.Ordinal)
    {
      "success", "failed", "skipped", "warning", "cancelled", "interrupted"
    };
    /// <summary>
    /// Generic names rejected even when they match OperationPattern, compared case-insensitively,
    /// so "Operation.Execute" fails too.
    /// </summary>
    private static readonly HashSet<string> OperationAliases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "execute", "start-transfer", "backup virtual disk", "operation.execute",
      "operation.start-transfer", "operation.backup virtual disk"
    };
    private static readonly Regex StepPattern = new Regex(
      "^[a-z0-9]+(?:-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs at least two identifier segments joined by '.' or '::', e.g. "DiskApi.Open" or
    /// "Ns::Api"; a bare "execute" fails.
    /// </summary>
    private static readonly Regex OperationPattern = new Regex(
      "^[A-Za-z_][A-Za-z0-9_]*(?:(?:\\.|::)[A-Za-z_][A-Za-z0-9_]*)+$",
      RegexOptions.CultureInvariant);
    /// <summary>
    /// Masks the value after a sensitive key, e.g. "password = abc, x" becomes "password = *, x".
    /// The value ends at whitespace, ',' or ';', and the key may sit inside a longer word such as
    /// "mypassword".
    /// </summary>
    private static readonly Regex SensitiveValuePattern = new Regex(
      "(?<key>password|passwd|pwd|token|thumbprint|command)(?<separator>\\s*[:=]\\s*)[^\\s,;]+",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Preserves the legacy category API while retaining sanitized existing text.</summary>
    public static V3StageLogEntry Create(string stage, string result, int code, string step = null, string operation = null, string message = null)
    {
      if (!LegacyStages.Contains(stage))
      {
        throw new ArgumentException("Unknown V3 log stage.", "stage");
      }
      string normalizedResult = NormalizeLegacyResult(result);
      if (!Results.Contains(normalizedResult))
      {
        throw new ArgumentException("Unknown V3 log result.", "result");
      }
      // A null step is allowed here, but an empty string fails the pattern.
      if (step != null && !StepPattern.IsMatch(step))
      {
        throw new ArgumentException("V3 log step must be lowercase kebab-case.", "step");
      }
      if (operation != null && (!OperationPattern.IsMatch(operation) || OperationAliases.Contains(operation)))
      {
        throw new ArgumentException("V3 log operation must name a concrete API.", "operation");
      }
      // Passes no state and no fields, and false as the last argument where Started and Completed
      // pass true.
      return new V3StageLogEntry(
        stage, null, normalizedResult, code, step, operation, null,
        null, SanitizeLegacyMessage(message), false);
    }

    /// <summary>Creates a started entry without a result.</summary>
    public static V3StageLogEntry Started(string stage, string step, string operation,
      IEnumerable<V3LogField> fields, string message = null)
    {
      ValidateStageStepOperation(stage, step, operation);
      IList<V3LogField> normalizedFields = ValidateFields(fields);
      // State is "started", the result is null and the code is 0.
      return new V3StageLogEntry(
        stage, "started", null, 0, step, operation, null,
        normalizedFields, EscapeMessage(message), true);
    }

    /// <summary>Creates a result-specific completion entry in the v3 structured-log contract.</summary>
    public static V3StageLogEntry Completed(string stage, string step, string operation,
      string result, int code, long? durationMs,
      IEnumerable<V3LogField> fields, string message = null)
    {
      ValidateStageStepOperation(stage, step, operation);
      // Unlike Create, "canceled" is not mapped here and fails.
      if (!Results.Contains(result))
      {
        throw new ArgumentException("Unknown V3 log result.", "result");
      }
      // A null duration is allowed; only negative values throw.
      if (durationMs.HasValue && durationMs.Value < 0L)
      {
        throw new ArgumentOutOfRangeException("durationMs");
      }
      IList<V3LogField> normalizedFields = ValidateFields(fields);
      return new V3StageLogEntry(
        stage, null, result, code, step, operation, durationMs,
        normalizedFields, EscapeMessage(message), true);
    }

    /// <summary>Formats the preserved category API in the v3 line grammar.</summary>
    public static string Format(string stage, string result, int code, string step = null, string operation = null, string message = null)
    {
      return Create(stage, result, code, step, operation, message).ToString();
    }

    internal static bool IsStructuralField(string name)
    {
      return V3StructuredLog.IsStructuralField(name);
    }

    internal static string FormatValue(object value)
    {
      return V3StructuredLog.FormatValue(value);
    }

    private static string NormalizeLegacyResult(string result)
    {
      // Only the exact lowercase "canceled" is mapped; anything else passes through unchanged to
      // the Results check.
      return string.Equals(result, "canceled", StringComparison.Ordinal) ? "cancelled" : result;
    }

    private static void ValidateStageStepOperation(string stage, string step, string operation)
    {
      if (!LegacyStages.Contains(stage))
      {
        throw new ArgumentException("Unknown V3 log stage.", "stage");
      }
      // Unlike Create, step is required here.
      if (string.IsNullOrWhiteSpace(step) || !StepPattern.IsMatch(step))
      {
        throw new ArgumentException("V3 log step must be lowercase kebab-case.", "step");
      }
      if (operation != null && (!OperationPattern.IsMatch(operation) || OperationAliases.Contains(operation)))
      {
        throw new ArgumentException("V3 log operation must name a concrete API.", "operation");
      }
    }

    private static IList<V3LogField> ValidateFields(IEnumerable<V3LogField> fields)
    {
      // A null sequence counts as empty; ToList copies it so the input is enumerated once.
      List<V3LogField> values = (fields ?? Enumerable.Empty<V3LogField>()).ToList();
      HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
      foreach (V3LogField field in values)
      {
        if (field == null)
        {
          throw new ArgumentException("V3 log field cannot be null.", "fields");
        }
        // Names compare ordinally, so "runId" and "RunId" may both appear.
        if (!names.Add(field.Name))
        {
          throw new ArgumentException("Duplicate V3 log field: " + field.Name, "fields");
        }
      }
      return values.AsReadOnly();
    }

    private static string SanitizeLegacyMessage(string message)
    {
      if (message == null)
      {
        return null;
      }

      // Control characters, CR and LF included, become spaces before masking, then the text is cut
      // to 1024 characters.
      StringBuilder builder = new StringBuilder(message.Length);
      foreach (char value in message)
        builder.Append(char.IsControl(value) ? ' ' : value);
      string sanitized = SensitiveValuePattern.Replace(
        builder.ToString(), match =>
          match.Groups["key"].Value + match.Groups["separator"].Value + "*");
      return sanitized.Length <= MaximumMessageLength
        ? sanitized : sanitized.Substring(0, MaximumMessageLength);
    }

    private static string EscapeMessage(string message)
    {
      if (message == null)
      {
        return null;
      }
      // Masking runs before escaping, and the length check comes before each character, so the cut
      // never splits an escape pair.
      string masked = SensitiveValuePattern.Replace(
        message, match => match.Groups["key"].Value + match.Groups["separator"].Value + "*");
      StringBuilder builder = new StringBuilder(Math.Min(masked.Length, MaximumMessageLength));
      foreach (char value in masked)
      {
        if (builder.Length >= MaximumMessageLength)
        {
          break;
        }
        switch (value)
        {
          // These escape pairs are the ones BackupLogParser's quoted-value reader turns back into
          // characters.
          case '"': builder.Append("\\\""); break;
          case '\\': builder.Append("\\\\"); break;
          case '\r': builder.Append("\\r"); break;
          case '\n': builder.Append("\\n"); break;
          case '\t': builder.Append("\\t"); break;
          default:
            builder.Append(char.IsControl(value) ? ' ' : value);
            break;
        }
      }
      return builder.ToString();
    }
  }
}
