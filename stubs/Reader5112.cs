// A stand-in for the smart shelf's RFID reader (a TCP device driven by its maker's library), used
// because neither the device nor its library can be had here. ReaderTcpOpen names a plain text file
// in the working directory, Reader5112_<ip>_<port>.txt, that stands for the tags in the reader's
// field: one tag a line, "SN;antenna;item code" (antenna 1 to 12; only antennas switched on in
// [Shelf] Ant1..Ant12 are read). EAS and AFI writes are recorded on the tag's line as a fourth and a
// fifth field, "EAS=1" and "AFI=<hex>". The reader is online while the file exists.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SmartShelf.Core.Shelf.Rfid
{
	public class Reader5112
	{
		string fileName;
		int[] ants;

		public bool IsReaderOnline { get { return fileName != null && File.Exists(fileName); } }

		public bool ReaderTcpOpen(string ip, int port, int[] ants)
		{
			fileName = "Reader5112_" + ip + "_" + port + ".txt";
			this.ants = ants;
			return IsReaderOnline;
		}

		public void ReaderTcpClose()
		{
			fileName = null;
		}

		/// <summary>
		/// SN to antenna of every tag on an antenna that is switched on.
		/// </summary>
		public Dictionary<string, int> InventoryGet()
		{
			var res = new Dictionary<string, int>();
			foreach (var tag in ReadTags())
			{
				int ant;
				if (int.TryParse(tag[1], out ant) && ant >= 1 && ant <= ants.Length && ants[ant - 1] == 1)
					res[tag[0]] = ant;
			}
			return res;
		}

		/// <summary>
		/// 1 when the tag is in the field and holds an item code.
		/// </summary>
		public int DMCodeRead(string sn, ref string errorCode, ref string dm, int ant)
		{
			var tag = ReadTags().FirstOrDefault(t => t[0] == sn);
			if (tag == null || tag[2] == "")
			{
				errorCode = "0";
				return 0;
			}
			errorCode = "1";
			dm = tag[2];
			return 1;
		}

		public bool WriteAfi(string sn, byte afi, int ant)
		{
			return Record(sn, 4, "AFI=" + afi.ToString("X2"));
		}

		public bool EasSet(string sn, int ant)
		{
			return Record(sn, 3, "EAS=1");
		}

		List<string[]> ReadTags()
		{
			if (!IsReaderOnline)
				return new List<string[]>();
			return File.ReadAllLines(fileName)
				.Where(l => l.Trim() != "")
				.Select(l => l.Split(';').Select(f => f.Trim()).Concat(new[] { "", "", "", "", "" }).Take(5).ToArray())
				.ToList();
		}

		bool Record(string sn, int field, string value)
		{
			var tags = ReadTags();
			var tag = tags.FirstOrDefault(t => t[0] == sn);
			if (tag == null)
				return false;
			tag[field] = value;
			File.WriteAllLines(fileName, tags.Select(t => string.Join(";", t).TrimEnd(';')));
			return true;
		}
	}
}
