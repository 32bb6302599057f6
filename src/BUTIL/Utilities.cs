/*
 * Small helpers. They cover a Stopwatch-based timer, reading an XML file into an object of a given
 * type, a tab-separated table read by column name and row, date parsing independent of the current
 * culture, and appending a value to an array only when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace BUTIL
{
    public class BTimer
    {
        /// <summary>
        /// The watch starts when the object is created, so the Start property hands back a timer
        /// that is already running.
        /// </summary>
        Stopwatch watch = Stopwatch.StartNew();

        public static BTimer Start
        {
            get { return new BTimer(); }
        }

        public void stop()
        {
            watch.Stop();
        }

        public long longms()
        {
            // Elapsed time so far. After stop the value stays fixed.
            return watch.ElapsedMilliseconds;
        }
    }

    public static class XMLUtil
    {
        public static Object ReadXMLFile(String filename, Type type)
        {
            // A missing file gives null without throwing. Other read errors, such as a file that
            // exists but cannot be opened, still throw.
            if (!File.Exists(filename))
                return null;
            try
            {
                using (StreamReader reader = new StreamReader(filename))
                    return new XmlSerializer(type).Deserialize(reader);
            }
            catch (InvalidOperationException)
            {
                // XmlSerializer throws InvalidOperationException when the content does not match
                // the type, for example a different root element. That case also gives null.
                return null;
            }
        }
    }

    public class PropertyMatrix
    {
        String[] columns;
        List<String[]> rows;

        public PropertyMatrix(String filename)
        {
            String[] lines = File.ReadAllLines(filename);
            // The first line holds the column names. An empty file gives no columns and no rows.
            columns = (lines.Length > 0) ? lines[0].Split('\t') : new String[0];
            rows = lines.Skip(1).Select(l => l.Split('\t')).ToList();
        }

        public int rowCount
        {
            get { return rows.Count; }
        }

        public String this[String column, int row]
        {
            get
            {
                int i = Array.IndexOf(columns, column);
                // An unknown column, or a row with fewer cells than the header, gives null. A row
                // index outside the table throws.
                return ((i >= 0) && (i < rows[row].Length)) ? rows[row][i] : null;
            }
        }
    }

    public static class DateUtil
    {
        public static bool TryParseDate(String s, out DateTime d)
        {
            // The invariant culture makes the accepted formats the same on every machine, whatever
            // its locale.
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }
    }

    public static class ArrayExtensions
    {
        public static void Set<T>(ref T[] array, T value)
        {
            // The array is passed by ref because Array.Resize replaces it. A null array becomes a
            // one-element array. Appending {a} with b gives {a,b}, and appending a again leaves it
            // unchanged.
            if (array == null)
                array = new T[] { value };
            else if (Array.IndexOf(array, value) < 0)
            {
                Array.Resize(ref array, array.Length + 1);
                array[array.Length - 1] = value;
            }
        }
    }
}
