/*
 * Wraps an SQLite data reader so that row values are read by "table.column" name, with null
 * handling built in. The constructor builds a name-to-ordinal map from the reader's schema once.
 * Each getter then looks up the ordinal and checks for DBNull before it reads the value. Callers
 * move through rows with Read and finish with Dispose, which disposes the wrapped reader. Most
 * getters come in pairs: a nullable form, and a form that falls back to zero, empty or
 * TimeSpan.Zero. Time spans and date-times are stored as text and parsed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Globalization;
using System.Data.SqlClient;
using System.Data.SQLite;
namespace LorriNo.Core.DataAccess
{
    public class DbReaderHelper : IDisposable
    {
        private SQLiteDataReader _reader;
        /// <summary>
        /// Keys are upper-cased "BaseTableName.ColumnName". For example, column Name of table Users
        /// becomes "USERS.NAME". Lookups upper-case the caller's text too, so "users.name" matches.
        /// </summary>
        private Dictionary<string, int> _ordinals = new Dictionary<string, int>();

        public DbReaderHelper(SQLiteDataReader reader)
        {
            _reader = reader;

            DataTable schemaTable = reader.GetSchemaTable();

            foreach (DataRow row in schemaTable.Rows)
            {
				// Add throws if two result columns give the same table and column name, for
				// example the same column selected twice.
				_ordinals.Add((row["BaseTableName"].ToString() + "." + row["ColumnName"].ToString()).ToUpperInvariant(), (int)row["ColumnOrdinal"]);
            }
        }

        public bool Read()
        {
            return _reader.Read();
        }

        private int GetDbOrdinal(string field)
        {
            // An unknown name throws KeyNotFoundException instead of returning a default.
            return _ordinals[field.ToUpperInvariant()];
        }

        public bool IsNull(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            return _reader.IsDBNull(fieldOrdinal);
        }

        public string GetDbString(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return null;

            return _reader.GetString(fieldOrdinal);
        }

        public string GetDbStringOrEmpty(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return string.Empty;

            return _reader.GetString(fieldOrdinal);
        }

        public int? GetDbInt(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return null;

            // The 64-bit value is narrowed to int. In an unchecked context, 4294967297 comes back
            // as 1.
            return (int)_reader.GetInt64(fieldOrdinal);
        }

        public int GetDbIntOrZero(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return 0;

            return (int)_reader.GetInt64(fieldOrdinal);
        }

        public double? GetDbDouble(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return null;

            return _reader.GetDouble(fieldOrdinal);
        }

        public double GetDbDoubleOrZero(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return 0;

            return _reader.GetDouble(fieldOrdinal);
        }

        public long? GetDbLong(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return null;

            return _reader.GetInt64(fieldOrdinal);
        }

        public long GetDbLongOrZero(string field)
        {
            int fieldOrdinal = GetDbOrdinal(field);

            if (_reader.IsDBNull(fieldOrdinal)) return 0;

            return _reader.GetInt64(fieldOrdinal);
        }

        public TimeSpan? GetDbTimeSpan(string field)
        {
            // The text is parsed with the current culture, so "01:30:00" gives 1 hour 30 minutes.
            // Text that doesn't parse gives null here and TimeSpan.Zero in the OrZero form, rather
            // than throwing.
            string strVal = GetDbString(field);

            if (strVal == null) return null;

            TimeSpan dataVal;

            if (TimeSpan.TryParse(strVal, out dataVal))
            {
                return dataVal;
            }

            return null;
        }

        public TimeSpan GetDbTimeSpanOrZero(string field)
        {
            string strVal = GetDbString(field);

            if (strVal == null) return TimeSpan.Zero;

            TimeSpan dataVal;

            if (TimeSpan.TryParse(strVal, out dataVal))
            {
                return dataVal;
            }

            return TimeSpan.Zero;
        }

        public DateTime? GetDbDateTime(string field)
        {
            string strVal = GetDbString(field);

            if (strVal == null) return null;

            DateTime dateVal;

            // Only the round-trip "o" format is accepted. Text in any other layout returns null
            // instead of throwing.
            if (DateTime.TryParseExact(strVal, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateVal))
            {
                return dateVal;
            }

            return null;
        }

        public void Dispose()
        {
            _reader.Dispose();
        }



    }
}
