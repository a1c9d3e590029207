/*
 * Loads a receipt layout from JSON, checks it against a strict schema and exposes its printer
 * settings and element tree. Load chooses and reads the file, and the private constructor then
 * validates the root settings and walks the elements recursively, so an instance exists only for a
 * layout that passed every check. During validation, Field resolves bound field names against
 * model types by reflection. At print time, Value does the same lookup against live objects. Each
 * failure is raised as InvalidDataException with a path such as "$.elements[2].field". The
 * instance owns the parsed JsonDocument, so Elements can be used only until Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

internal sealed class ReceiptLayout : IDisposable
{
    /// <summary>
    /// Load uses this name both for the older ProgramData location and as the last fallback beside
    /// the executable.
    /// </summary>
    public const string FileName = "receipt-layout-default.json";
    /// <summary>
    /// 128 KiB (131072 bytes); Load compares the stream length to this before it allocates the read
    /// buffer.
    /// </summary>
    private const int MaximumBytes = 128 * 1024;
    /// <summary>
    /// Owned by this instance. Elements reads from it, so Dispose makes Elements unusable.
    /// </summary>
    private readonly JsonDocument document;
    /// <summary>
    /// Running total shared by every recursive ValidateElements call made from one constructor, so
    /// the 500 limit covers all nesting levels together.
    /// </summary>
    private int elementCount;
    /// <summary>
    /// Looked up again on each access. The constructor has already required this property and
    /// checked that it is an array.
    /// </summary>
    public JsonElement Elements => document.RootElement.GetProperty("elements");
    public int Columns { get; }
    public int PaperWidthMm { get; }
    public int PrintableWidthDots { get; }
    public int LineSpacingDots { get; }
    public CultureInfo Culture { get; }
    public string CurrencyPrefix { get; }

    /// <summary>
    /// The order of steps matters: Properties rejects unknown or duplicate root keys first. Columns
    /// and PrintableWidthDots must be set before ValidateElements, because table width sums and
    /// image widths are checked against them.
    /// </summary>
    private ReceiptLayout(JsonDocument document)
    {
        this.document = document; var root = document.RootElement;
        Properties(root, "$", "schemaVersion templateId revision name columns paperWidthMm printableWidthDots lineSpacingDots culture currencyPrefix elements");
        Require(Integer(root, "schemaVersion", "$") == 1, "$.schemaVersion", "Only version 1 is supported.");
        Require(Integer(root, "revision", "$") > 0, "$.revision", "Must be positive.");
        foreach (var name in new[] { "templateId", "name", "culture" }) Require(!string.IsNullOrWhiteSpace(RequiredString(root, name, "$")), "$." + name, "Must not be empty.");
        Columns = Integer(root, "columns", "$"); Require(Columns is > 0 and <= 48, "$.columns", "Must be between 1 and 48 for the current printer profile.");
        // These three settings are optional and default to 80 mm, 576 dots and 30 dots. When
        // present, each must be an Int32.
        PaperWidthMm = root.TryGetProperty("paperWidthMm", out _) ? Integer(root, "paperWidthMm", "$") : 80;
        PrintableWidthDots = root.TryGetProperty("printableWidthDots", out _) ? Integer(root, "printableWidthDots", "$") : 576;
        LineSpacingDots = root.TryGetProperty("lineSpacingDots", out _) ? Integer(root, "lineSpacingDots", "$") : 30;
        Require(PaperWidthMm is >= 40 and <= 80, "$.paperWidthMm", "Must be between 40 and 80 mm for the current printer profile.");
        // The paper limit allows 8 dots per millimetre. For example, 58 mm paper allows at most
        // 464 dots, and 80 mm would allow 640, which the 576 cap lowers.
        Require(PrintableWidthDots is > 0 and <= 576 && PrintableWidthDots <= PaperWidthMm * 8, "$.printableWidthDots", "Must fit the paper and the 576-dot printer limit.");
        // With 576 dots, up to 48 columns fit (576 / 12). With 464 dots, 38 columns fit (456 dots)
        // but 39 would need 468.
        Require(Columns * 12 <= PrintableWidthDots, "$.columns", "Font A requires 12 dots per column; columns must fit the printable width.");
        Require(LineSpacingDots is >= 24 and <= 255, "$.lineSpacingDots", "Must be between 24 and 255 dots to avoid overlapping normal text.");
        // A name .NET does not know is rethrown as InvalidDataException, so callers see the same
        // exception type as for every other layout error.
        try { Culture = CultureInfo.GetCultureInfo(RequiredString(root, "culture", "$")); }
        catch (CultureNotFoundException ex) { throw new InvalidDataException("Receipt layout $.culture: Unknown .NET culture.", ex); }
        // The top-level elements start at nesting depth 1 and are bound to ReceiptModel fields.
        CurrencyPrefix = RequiredString(root, "currencyPrefix", "$"); ValidateElements(Required(root, "elements", "$"), typeof(ReceiptModel), "$.elements", 1);
    }

    public static ReceiptLayout Load(string? customPath = null)
    {
        // With no custom path, the search order is: the terminal file in ProgramData, the terminal
        // file beside the executable, the legacy default file in ProgramData, and finally the
        // default file beside the executable. The last one is used even if it does not exist, so
        // OpenRead reports it as missing.
        string path = customPath ?? ""; if (string.IsNullOrWhiteSpace(path)) { string programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYLATOR Terminal Bridge", "receipt-layout.terminal.json"); string legacyProgramData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYLATOR Terminal Bridge", FileName); string programFiles = Path.Combine(AppContext.BaseDirectory, "receipt-layout.terminal.json"); path = File.Exists(programData) ? programData : File.Exists(programFiles) ? programFiles : File.Exists(legacyProgramData) ? legacyProgramData : Path.Combine(AppContext.BaseDirectory, FileName); }
        // The size is checked before anything is read, so an oversized file never gets a buffer
        // allocated for it.
        using var stream = File.OpenRead(path); string file = Path.GetFileName(path); Require(stream.Length <= MaximumBytes, file, "Layout exceeds 128 KiB.");
        // ReadExactly fills the buffer or throws if the file ends early. The extra ReadByte finds
        // data added after Length was taken.
        byte[] bytes = new byte[stream.Length]; stream.ReadExactly(bytes); Require(stream.ReadByte() == -1, file, "Layout changed while reading; retry printing.");
        // MaxDepth limits how deeply the raw JSON may nest. Element nesting is limited separately
        // to 8 in ValidateElements.
        var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
        // If validation throws, no instance takes ownership of the document, so it is disposed
        // here before the exception is rethrown.
        try { return new ReceiptLayout(document); } catch { document.Dispose(); throw; }
    }

    public void Dispose() => document.Dispose();
    public static string String(JsonElement element, string name, string fallback = "") => element.TryGetProperty(name, out var value) ? value.GetString()! : fallback;
    /// <summary>
    /// A missing property counts as false. A present non-boolean would make GetBoolean throw, which
    /// the constructor rules out for the flag names it knows.
    /// </summary>
    public static bool Flag(JsonElement element, string name) => element.TryGetProperty(name, out var value) && value.GetBoolean();
    /// <summary>
    /// TryGetInt32 rejects fractional and out-of-range numbers, for example 2.5 or 3000000000, so
    /// GetInt32 cannot fail afterwards.
    /// </summary>
    public static int Integer(JsonElement element, string name, string path) { Require(element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out _), path + "." + name, "An integer is required."); return value.GetInt32(); }

    /// <summary>
    /// Resolves a bound field name against live objects at print time. Plain names are read from
    /// scope, and names with the "receipt." prefix are read from the receipt, which lets
    /// item-scoped elements reach receipt-level values.
    /// </summary>
    public static object Value(string field, object scope, ReceiptModel receipt)
    {
        // "receipt." is 8 characters, so "receipt.ReceiptLogoBase64" becomes "ReceiptLogoBase64",
        // looked up on the receipt instead of the current scope.
        if (field.StartsWith("receipt.", StringComparison.Ordinal)) { scope = receipt; field = field[8..]; }
        if (field.Contains('.'))
            { object current = scope; foreach (string part in field.Split('.')) { if (current is null) return null!; var property = current.GetType().GetProperty(part, BindingFlags.Public | BindingFlags.Instance); if (property is null) return null!; current = property.GetValue(current)!; } return current!; }
        // A single name goes through Field, which checks again that the property exists and has a
        // supported type, and throws InvalidDataException if it does not.
        return Field(field, scope.GetType(), field).GetValue(scope)!;
    }

    public static void Require(bool valid, string path, string message) { if (!valid) throw new InvalidDataException($"Receipt layout {path}: {message}"); }
    /// <summary>
    /// The validation-time counterpart of Value, working on types rather than instances. It applies
    /// the same "receipt." prefix rule so both agree on which object a name refers to.
    /// </summary>
    private static PropertyInfo Field(string field, Type scope, string path) { if (field.StartsWith("receipt.", StringComparison.Ordinal)) { scope = typeof(ReceiptModel); field = field[8..]; }
        if (field.Contains('.')) {
            var current = scope; PropertyInfo? found = null;
            // Each segment's property type becomes the type searched for the next segment, and an
            // unknown segment fails at once with that segment named.
            foreach (string part in field.Split('.')) { found = current.GetProperty(part, BindingFlags.Public | BindingFlags.Instance); Require(found is not null, path, $"Unknown field '{part}' in {current.Name}."); current = found!.PropertyType; }
            // Only the last segment must be string, decimal, bool or int. Intermediate segments
            // may be any type.
            Require(found is not null && (found.PropertyType == typeof(string) || found.PropertyType == typeof(decimal) || found.PropertyType == typeof(bool) || found.PropertyType == typeof(int)), path, $"Unsupported field type '{found!.PropertyType.Name}' in {scope.Name}.");
            return found!; }
        var property = scope.GetProperty(field, BindingFlags.Public | BindingFlags.Instance); Require(property is not null && (property.PropertyType == typeof(string) || property.PropertyType == typeof(decimal) || property.PropertyType == typeof(bool) || property.PropertyType == typeof(int)), path, $"Unknown field '{field}' in {scope.Name}.");
        return property!;
    }
    private static string RequiredString(JsonElement element, string name, string path) { var value = Required(element, name, path); Require(value.ValueKind == JsonValueKind.String, path + "." + name, "A string is required."); return value.GetString()!; }
    /// <summary>
    /// Fails first if the element is not an object, because TryGetProperty is only valid on
    /// objects.
    /// </summary>
    private static JsonElement Required(JsonElement element, string name, string path) { Require(element.ValueKind == JsonValueKind.Object, path, "An object is required."); Require(element.TryGetProperty(name, out var value), path + "." + name, "Required property is missing."); return value; }
    /// <summary>
    /// Enforces a closed set of keys for one JSON object. The allowed list is a single
    /// space-separated string.
    /// </summary>
    private static void Properties(JsonElement element, string path, string allowed) { Require(element.ValueKind == JsonValueKind.Object, path, "An object is required."); var seen = new HashSet<string>(StringComparer.Ordinal); var set = allowed.Split(' ').ToHashSet(StringComparer.Ordinal);
        // A repeated key is rejected by name. String values held directly by this object may
        // contain only characters from space to '~' plus CR and LF. Values inside nested arrays or
        // objects are checked only when they pass through their own Properties call.
        foreach (var property in element.EnumerateObject()) { Require(seen.Add(property.Name), path, "Duplicate property '" + property.Name + "'."); Require(set.Contains(property.Name), path, "Unsupported property '" + property.Name + "'."); if (property.Value.ValueKind == JsonValueKind.String) { Require(property.Value.GetString()!.All(c => c is >= ' ' and <= '~' or '\n' or '\r'), path + "." + property.Name, "Only printable ASCII and line breaks are supported."); } }
    }
    /// <summary>
    /// An absent property passes. A present one must be a string naming one of the choices.
    /// </summary>
    private static void Choice(JsonElement element, string name, string path, params string[] choices) { if (element.TryGetProperty(name, out _)) Require(choices.Contains(RequiredString(element, name, path)), path + "." + name, "Expected one of: " + string.Join(", ", choices)); }
    /// <summary>
    /// A condition's value must match the type of the field it tests. notEmpty applies only to text
    /// fields and must not carry a value.
    /// </summary>
    private static void ValidateCondition(JsonElement condition, Type scope, string path) { Properties(condition, path, "field operator value"); var valueType = Field(RequiredString(condition, "field", path), scope, path + ".field").PropertyType; string operation = RequiredString(condition, "operator", path); Require(new[] { "equals", "notEquals", "greaterThan", "notEmpty" }.Contains(operation), path, "Unsupported condition operator."); if (operation == "notEmpty") { Require(valueType == typeof(string) && !condition.TryGetProperty("value", out _), path, "notEmpty requires a text field and no value."); return; }
        Require(condition.TryGetProperty("value", out var value), path, "A comparison value is required.");
        // Boolean fields accept only true or false and cannot use greaterThan.
        if (valueType == typeof(bool)) { Require(value.ValueKind is JsonValueKind.True or JsonValueKind.False && operation != "greaterThan", path, "Comparison type does not match its field."); return; }
        // Decimal fields need a number that parses as decimal. Int fields need one that fits
        // Int32, so 1.5 is rejected for an int field.
        if (valueType == typeof(decimal) || valueType == typeof(int)) { Require(value.ValueKind == JsonValueKind.Number && (valueType == typeof(decimal) ? value.TryGetDecimal(out _) : value.TryGetInt32(out _)), path, "Comparison type does not match its field."); return; }
        // Any remaining field type is string, which needs a string value and cannot be ordered
        // with greaterThan.
        Require(value.ValueKind == JsonValueKind.String && operation != "greaterThan", path, "Comparison type does not match its field.");
    }
    /// <summary>
    /// Validates one element array and recurses into if, group and repeat bodies. Each recursion
    /// adds one to depth, and scope changes from ReceiptModel to an item type only inside a
    /// collection.
    /// </summary>
    private void ValidateElements(JsonElement elements, Type scope, string path, int depth) {
        Require(depth <= 8 && elements.ValueKind == JsonValueKind.Array, path, "Expected an element array with nesting no deeper than 8."); int index = 0;
        foreach (var element in elements.EnumerateArray()) {
            // The count rises before the element's type is checked, so nested children count
            // toward the same 500.
            string child = $"{path}[{index++}]"; Require(++elementCount is <= 500, child, "At most 500 elements are allowed.");
            string type = RequiredString(element, "type", child);
            // Gives each element type its own allowed keys. An unknown type throws here, inside
            // the switch expression, before any key check.
            string allowed = type switch { "text" => "text field prefix align bold size hideWhenEmpty format overflow preserveLineBreaks",
                "keyValue" => "label labelField field fields separator format bold hideWhenEmpty",
                "spacer" => "lines dots", "divider" => "character spaceBeforeDots spaceAfterDots", "image" => "field fallbackField align bold size widthDots heightDots",
                "table" => "collection descriptionField descriptionOverflow headerDivider columns",
                "repeat" => "collection elements",
                "if" => "condition then else",
                "group" => "elements",
                _ => throw new InvalidDataException($"Receipt layout {child}: Unknown element type '{type}'.") };
            // Every element type may also carry "type" and an optional "when" condition.
            Properties(element, child, "type when " + allowed);
            foreach (string flag in new[] { "bold", "hideWhenEmpty", "preserveLineBreaks", "headerDivider" }) if (element.TryGetProperty(flag, out var value)) Require(value.ValueKind is JsonValueKind.True or JsonValueKind.False, child + "." + flag, "A boolean is required.");
            foreach (string text in new[] { "text", "prefix", "label", "separator" }) if (element.TryGetProperty(text, out _)) RequiredString(element, text, child);
            Choice(element, "align", child, "left", "center", "right"); Choice(element, "size", child, "normal", "doubleHeight"); Choice(element, "overflow", child, "wrap", "truncate", "error"); Choice(element, "format", child, "decimal", "money", "quantity");
            if (element.TryGetProperty("when", out var condition)) ValidateCondition(condition, scope, child + ".when");
            // labelField and fallbackField must be text, and so must field on an image. A field
            // with a format must be decimal.
            foreach (string name in new[] { "field", "labelField", "fallbackField" }) if (element.TryGetProperty(name, out _)) { var fieldType = Field(RequiredString(element, name, child), scope, child + "." + name).PropertyType; if (name != "field" || type == "image") Require(fieldType == typeof(string), child + "." + name, "A text field is required."); if (name == "field" && element.TryGetProperty("format", out _)) Require(fieldType == typeof(decimal), child + ".format", "Numeric format requires a numeric field."); }
            // format works only with a single field, so a keyValue that uses fields cannot have
            // one.
            if (element.TryGetProperty("format", out _)) Require(element.TryGetProperty("field", out _), child, "format requires a single numeric field.");
            switch (type) {
                // Comparing two presence checks with != requires exactly one of them; both present
                // or both absent fails.
                case "text": Require(element.TryGetProperty("text", out _) != element.TryGetProperty("field", out _), child, "Specify exactly one of text or field."); break;
                case "keyValue":
                    Require(element.TryGetProperty("label", out _) != element.TryGetProperty("labelField", out _), child, "Specify exactly one of label or labelField.");
                    Require(element.TryGetProperty("field", out _) != element.TryGetProperty("fields", out _), child, "Specify exactly one of field or fields.");
                    // Every name in fields must resolve to a text property in the current scope.
                    if (element.TryGetProperty("fields", out var bindingList)) { Require(bindingList.ValueKind == JsonValueKind.Array && bindingList.GetArrayLength() > 0, child + ".fields", "A nonempty array of text bindings is required."); foreach (var binding in bindingList.EnumerateArray()) { Require(binding.ValueKind == JsonValueKind.String, child, "Field names must be strings."); Require(Field(binding.GetString()!, scope, child).PropertyType == typeof(string), child, "Joined fields must be text."); } }
                    break;
                // Images are allowed only at receipt scope and only for the logo field. widthDots
                // must be a multiple of 8, for example 576 or 384, and no wider than
                // PrintableWidthDots.
                case "image": Require(scope == typeof(ReceiptModel) && RequiredString(element, "field", child) is "ReceiptLogoBase64" or "receipt.ReceiptLogoBase64", child, "Only the receipt logo can be used as an image."); if (element.TryGetProperty("widthDots", out _)) { int width = Integer(element, "widthDots", child); Require(width >= 8 && width <= PrintableWidthDots && width % 8 == 0, child + ".widthDots", "Must be a multiple of 8, at least 8, and fit the printable width."); } if (element.TryGetProperty("heightDots", out _)) { int height = Integer(element, "heightDots", child); Require(height is >= 1 and <= 600, child + ".heightDots", "Must be between 1 and 600 dots."); } break;
                // When no character is given, the divider uses "-".
                case "divider": string character = String(element, "character", "-"); Require(character is "-" or "=", child, "Divider character must be '-' (dashed rule) or '=' (double rule)."); foreach (string space in new[] { "spaceBeforeDots", "spaceAfterDots" }) if (element.TryGetProperty(space, out _)) { int value = Integer(element, space, child); Require(value is >= 0 and <= 255, child + "." + space, "Must be between 0 and 255 dots."); } break;
                // A spacer is sized either by whole lines (1 to 8) or by raw dots (0 to 255),
                // never both.
                case "spacer": Require(element.TryGetProperty("lines", out _) != element.TryGetProperty("dots", out _), child, "Specify exactly one of lines or dots.");
                    if (element.TryGetProperty("dots", out _)) { int dots = Integer(element, "dots", child); Require(dots is >= 0 and <= 255, child, "Spacer dots must be between 0 and 255."); }
                    else { int lines = Integer(element, "lines", child); Require(lines is >= 1 and <= 8, child, "Spacer lines must be between 1 and 8."); }
                    break;
                // The condition is required. "then" is required, while "else" is optional, and
                // both branches keep the current scope one level deeper.
                case "if": ValidateCondition(Required(element, "condition", child), scope, child + ".condition"); ValidateElements(Required(element, "then", child), scope, child + ".then", depth + 1); if (element.TryGetProperty("else", out var otherwise)) ValidateElements(otherwise, scope, child + ".else", depth + 1); break;
                case "group": ValidateElements(Required(element, "elements", child), scope, child + ".elements", depth + 1); break;
                // Requiring receipt scope stops a table or repeat from appearing inside another
                // collection. Items binds children to ReceiptItemModel and Payments to
                // ReceiptPaymentModel.
                case "table": case "repeat": Require(scope == typeof(ReceiptModel), child, "Collections cannot be nested."); string collection = RequiredString(element, "collection", child); Require(collection is "Items" or "Payments", child, "Unknown collection."); var itemScope = collection == "Items" ? typeof(ReceiptItemModel) : typeof(ReceiptPaymentModel); if (type == "repeat") ValidateElements(Required(element, "elements", child), itemScope, child + ".elements", depth + 1); else ValidateTable(element, itemScope, child); break;
            }
        }
    }
    /// <summary>
    /// The description must be a text field of the item. The "receipt." prefix is refused, although
    /// Field would otherwise accept it.
    /// </summary>
    private void ValidateTable(JsonElement table, Type scope, string path) { if (table.TryGetProperty("descriptionField", out _)) Require(Field(RequiredString(table, "descriptionField", path), scope, path).PropertyType == typeof(string) && !String(table, "descriptionField", "").StartsWith("receipt.", StringComparison.Ordinal), path, "Description must be an item text field.");
        // A table has at most 48 columns, matching the highest allowed Columns value.
        Choice(table, "descriptionOverflow", path, "wrap", "truncate"); var columns = Required(table, "columns", path); Require(columns.ValueKind == JsonValueKind.Array && columns.GetArrayLength() is > 0 and <= 48, path + ".columns", "A nonempty column array is required."); int total = 0;
        // Each column binds an item field, is 1 to Columns wide, and has a heading that fits its
        // width with no control characters. Decimal columns must use overflow "error", which is
        // also the default when overflow is absent, so a number is never silently truncated.
        int column = 0; foreach (var entry in columns.EnumerateArray()) { string p = $"{path}.columns[{column++}]"; Properties(entry, p, "field label width align format overflow"); string field = RequiredString(entry, "field", p); Require(!field.StartsWith("receipt.", StringComparison.Ordinal), p, "Columns must bind item fields."); var valueType = Field(field, scope, p).PropertyType; int width = Integer(entry, "width", p); Require(width > 0 && width <= Columns, p, "Invalid column width."); total += width; Require(RequiredString(entry, "label", p).Length <= width && !String(entry, "label", "").Any(char.IsControl), p, "Heading must fit on one line."); Choice(entry, "align", p, "left", "right"); Choice(entry, "overflow", p, "truncate", "error"); Choice(entry, "format", p, "decimal", "money", "quantity"); if (entry.TryGetProperty("format", out _)) Require(valueType == typeof(decimal), p, "Numeric format requires a numeric field."); if (valueType == typeof(decimal)) Require(String(entry, "overflow", "error") == "error", p, "Numeric columns must reject overflow."); }
        // Widths must fill the line exactly. With 42 columns, for example, widths 24, 6 and 12
        // pass, but 24, 6 and 10 fail.
        Require(total == Columns, path + ".columns", $"Column widths must sum to {Columns}.");
    }
}
