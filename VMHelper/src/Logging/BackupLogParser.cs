/*
 * Turns one backup log line into a BackupLogRecord, or reports why it cannot. Parse first looks
 * for a step-first (schema 2) line, where a bracketed token is a known backup step. Otherwise it
 * looks for a legacy line, where a known area sits in brackets directly before "] step=". Both
 * paths cut out the key/value payload, drop a trailing source suffix and pass it to ParseFields.
 * ParseFields tokenizes it with TryParseFields and TryReadQuoted, checks schema version, stage and
 * hex code, and builds the record. Each outcome is a BackupLogParseResult whose status marks the
 * line as parsed, not a backup record, malformed or of an unsupported schema.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VMHelper.Logging
{
  /// <summary>
  /// One parsed line, filled only inside this assembly because the setters are internal. Failure
  /// results usually carry an instance with just FilePath, LineNumber and RawLine set.
  /// </summary>
  public sealed class BackupLogRecord
  {
    /// <summary>
    /// Null unless the line begins at position 0 with a bracketed UTC stamp in the
    /// yyyyMMdd'T'HHmmss'Z' form.
    /// </summary>
    public DateTimeOffset? Timestamp { get; internal set; }
    public string Stage { get; internal set; }
    [Obsolete("Use Stage.")]
    public string Area { get { return Stage; } internal set { Stage = value; } }
    public string Step { get; internal set; }
    public string Operation { get; internal set; }
    public string State { get; internal set; }
    public string Result { get; internal set; }
    /// <summary>
    /// Null when the payload has no code field; a present code is "0x" plus eight hex digits,
    /// stored as a signed int.
    /// </summary>
    public int? Code { get; internal set; }
    /// <summary>
    /// Every key/value pair from the payload, keyed ordinally, including step, stage, code and
    /// message when present.
    /// </summary>
    public IDictionary<string, string> Fields { get; internal set; }
    public string Message { get; internal set; }
    public string FilePath { get; internal set; }
    public int LineNumber { get; internal set; }
    public string RawLine { get; internal set; }
  }

  public sealed class BackupLogParseResult
  {
    /// <summary>
    /// Error is coalesced to an empty string, so it is never null.
    /// </summary>
    internal BackupLogParseResult(BackupLogParseStatus status, BackupLogRecord record, string error)
    {
      Status = status;
      Record = record;
      Error = error ?? string.Empty;
    }
    public BackupLogParseStatus Status { get; private set; }
    public BackupLogRecord Record { get; private set; }
    public string Error { get; private set; }
  }

  public static class BackupLogParser
  {
    /// <summary>
    /// Matches a trailing bracket holding name:number after whitespace, e.g. " [Worker.cs:42]",
    /// which is stripped from payloads before field parsing.
    /// </summary>
    private static readonly Regex SourceSuffix = new Regex(
      @"\s+\[[^\]]+:\d+\]\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Areas accepted on legacy lines; any other bracketed area makes the line NotBackupRecord.
    /// </summary>
    private static readonly HashSet<string> LegacyBackupAreas = new HashSet<string>(StringComparer.Ordinal)
    {
      "backup-execution", "validation", "host-discovery", "vm-lookup", "worker-wait",
      "snapshot-cleanup", "resource-cleanup", "callback-finalize", "source-connect",
      "capability-probe", "snapshot-create", "disk-prepare", "disk-transfer", "manifest-commit"
    };

    /// <summary>
    /// The step-first form is tried first, so a line with both a known step token and "] step=" is
    /// read as schema 2.
    /// </summary>
    public static BackupLogParseResult Parse(string line, string filePath, int lineNumber)
    {
      string raw = line ?? string.Empty;
      // Returned with non-Parsed statuses so a caller can still report the file, line and raw
      // text.
      BackupLogRecord diagnostic = new BackupLogRecord {
        FilePath = filePath ?? string.Empty, LineNumber = lineNumber, RawLine = raw };

      string stepFirst;
      int closingBracket;
      if (TryFindStepFirst(raw, out stepFirst, out closingBracket))
        return ParseFields(raw, filePath, lineNumber, diagnostic, stepFirst,
          GetStepFirstPayload(raw, closingBracket), true, null);

      // Legacy form: "[disk-transfer] step=copy, result=success" yields area disk-transfer.
      int stepIndex = raw.IndexOf("] step=", StringComparison.Ordinal);
      if (stepIndex < 0) return Result(BackupLogParseStatus.NotBackupRecord, diagnostic, null);
      // LastIndexOf searches backward from the "] step=" match, so the nearest '[' is used; an
      // empty area as in "[] step=" is rejected.
      int areaStart = raw.LastIndexOf('[', stepIndex);
      if (areaStart < 0 || stepIndex <= areaStart + 1)
        return Result(BackupLogParseStatus.NotBackupRecord, diagnostic, null);
      string area = raw.Substring(areaStart + 1, stepIndex - areaStart - 1);
      if (!IsBackupArea(area)) return Result(BackupLogParseStatus.NotBackupRecord, diagnostic, null);
      // Skipping two characters drops "] ", so the payload starts at "step=" and step stays a
      // field for ParseFields to read.
      string payload = SourceSuffix.Replace(raw.Substring(stepIndex + 2).Trim(), string.Empty);
      return ParseFields(raw, filePath, lineNumber, diagnostic, null, payload, false, area);
    }

    /// <summary>
    /// schema2 selects the sources: step-first lines take step from the bracket token and stage
    /// from the stage field, legacy lines take step from the step field and stage from the bracket
    /// area.
    /// </summary>
    private static BackupLogParseResult ParseFields(
      string raw, string filePath, int lineNumber, BackupLogRecord diagnosticRecord,
      string stepFirst, string payload, bool schema2, string legacyArea)
    {
      Dictionary<string, string> fields; string error;
      // A payload that fails tokenizing, or has no fields at all, is Malformed.
      if (!TryParseFields(payload, out fields, out error))
        return Result(BackupLogParseStatus.Malformed, diagnosticRecord, error);

      string step = schema2 ? stepFirst : Get(fields, "step");
      if (string.IsNullOrWhiteSpace(step))
        return Result(BackupLogParseStatus.Malformed, null, "step is required");

      string version;
      // schemaVersion is optional except on run-created; when present it must be exactly "2" on
      // step-first lines and "1" on legacy ones.
      if (fields.TryGetValue("schemaVersion", out version))
      {
        string expected = schema2 ? "2" : "1";
        if (version != expected)
          return Result(BackupLogParseStatus.UnsupportedSchema, diagnosticRecord, "unsupported schemaVersion=" + version);
      }
      else if (step == "run-created")
      {
        return Result(BackupLogParseStatus.Malformed, diagnosticRecord, "schemaVersion is required on run-created");
      }

      string area = schema2 ? Get(fields, "stage") : legacyArea;
      // An absent or empty stage field is allowed; a non-empty one must pass V3LogStages.IsBackup.
      if (schema2 && !string.IsNullOrEmpty(area) && !V3LogStages.IsBackup(area))
        return Result(BackupLogParseStatus.Malformed, diagnosticRecord, "unknown stage=" + area);

      int? code = null; string codeText;
      if (fields.TryGetValue("code", out codeText))
      {
        int parsedCode;
        if (!TryParseCode(codeText, out parsedCode)) return Result(BackupLogParseStatus.Malformed, diagnosticRecord, "invalid code");
        code = parsedCode;
      }

      BackupLogRecord record = new BackupLogRecord {
        Timestamp = ParseTimestamp(raw), Stage = area, Step = step,
        Operation = Get(fields, "operation"), State = Get(fields, "state"),
        Result = Get(fields, "result"), Code = code, Fields = fields,
        Message = Get(fields, "message"), FilePath = filePath ?? string.Empty,
        LineNumber = lineNumber, RawLine = raw
      };
      return Result(BackupLogParseStatus.Parsed, record, null);
    }

    /// <summary>
    /// Scans bracket pairs left to right and stops at the first whose trimmed text passes
    /// V3LogSteps.IsBackup, so an earlier timestamp bracket is stepped over. closingBracket marks
    /// where the payload begins.
    /// </summary>
    private static bool TryFindStepFirst(string raw, out string step, out int closingBracket)
    {
      for (int start = 0; start < raw.Length; )
      {
        int opening = raw.IndexOf('[', start);
        if (opening < 0) break;
        int closing = raw.IndexOf(']', opening + 1);
        if (closing < 0) break;
        string candidate = raw.Substring(opening + 1, closing - opening - 1).Trim();
        if (V3LogSteps.IsBackup(candidate)) { step = candidate; closingBracket = closing; return true; }
        start = closing + 1;
      }
      step = null; closingBracket = -1; return false;
    }

    private static string GetStepFirstPayload(string raw, int closingBracket)
    {
      return SourceSuffix.Replace(raw.Substring(closingBracket + 1).Trim(), string.Empty);
    }

    /// <summary>
    /// Reads comma-separated key=value pairs whose keys use letters, digits, '-' and '_'; each
    /// value is quoted or runs raw to the next comma and is trimmed. Duplicate keys fail, and
    /// message must come last. Example: a=1, message="x, y" gives a="1" and message="x, y".
    /// </summary>
    private static bool TryParseFields(string payload, out Dictionary<string, string> fields, out string error)
    {
      fields = new Dictionary<string, string>(StringComparer.Ordinal); error = string.Empty;
      int cursor = 0; bool sawMessage = false;
      while (cursor < payload.Length)
      {
        SkipSpaces(payload, ref cursor);
        int keyStart = cursor;
        while (cursor < payload.Length && (char.IsLetterOrDigit(payload[cursor]) ||
          payload[cursor] == '-' || payload[cursor] == '_')) cursor++;
        // A key must be non-empty and followed directly by '=', so "a =1" and a trailing bare key
        // both fail.
        if (cursor == keyStart || cursor >= payload.Length || payload[cursor] != '=')
        { error = "invalid field"; return false; }
        string name = payload.Substring(keyStart, cursor - keyStart);
        if (fields.ContainsKey(name)) { error = "duplicate field " + name; return false; }
        if (sawMessage) { error = "message must be the final field"; return false; }
        cursor++;
        string value;
        if (cursor < payload.Length && payload[cursor] == '"')
        {
          if (!TryReadQuoted(payload, ref cursor, out value)) { error = "unterminated quoted value"; return false; }
        }
        else
        {
          int start = cursor;
          while (cursor < payload.Length && payload[cursor] != ',') cursor++;
          value = payload.Substring(start, cursor - start).Trim();
        }
        fields.Add(name, value); sawMessage = name == "message";
        SkipSpaces(payload, ref cursor);
        if (cursor == payload.Length) break;
        if (payload[cursor] != ',') { error = "expected field separator"; return false; }
        cursor++;
        // Any comma after message is an error, even if no field follows it.
        if (sawMessage) { error = "message must be the final field"; return false; }
      }
      // An empty payload returns false while error stays empty.
      return fields.Count > 0;
    }

    /// <summary>
    /// Entered with index on the opening quote; leaves it just past the closing quote. \r, \n, \t,
    /// \" and \\ are unescaped, any other escaped character loses its backslash (\x becomes x), and
    /// a backslash as the last character stays literal. Returns false when no closing quote is
    /// found.
    /// </summary>
    private static bool TryReadQuoted(string text, ref int index, out string value)
    {
      StringBuilder buffer = new StringBuilder(); index++;
      while (index < text.Length)
      {
        char current = text[index++];
        if (current == '"') { value = buffer.ToString(); return true; }
        if (current != '\\' || index >= text.Length) buffer.Append(current);
        else
        {
          char next = text[index++];
          switch (next)
          {
            case 'r': buffer.Append('\r'); break;
            case 'n': buffer.Append('\n'); break;
            case 't': buffer.Append('\t'); break;
            case '"': buffer.Append('"'); break;
            case '\\': buffer.Append('\\'); break;
            default: buffer.Append(next); break;
          }
        }
      }
      value = null; return false;
    }

    private static bool TryParseCode(string text, out int value)
    {
      value = 0;
      // Requires "0x" or "0X" plus eight hex digits. The uint is reinterpreted without overflow
      // checks, so "0xFFFFFFFF" becomes -1 and "0x0000002A" becomes 42.
      if (text == null || text.Length != 10 || !text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        return false;
      uint unsigned;
      if (!uint.TryParse(text.Substring(2), NumberStyles.HexNumber,
        CultureInfo.InvariantCulture, out unsigned)) return false;
      value = unchecked((int)unsigned);
      return true;
    }

    private static DateTimeOffset? ParseTimestamp(string line)
    {
      int open = line.IndexOf('[');
      int close = open < 0 ? -1 : line.IndexOf(']', open + 1);
      // Only a bracket at position 0 counts; AssumeUniversal with AdjustToUniversal yields a zero
      // offset.
      if (open != 0 || close < 0) return null;
      string text = line.Substring(1, close - 1);
      DateTimeOffset parsed;
      return DateTimeOffset.TryParseExact(text, "yyyyMMdd'T'HHmmss'Z'",
        CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed)
        ? (DateTimeOffset?)parsed : null;
    }

    private static bool IsBackupArea(string area) { return LegacyBackupAreas.Contains(area); }
    private static string Get(IDictionary<string, string> fields, string name)
    {
      // Missing keys read as an empty string rather than null.
      string value; return fields.TryGetValue(name, out value) ? value : string.Empty;
    }
    private static void SkipSpaces(string value, ref int index)
    {
      while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
    }
    private static BackupLogParseResult Result(BackupLogParseStatus status, BackupLogRecord record, string error)
    { return new BackupLogParseResult(status, record, error); }
  }
}
