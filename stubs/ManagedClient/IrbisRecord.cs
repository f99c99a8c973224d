// A stand-in for the record classes of the IRBIS64 client library ManagedClient, used because that
// library cannot be had here. Only the members that BriviRix/Irbis.cs calls.
// Text form of a field (RecordField.ToText, and the value after "#tag: " in a data file):
// the field's own text, then each subfield as ^<code><text>, e.g. "^F******^AKN-1^H0001".
// Subfield codes compare without regard to case, as IRBIS does; SubField.Code keeps the case written.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagedClient
{
    public class SubField
    {
        public char Code { get; set; }
        public string Text { get; set; }

        public SubField(char code, string text)
        {
            Code = code;
            Text = text;
        }

        internal bool Is(char code) => char.ToUpperInvariant(Code) == char.ToUpperInvariant(code);
    }

    public class RecordField
    {
        public string Tag { get; set; }

        /// <summary> Text of the field before its first subfield (fields 30, 903, 999...). </summary>
        internal string Value = "";

        public List<SubField> SubFields { get; } = new List<SubField>();

        public RecordField(string tag)
        {
            Tag = tag;
        }

        internal static RecordField Parse(string tag, string text)
        {
            var field = new RecordField(tag);
            var parts = text.Split('^');
            field.Value = parts[0];
            foreach (var part in parts.Skip(1).Where(p => p.Length > 0))
                field.SubFields.Add(new SubField(part[0], part.Substring(1)));
            return field;
        }

        public bool HaveSubField(char code) => SubFields.Any(s => s.Is(code));

        public bool HaveNotSubField(char code) => !HaveSubField(code);

        /// <summary> Text of the occurrence-th (from 0) subfield with this code, or null. </summary>
        public string GetSubFieldText(char code, int occurrence) =>
            SubFields.Where(s => s.Is(code)).Skip(occurrence).FirstOrDefault()?.Text;

        /// <summary> Sets the first subfield with this code, or adds one when there is none. </summary>
        public void SetSubField(char code, string text)
        {
            var sub = SubFields.FirstOrDefault(s => s.Is(code));
            if (sub == null)
                AddSubField(code, text);
            else
                sub.Text = text;
        }

        public void AddSubField(char code, string text) => SubFields.Add(new SubField(code, text));

        /// <summary> Removes every subfield with this code. </summary>
        public void RemoveSubField(char code) => SubFields.RemoveAll(s => s.Is(code));

        public string ToText() => Value + string.Concat(SubFields.Select(s => "^" + s.Code + s.Text));
    }

    public class IrbisRecord
    {
        public List<RecordField> Fields { get; } = new List<RecordField>();
        public string Database { get; set; }

        /// <summary> Position of the record in its database file, from 1; 0 for a new record. </summary>
        public int Mfn { get; set; }

        /// <summary> Text of the first field with this tag, or null. </summary>
        public string FM(string tag) => Fields.GetField(tag).FirstOrDefault()?.Value;

        public bool HaveField(string tag) => Fields.GetField(tag).Any();

        public bool HaveNotField(string tag) => !HaveField(tag);

        /// <summary> Replaces the first field with this tag by one with this text, or adds it. </summary>
        public void SetField(string tag, string text)
        {
            var i = Fields.FindIndex(f => f.Tag == tag);
            if (i < 0)
                Fields.Add(RecordField.Parse(tag, text));
            else
                Fields[i] = RecordField.Parse(tag, text);
        }
    }

    public static class FieldExtensions
    {
        public static IEnumerable<RecordField> GetField(this IEnumerable<RecordField> fields, string tag) =>
            fields.Where(f => f.Tag == tag);

        /// <summary> The fields that have a subfield with this code and text. </summary>
        public static IEnumerable<RecordField> GetField(this IEnumerable<RecordField> fields, char code, string text) =>
            fields.Where(f => f.SubFields.Any(s => s.Is(code) && s.Text == text));
    }
}
