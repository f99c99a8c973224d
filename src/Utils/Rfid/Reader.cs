/*
 * Wraps one numbered reader of the native Readers library, and takes App.ReaderLocker around every
 * native call so reader access from different threads is serialised. GetSnDms turns the
 * comma-separated inventory reply into a map from serial number to DmData. It either parses the
 * semicolon field list or, in SpecDmMode on reader 1, reads raw data and caches the derived book
 * id. The EAS and power methods treat a native return of 1 as success, and turn an offline reader
 * or any exception into false.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace RfidStation.Utils.Rfid
{
    public class Reader
    {
        /// <summary>
        /// Maps serial number to book id in SpecDmMode; ClearLists empties it when RFID polling
        /// stops.
        /// </summary>
        private readonly Dictionary<string, string> specTags = new Dictionary<string, string>();
        private readonly int _readerNo;
        /// <summary>
        /// Level that SetPower restores when isPowerUsed is set.
        /// </summary>
        private byte power;
        private bool powerWasLoaded;
        private bool isPowerUsed;

        /// <summary>
        /// Asks the native library whether this reader answers.
        /// </summary>
        public bool IsConnected()
        {
            try
            {
                int stateOk = 0;
                lock (App.ReaderLocker)
                {
                    return Readers.IsReaderOnline(ref stateOk, _readerNo) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        public Reader(int readerNo) => _readerNo = readerNo;

        /// <summary>
        /// Returns an empty map when the reader is offline or reports zero tags. On any exception,
        /// including Dictionary.Add on a repeated serial, it returns the entries added so far.
        /// </summary>
        public Dictionary<string, DmData> GetSnDms()
        {
            Dictionary<string, DmData> dictSnDm = new Dictionary<string, DmData>();
            try
            {
                if (!IsConnected()) return dictSnDm;
                StringBuilder sb = new StringBuilder(1000);
                int count = 0;

                lock (App.ReaderLocker)
                {
                    Readers.RfidReadDataByCfgPtr(ref count, sb, _readerNo, 1, 0, -1);
                }

                if (count == 0) return dictSnDm;
                // Entries are separated by ','. Each is either a bare serial or "serial=fields",
                // with the fields separated by ';'.
                string[] snDms = sb.ToString().Split(',');
                foreach (string snDm in snDms)
                {
                    if (!string.IsNullOrEmpty(snDm))
                    {
                        string[] split = snDm.Split('=');
                        // A bare serial gets a book id from raw data in SpecDmMode on reader 1;
                        // otherwise it is stored with a null value, meaning only the serial is
                        // known.
                        if (split.Length == 1)
                        {
                            if (Params.SpecDmMode && _readerNo == 1)
                            {
                                // A cached serial is answered without another raw read.
                                if (specTags.ContainsKey(split[0]))
                                {
                                    dictSnDm.Add(split[0], new DmData
                                    {
                                        CardType = DmCardType.BookCard,
                                        PrimaryId = specTags[split[0]]
                                    });
                                }
                                else
                                {
                                    StringBuilder id = new StringBuilder(100);
                                    bool res = false;

                                    lock (App.ReaderLocker)
                                    {
                                        res = Readers.RfidDM15RawReadPtr(new StringBuilder(split[0]), 36, id, 1) == 1;
                                    }

                                    // If the raw read fails or returns nothing, the serial is left
                                    // out of this poll's map.
                                    if (res && !string.IsNullOrEmpty(id.ToString()))
                                    {
                                        // The hex text becomes bytes first; odd-length or invalid
                                        // hex gives an empty array.
                                        var bookId = SpecDmMode.GetBookId(GetBytesByHexString(id.ToString()));
                                        if (!string.IsNullOrEmpty(bookId))
                                        {
                                            dictSnDm.Add(split[0], new DmData
                                            {
                                                CardType = DmCardType.BookCard,
                                                PrimaryId = bookId
                                            });
                                            specTags[split[0]] = bookId;
                                        }
                                        else
                                        {
                                            // With no book id derived, the tag is listed with an
                                            // empty PrimaryId and not cached, so the next poll
                                            // reads it again.
                                            dictSnDm.Add(split[0], new DmData
                                            {
                                                CardType = DmCardType.BookCard,
                                                PrimaryId = ""
                                            });
                                        }
                                    }
                                }

                            }

                            else
                                dictSnDm.Add(split[0], null);
                        }
                        else
                        {
                            string[] dmAdds = split[1].Split(';');
                            // Exactly six fields are required. Otherwise the serial is kept with a
                            // null value when ReadSnIfNotDm is set, and dropped when it is not.
                            if (dmAdds.Length != 6)
                            {
                                if (Params.ReadSnIfNotDm)
                                    dictSnDm.Add(split[0], null);
                            }
                            else
                            {
                                DmCardType type = DmCardType.Unknown;
                                bool isDm2Type = false;
                                // The first field picks the card type: "8" is a user card, "0" and
                                // "1" are book cards, and "2" is a book card flagged IsDm2Type.
                                // Any other value stays Unknown. The fourth field, trimmed, is the
                                // PrimaryId.
                                switch (dmAdds[0])
                                {
                                    case "8":
                                        type = DmCardType.UserCard;
                                        break;
                                    case "0":
                                    case "1":
                                        type = DmCardType.BookCard;
                                        break;
                                    case "2":
                                        type = DmCardType.BookCard;
                                        isDm2Type = true;
                                        break;
                                }

                                dictSnDm.Add(split[0], new DmData
                                {
                                    PrimaryId = dmAdds[3].Trim(),
                                    CardType = type,
                                    IsDm2Type = isDm2Type
                                });
                            }
                        }
                    }
                }

                return dictSnDm;
            }
            catch (Exception)
            {
                return dictSnDm;
            }
        }

        /// <summary>
        /// Example: "0AFF" gives size 2 and the bytes 0x0A and 0xFF. A bad digit makes
        /// Convert.ToByte throw, and the empty array is returned.
        /// </summary>
        private byte[] GetBytesByHexString(string val)
        {
            if (string.IsNullOrEmpty(val) || (val.Length % 2 != 0)) return new byte[0];
            try
            {
                int size = val.Length / 2;
                byte[] res = new byte[size];

                for (int i = 0; i < size; i++)
                    res[i] = Convert.ToByte(val.Substring(i * 2, 2), 16);

                return res;
            }
            catch
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Writes EAS flag 1. When power control is used, the power is changed first, and callers
        /// restore it with SetPower afterwards.
        /// </summary>
        public bool SetEas(string sn)
        {
            try
            {
                if (!IsConnected()) return false;
                lock (App.ReaderLocker)
                {
                    if (isPowerUsed)
                        Readers.ReaderPowerSet(30, 1);
                    return Readers.RfidEASSetPtr(new StringBuilder(sn), 1, _readerNo) == 1;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns true without a native call when power control is not used.
        /// </summary>
        public bool SetPower()
        {
            try
            {
                if (!IsConnected()) return false;
                lock (App.ReaderLocker)
                {
                    if(isPowerUsed)
                        return Readers.ReaderPowerSet(power, 1) == 1;
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public bool UnsetEas(string sn)
        {
            try
            {
                if (!IsConnected()) return false;
                lock (App.ReaderLocker)
                {
                    // Same native call as SetEas, with flag 0 and no power change.
                    return Readers.RfidEASSetPtr(new StringBuilder(sn), 0, _readerNo) == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True only when the native call succeeds and the reported status is 1.
        /// </summary>
        public bool GetEas(string sn)
        {
            try
            {
                if (!IsConnected()) return false;
                lock (App.ReaderLocker)
                {
                    StringBuilder sb = new StringBuilder(sn);
                    byte status = 0;
                    return Readers.RfidEASGetPtr(sb, ref status, _readerNo) == 1 && status == 1;
                }
            }
            catch
            {
                return false;
            }
        }

        public void ClearLists() => specTags.Clear();
    }

    /// <summary>
    /// Decoded tag content: PrimaryId, card type and the DM2 flag. GetSnDms stores null instead
    /// when only the serial is known.
    /// </summary>
    public class DmData
    {
        public string PrimaryId;
        public DmCardType CardType;
        public bool IsDm2Type;
    }
}
