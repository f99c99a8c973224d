/*
 * Keeps the in-memory state of every RFID tag seen on the shelf, keyed by serial number, and
 * raises Added, Removed and Updated as tags appear, move between shelves or change. ShelfTagInfo
 * is a struct, so each change copies the value out of the dictionary, edits the copy and writes it
 * back, and the lists handed out are copies. Presence rests on a miss counter: SetNotReaded
 * increments it for all tags and SetReaded clears it. Dictionary access is under a lock on tags,
 * and events fire while that lock is held. Lookups by serial number, except in AddSn and GetIndex,
 * throw KeyNotFoundException for an unknown tag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartShelf.Core.Shelf
{
    public class ShelfTagStore
    {
        ////////////////Кол-во неудачных попыток считывания перед признанием, что тег не онлайн///////////////////////////////////
        private const int COUNT_NOT_READ_FOR_SET_OFFLINE = 2;
        public struct ShelfTagInfo
        {
            public string SN;
            public string DM;
            public string Name;
            public int LastAntenna;
            public bool IsOnShelf; // ОНЛАЙН СОСТОЯНИЕ

            public string PSN { get { return SN; }  }
            public string PDM { get { return DM; }  }
            public string PName { get { return Name; }  }

            /// <summary>
            /// Restored from history in the constructor and zeroed by SetNotReaded once the reset
            /// interval has passed.
            /// </summary>
            private int countTakes;

            private DateTime lastReturnTime;
            public DateTime LastReturnTime { get { return lastReturnTime; } set { lastReturnTime = value; } }
            public string LastReturnTimeString { get { return LastReturnTime.ToString("HH:mm"); } }

            public int CountTakes { get { return countTakes; } set { countTakes = value; } }

            public int Ant { get { return LastAntenna; } set { LastAntenna = value; } }
            /// <summary>
            /// Shelf number 1–4 from GetShelfByAntenna, or -1 when the antenna belongs to no shelf.
            /// </summary>
            private int shelf; public int Shelf { get { return shelf; } set { shelf = value; } }

            public DateTime LastRead;
            public bool IsFirstReaded;
            /// <summary>
            /// Consecutive read rounds missed; IsOnline compares it against
            /// COUNT_NOT_READ_FOR_SET_OFFLINE.
            /// </summary>
            public int countNotReaded;

            /// <summary>
            /// Restores the take count from the first history entry for this serial unless that
            /// entry was last read at least MinutesToResetTakesCounter minutes ago. Example: with a
            /// limit of 60, an entry holding 5 takes read 30 minutes ago gives 5, and one read 90
            /// minutes ago gives 0. A new tag starts online with a miss count of zero.
            /// </summary>
            public ShelfTagInfo(string sn)
            {
                shelf = -1;

                lastReturnTime = DateTime.Now;

                if (RfidStation.App.TakesCountHistory.Count(x => x.BookId == sn) > 0)
                {
                    var take = RfidStation.App.TakesCountHistory.FirstOrDefault(x => x.BookId == sn);
                    if ((DateTime.Now - take.DateLastRead).TotalMinutes >= RfidStation.Params.MinutesToResetTakesCounter)
                        countTakes = 0;
                    else
                        countTakes = take.TakesCount;
                }
                else
                    countTakes = 0;

                IsOnShelf = true;
                IsFirstReaded = true;

                LastRead = DateTime.Now;

                SN = sn;
                DM = null;
                Name = null;
                LastAntenna = -1;
                countNotReaded = 0;
            }

            public void SetNotReaded()
            {
                countNotReaded++;
            }

            /// <summary>
            /// The getter also stores its result in IsOnShelf, but only in the copy it is called
            /// on. With the limit of 2, miss counts 0 and 1 are online and 2 or more are offline.
            /// </summary>
            public bool IsOnline
            {
                get
                {
                    IsOnShelf = countNotReaded < COUNT_NOT_READ_FOR_SET_OFFLINE;
                    return IsOnShelf;
                }
            }

            /// <summary>
            /// Marks the tag on the shelf but leaves countNotReaded alone, so IsOnline can still
            /// report offline until SetReaded clears the count.
            /// </summary>
            public void Update(int antenna, int shelf)
            {
                IsOnShelf = true;
                LastAntenna = antenna;
                this.Shelf = shelf;
                LastRead = DateTime.Now;
            }

            public bool HasDM
            {
                get { return DM != null; }
            }
        }

        public delegate void UpdateEventHandler(ShelfTagInfo el);

        public event UpdateEventHandler Updated;

        public delegate void AddEventHandler(ShelfTagInfo el);

        public event AddEventHandler Added;

        public delegate void RemoveEventHandler(ShelfTagInfo el);

        public event RemoveEventHandler Removed;

        /// <summary>
        /// Only AddSn adds entries and nothing here removes them, so offline tags stay in the
        /// store.
        /// </summary>
        private readonly Dictionary<string, ShelfTagInfo> tags = new Dictionary<string, ShelfTagInfo>();
        /// <summary>
        /// Maps shelf number 1–4 to its three antenna numbers, with 0 in each disabled slot.
        /// </summary>
        private readonly Dictionary<int, int[]> shelfsAntennas = new Dictionary<int, int[]>();

        /// <summary>
        /// Slot i is the on/off flag of antenna i+1. Antennas 1–3 map to shelf 1, 4–6 to shelf 2, 7–9
        /// to shelf 3 and 10–12 to shelf 4; an antenna switched off is on no shelf. Fewer than 12
        /// entries throws IndexOutOfRangeException.
        /// </summary>
        public ShelfTagStore(int[] shelfsAnts)
        {
            // Example: flags {1,0,1,...} become {1,0,3,...}, so shelf 1 holds antennas 1 and 3,
            // and antenna 2 maps to no shelf.
            shelfsAnts = shelfsAnts.Select((flag, i) => flag == 1 ? i + 1 : 0).ToArray();
            shelfsAntennas[1] = new int[] { shelfsAnts[0], shelfsAnts[1], shelfsAnts[2] };
            shelfsAntennas[2] = new int[] { shelfsAnts[3], shelfsAnts[4], shelfsAnts[5] };
            shelfsAntennas[3] = new int[] { shelfsAnts[6], shelfsAnts[7], shelfsAnts[8] };
            shelfsAntennas[4] = new int[] { shelfsAnts[9], shelfsAnts[10], shelfsAnts[11] };
        }

        public List<ShelfTagInfo> GetListToResetCounter()
        {
            lock (tags)
            {
                return tags.Where(x => x.Value.CountTakes == 0 && (DateTime.Now - x.Value.LastRead).TotalMinutes >= RfidStation.Params.MinutesToResetTakesCounter).Select(x => x.Value).ToList();
            }
        }

        private int GetIndex(string sn)
        {
            try
            {
                lock (tags)
                {
                    int i = 0;
                    foreach (var pair in tags)
                    {
                        if (pair.Key == sn)
                            return i;
                        i++;
                    }
                    return -1;
                }
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// This and the other two raisers swallow handler exceptions, so a failing subscriber does
        /// not reach the caller holding the tags lock; handlers after it in the invocation list are
        /// skipped, though.
        /// </summary>
        public void OnUpdated(ShelfTagInfo el)
        {
            try
            {
                if (Updated != null)
                    Updated(el);
            }
            catch { }
        }

        public void OnAdd(ShelfTagInfo el)
        {
            try
            {
                if (Added != null)
                    Added(el);
            }
            catch { }
        }
        public void OnRemoved(ShelfTagInfo el)
        {
            try
            {
                if (Removed != null)
                    Removed(el);
            }
            catch { }
        }

        public List<ShelfTagInfo> Clone()
        {
            lock (tags)
            {
                var cl = new List<ShelfTagInfo>();
                foreach (var item in tags.Values)
                    cl.Add(item);
                return cl;
            }
        }

        /// <summary>
        /// Returns the first shelf whose antenna list contains the number, or -1 if none does.
        /// </summary>
        private int GetShelfByAntenna(int antenna)
        {
            foreach (var ants in shelfsAntennas)
                if (ants.Value.Contains(antenna))
                    return ants.Key;
            return -1;
        }

        /// <summary>
        /// For a known tag it records the antenna, and if the shelf changed it raises Removed and
        /// then Added with the new shelf. An unseen tag is created from history without any event.
        /// The returned value is a copy.
        /// </summary>
        public ShelfTagInfo AddSn(string sn, int antenna)
        {
            lock (tags)
            {
                if (tags.ContainsKey(sn))
                {
                    ShelfTagInfo el = tags[sn];
                    el.LastAntenna = antenna;

                    var shelf = GetShelfByAntenna(antenna);
                    if (el.Shelf != shelf)
                    {
                        el.Shelf = shelf;
                        OnRemoved(el);
                        OnAdd(el);
                    }
                    el.Shelf = shelf;

                    tags[sn] = el;
                    return el;
                }

                tags[sn] = new ShelfTagInfo(sn) { LastAntenna = antenna, Shelf = GetShelfByAntenna(antenna) };
                return tags[sn];
            }
        }

        public List<ShelfTagInfo> GetTags()
        {
            lock (tags)
            {
                return tags.Select(x => x.Value).ToList();
            }
        }

        /// <summary>
        /// One read round over all tags: it increments every miss counter, and for tags not read
        /// for MinutesToResetTakesCounter minutes it zeroes a non-zero take count, returning one
        /// entry per counter reset. It loops over a snapshot of the values because each tag is
        /// written back to the dictionary inside the loop.
        /// </summary>
        public List<ShelfTagInfo> SetNotReaded()
        {
            var resetTags = new List<ShelfTagInfo>();
            lock (tags)
            {
                try
                {
                    var snapshot = tags.Values.ToList();
                    for (int i = 0; i < snapshot.Count; i++)
                    {
                        var el = tags[snapshot[i].SN];
                        if ((DateTime.Now - el.LastRead).TotalMinutes >= RfidStation.Params.MinutesToResetTakesCounter)
                        {
                            if (el.CountTakes != 0)
                            {
                                // Only SN and DM are set; the other fields keep struct defaults,
                                // such as CountTakes 0, IsOnShelf false and Shelf 0.
                                resetTags.Add(new ShelfTagInfo()
                                {
                                    DM = el.DM,
                                    SN = el.SN
                                });
                                el.CountTakes = 0;
                            }
                        }
                        // Incremented for every tag, including those read recently. Example: 0
                        // becomes 1, still online; a second round without SetReaded makes it 2,
                        // offline.
                        el.countNotReaded++;
                        tags[snapshot[i].SN] = el;
                    }
                    return resetTags;
                }
                catch (Exception exc)
                {
                    Console.Write(exc.Message);
                    return resetTags;
                }
            }
        }

        /// <summary>
        /// Clears the miss count and raises Added with the updated copy before storing it.
        /// </summary>
        public void SetReaded(string sn)
        {
            lock (tags)
            {
                ShelfTagInfo el = tags[sn];
                el.countNotReaded = 0;
                OnAdd(el);
                tags[sn] = el;
            }
        }

        /// <summary>
        /// Returns true when the tag was offline before this read, that is, when its miss count had
        /// reached 2.
        /// </summary>
        public bool Update(string sn, int antenna)
        {
            lock (tags)
            {
                ShelfTagInfo el = tags[sn];
                bool stChange = !el.IsOnline;

                int shelfByAntenna = GetShelfByAntenna(antenna);
                el.Update(antenna, shelfByAntenna);

                tags[sn] = el;

                return stChange;
            }
        }

        public void SetBookIn(string sn)
        {
            lock (tags)
            {
                var tag = tags[sn];
                OnRemoved(tag);
                OnAdd(tag);
            }
        }

        public ShelfTagInfo SetDM(string sn, string dm)
        {
            lock (tags)
            {
                var tag = tags[sn];
                tag.DM = dm;
                tags[sn] = tag;
                return tag;
            }
        }

        public bool HasDM(string sn)
        {
            lock (tags)
            {
                var tag = tags[sn];
                return tag.HasDM;
            }
        }

        /// <summary>
        /// Stores the display name and raises Added with the named tag.
        /// </summary>
        public ShelfTagInfo SetInfo(string sn, string info)
        {
            lock (tags)
            {
                var tag = tags[sn];
                tag.Name = info;
                tags[sn] = tag;
                OnAdd(tag);
                return tag;
            }
        }

        public ShelfTagInfo SetReturn(string sn)
        {
            lock (tags)
            {
                var tag = tags[sn];
                tag.LastReturnTime = DateTime.Now;
                tags[sn] = tag;
                return tag;
            }
        }

        public void IncCountTakes(string sn)
        {
            lock (tags)
            {
                var tag = tags[sn];
                tag.CountTakes++;
                tags[sn] = tag;
                OnUpdated(tag);
            }
        }

        public int GetLastAntenna(string sn)
        {
            lock (tags)
            {
                return tags[sn].LastAntenna;
            }
        }

        /// <summary>
        /// Returns tags that are offline by miss count and have a DM; each raises Removed but stays
        /// in the store, so every call raises Removed again while the tag stays offline. Tags
        /// without a DM are never returned.
        /// </summary>
        public List<ShelfTagInfo> GetOfflineTags()
        {
            var list = new List<ShelfTagInfo>();
            lock (tags)
            {
                foreach (var tag in tags.Values)
                    if (!tag.IsOnline && tag.HasDM)
                    {
                        OnRemoved(tag);
                        list.Add(tag);
                    }
            }
            return list;
        }
    }
}
