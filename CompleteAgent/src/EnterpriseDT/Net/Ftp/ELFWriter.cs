/*
 * Turns rows of values into lines of an Extended Log Format stream, matching each value to Fields
 * by position and formatting it per column. The header block goes before the first row only, and
 * only if IncludeHeader is set by then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// Writes rows in Extended Log Format: optional "#" header lines, then one line per row
    /// with space-separated values in the order of Fields.
    /// </summary>
    public class ELFWriter : IDisposable
    {
        private readonly StreamWriter writer;
        private bool headerWritten = false;

        public string Version { get; set; }
        public string Software { get; set; }
        public bool IncludeHeader { get; set; }
        /// <summary>
        /// Write pairs values with Fields through Zip, so a row is cut to the shorter of the two;
        /// with no fields every row is blank.
        /// </summary>
        public ELFField[] Fields { get; private set; } = new ELFField[0];

        public string FieldSpecification
        {
            get => string.Join(" ", Fields);
            // The getter prints the declared names, so setting "date time" reads back as "Date
            // Time".
            set => Fields = ParseFields(value);
        }

        public ELFWriter(Stream stream)
        {
            writer = new StreamWriter(stream) { AutoFlush = true };
        }

        /// <summary>
        /// Splits a space-separated list of field names. An unknown name raises
        /// ArgumentException whose ParamName is that name.
        /// </summary>
        public static ELFField[] ParseFields(string fieldSpecification)
        {
            return fieldSpecification.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(name =>
            {
                // TryParse also accepts numbers; IsDefined rejects ones outside the enum, such as
                // "99", but "3" passes as ServerName.
                if (!Enum.TryParse(name, true, out ELFField field) || !Enum.IsDefined(field))
                {
                    throw new ArgumentException("Unknown field " + name, name);
                }
                return field;
            }).ToArray();
        }

        public void Write(IEnumerable<object> values)
        {
            if (IncludeHeader && !headerWritten)
            {
                writer.WriteLine("#Version: " + Version);
                writer.WriteLine("#Software: " + Software);
                writer.WriteLine("#Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                writer.WriteLine("#Fields: " + FieldSpecification);
            }
            // Set even when no header was written, so turning IncludeHeader on after the first row
            // adds none.
            headerWritten = true;
            writer.WriteLine(string.Join(" ", values.Zip(Fields, Format)));
        }

        private static string Format(object value, ELFField field)
        {
            if (value == null)
            {
                return "-";
            }
            if (value is DateTime time)
            {
                // Date and DateUTC columns get the date part, every other column the time part; no
                // time zone conversion happens here.
                return time.ToString(field == ELFField.Date || field == ELFField.DateUTC ? "yyyy-MM-dd" : "HH:mm:ss");
            }
            return value.ToString();
        }

        public void Dispose()
        {
            writer.Dispose();
        }
    }
}
