/*
 * Saves and loads per-book take counts as text lines in a fixed data directory, one book per line
 * with fields separated by semicolons. Both directions swallow every error: Serialize returns
 * false and Deserialize returns an empty list.
 */
using SmartShelf.Core.Shelf;
using System;
using System.Collections.Generic;
using System.IO;

namespace SmartShelf
{
    public class TakesInfo
    {
        public string BookId;
        public int TakesCount;
        public DateTime DateLastRead;

        /// <summary>
        /// The date uses the current culture's default format, which Parse reads back correctly
        /// only under the same culture.
        /// </summary>
        public string ToString(string delimiter)
        {
            return BookId + delimiter + TakesCount.ToString() + delimiter + DateLastRead.ToString();
        }

        /// <summary>
        /// Returns null unless the line splits into exactly three non-empty parts that parse, so a
        /// BookId that is empty or contains the delimiter fails.
        /// </summary>
        public static TakesInfo Parse(string str, string delimiter = ";")
        {
            var arr = str.Split(new string[] { delimiter }, StringSplitOptions.RemoveEmptyEntries);
            if (arr.Length != 3)
                return null;
            try
            {
                return new TakesInfo()
                {
                    BookId = arr[0],
                    TakesCount = int.Parse(arr[1]),
                    DateLastRead = DateTime.Parse(arr[2])
                };
            }
            catch
            {
                return null;
            }
        }
    }

    public static class ExtentionsMethods
    {
        /// <summary>
        /// Overwrites any existing file with one line per item.
        /// </summary>
        public static bool Serialize(this IEnumerable<TakesInfo> source, string filename)
        {
            try
            {
                string sPath = "C:\\Data\\";
                string path = Path.Combine(sPath, filename);
                if (!File.Exists(path))
                    File.Create(path).Close();

                using (var file = new StreamWriter(path))
                {
                    foreach (var item in source)
                        file.WriteLine(item.ToString(";"));
                    file.Flush();
                    file.Close();
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing file gives an empty list and unparseable lines are skipped; an error while
        /// reading discards the lines already read and returns an empty list.
        /// </summary>
        public static IEnumerable<TakesInfo> Deserialize(this string filename)
        {
            try
            {
                var takes = new List<TakesInfo>();
                string sPath = "C:\\Data\\";
                string path = System.IO.Path.Combine(sPath, filename);
                if (!File.Exists(path))
                {
                    return takes;
                }

                using (var file = new System.IO.StreamReader(path))
                {
                    while(!file.EndOfStream)
                    {
                        var take = TakesInfo.Parse(file.ReadLine());
                        if (take != null)
                            takes.Add(take);
                    }
                }
                return takes;
            }
            catch
            {
                return new List<TakesInfo>();
            }
        }
    }
}
