/*
 * Keeps the set of tags read in the current session, keyed by DM primary id or serial number, with
 * each tag's book details, state and last operation result. TagInfo is a struct, so every update
 * reads an entry, changes the copy and writes it back under a lock on the dictionary, and callers
 * receive copies. SetSnDM registers a read, and SetInfo fills in book details and raises Removed
 * then Added. SetTake and SetReturn record outcomes, and GetTagsToTake and GetTagsToReturn select
 * entries by state.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using RfidStation.Utils.Enums;

namespace RfidStation.Utils.Rfid
{
    public struct TagInfo
    {
        public string sn;
        public string dm;
        
        public string name;

        public string SN
        {
            get { return sn; }
        }

        public string DM
        {
            get { return dm; }
        }

        public string Name
        {
            get { return name; }
        }
        
        /// <summary>
        /// SetSnDM turns UseDm on for reads that carry book DM data and off for reads without DM
        /// data.
        /// </summary>
        public string Id
        {
            get
            {
                if (UseDm)
                    return dm;
                
                return sn;
            }
        }
        
        public BookState state;
        public OperResults result;
        public DateTime dateReturn;
        
        public string invNumber;
        public string place;
        public DateTime dateRenew;
        
        public BookState State
        {
            get { return state; }
        }
        public OperResults Result
        {
            get { return result; }
        }
        public DateTime DateReturn
        {
            get { return dateReturn; }
        }
        
        public string InvNumber
        {
            get { return invNumber; }
        }
        public string Place
        {
            get { return place; }
        }
        public string DateRenew
        {
            // Gives only the date part: four-digit year, month and day, with no separators.
            get { return dateRenew.ToString("yyyyMMdd"); }
        }

        public string DocType;

        public TagInfo(string Sn, string dm, bool isUseDm)
        {
            IsFirstReaded = true;
            sn = Sn;
            dateReturn = DateTime.Now;
            result = OperResults.None;
            state = BookState.Load;
            invNumber = "";
            place = "";
            this.dm = dm;
            // Reads the placeholder name from the WPF application resources, so constructing a
            // TagInfo needs Application.Current to be set.
            name = (string)Application.Current.Resources[@"Loading"];
            dateRenew = DateTime.Now;
            countNotReaded = 0;
            DocType = "";
            UseDm = isUseDm;
            Owner = "";
            IsDm2Type = false;
            IsBarcode = false;
            AllowReturnOverdueBooks = true;
            NeedUnsetEas = true;
            Message = "";
        }

        public bool HasDM
        {
            get
            {
                // This tests only for null, so an empty dm still reports true.
                return dm != null;
            }
        }
        public bool IsFirstReaded;
        public int countNotReaded;

        public bool UseDm;

        public string Owner;
        public bool IsDm2Type;
        public bool IsBarcode;
        public bool AllowReturnOverdueBooks;

        public bool NeedUnsetEas;

        public string Message;
    }
    
    public class TagStore
    {
        readonly Dictionary<string, TagInfo> tags=new Dictionary<string, TagInfo>();
        public delegate void UpdateEventHandler(TagInfo el);
        public delegate void AddEventHandler(TagInfo el);
        public delegate void RemoveEventHandler(TagInfo el);

        public event UpdateEventHandler Updated;
        public event AddEventHandler Added;
        public event RemoveEventHandler Removed;

        /// <summary>
        /// Handler exceptions are swallowed. Handlers run on the caller's thread, and when called
        /// from SetInfo they run while the dictionary lock is held.
        /// </summary>
        public void OnUpdated(TagInfo el) { try { if (Updated != null) Updated(el); } catch {} }
        public void OnAdd(TagInfo el) { try { if (Added != null) Added(el); } catch {} }
        public void OnRemoved(TagInfo el) { try { if (Removed != null) Removed(el); } catch { } }

        /// <summary>
        /// A snapshot of struct copies; changing them does not touch the store.
        /// </summary>
        public List<TagInfo> Clone()
        {
            lock (tags)
            {
                List<TagInfo> lst = new List<TagInfo>();
                foreach (TagInfo b in tags.Values)
                    lst.Add(b);
                return lst;
            }
        }

        public TagInfo SetSnDM(string sn, DmData dm, bool isBarcode, out bool notFirstRead)
        {
            notFirstRead = false;
            lock (tags)
            {
                // A read without DM data is keyed by serial number and stored with an empty dm and
                // UseDm off; a repeat read returns the stored entry as it is.
                if (dm == null)
                {
                    if (tags.ContainsKey(sn))
                    {
                        notFirstRead = true;
                        var tag = tags[sn];
                        tags[sn] = tag;
                        return tag;
                    }
                    else
                    {
                        tags[sn] = new TagInfo(sn, "", false);
                        return tags[sn];
                    }
                }

                // Non-book cards, and cards without a primary id, get a fresh TagInfo with a null
                // dm that is never stored, and notFirstRead stays false.
                if (dm.CardType != DmCardType.BookCard || string.IsNullOrEmpty(dm.PrimaryId))
                {
                    return new TagInfo(sn, null, true);
                }
                
                if (tags.ContainsKey(dm.PrimaryId))
                {
                    notFirstRead = true;
                    var tag = tags[dm.PrimaryId];
                    // A book first stored from a barcode read and now read with isBarcode false
                    // takes the new serial number and flags.
                    if (tag.IsBarcode && !isBarcode)
                    {
                        tag.sn = sn;
                        tag.UseDm = true;
                        tag.IsBarcode = isBarcode;
                        tag.IsDm2Type = dm.IsDm2Type;
                        tags[dm.PrimaryId] = tag;
                        return tag; 
                    }
                    else
                    {
                        // Any other repeat read keeps the stored details and only turns UseDm on.
                        var tag2 = tags[dm.PrimaryId];
                        tag2.UseDm = true;
                        tags[dm.PrimaryId] = tag2;
                        return tag2;
                    }
                }
                else
                {
                    // New book entries are keyed by PrimaryId, so reads of the same book under
                    // different serial numbers share one entry.
                    var result = new TagInfo(sn, dm.PrimaryId, true){IsBarcode = isBarcode, IsDm2Type = dm.IsDm2Type};
                    tags[dm.PrimaryId] = result;
                    return result;
                }
            }
        }

        public bool HasDM(string id)
        {
            lock (tags)
            {
                // Like SetInfo, SetReturn and SetTake, this indexes the dictionary directly and
                // throws KeyNotFoundException for an unknown id.
                return tags[id].HasDM;
            }
        }

        public TagInfo SetInfo(string id, string info, BookState state, string place, string inv, string docType, string owner, DateTime dateReturn, 
            bool isBarcode, bool needUnsetEas)
        {
            lock (tags)
            {
                var tag = tags[id];
                tag.name = info;
                tag.state = state;
                tag.place = place;
                tag.invNumber = inv;
                tag.DocType = docType;
                tag.Owner = owner;
                tag.dateReturn = dateReturn;
                tag.IsBarcode = isBarcode;
                tag.NeedUnsetEas = needUnsetEas;
                tags[id] = tag;
                // Raised as a removal followed by an addition, so listeners see the entry replaced
                // by the filled-in copy.
                OnRemoved(tag);
                OnAdd(tag);
                return tag;
            }
        }

        public TagInfo SetReturn(string id, bool isOk)
        {
            lock (tags)
            {
                var tag = tags[id];
                tag.result = isOk ? OperResults.Ok : OperResults.Error;
                // A successful return makes the book Available. A failed one leaves it CheckOut,
                // so it stays in GetTagsToReturn.
                tag.state = isOk ? BookState.Available : BookState.CheckOut;
                tags[id] = tag;
                return tag;
            }
        }
        
        public TagInfo SetTake(string id, bool isOk)
        {
            lock (tags)
            {
                var tag = tags[id];
                tag.result = isOk ? OperResults.Ok : OperResults.Error;
                // The mirror of SetReturn: success moves the book to CheckOut, while failure keeps
                // it Available and so still in GetTagsToTake.
                tag.state = isOk ? BookState.CheckOut : BookState.Available;
                tags[id] = tag;
                return tag;
            }
        }

        public TagInfo[] GetTagsToReturn()
        {
            var result = new List<TagInfo>();
            lock (tags)
            {
                foreach (var id in tags.Keys)
                {
                    // Entries are selected only while in CheckOut state, whether SetInfo or
                    // SetTake put them there.
                    if (tags[id].State == BookState.CheckOut)
                    {
                        result.Add(tags[id]);
                    }
                }
            }
            return result.ToArray();
        }
        
        /// <summary>
        /// A tag counts as one to take once SetInfo has found the book available.
        /// </summary>
        public TagInfo[] GetTagsToTake()
        {
            var result = new List<TagInfo>();
            lock (tags)
            {
                foreach (var id in tags.Keys)
                {
                    if (tags[id].State == BookState.Available)
                    {
                        result.Add(tags[id]);
                    }
                }
            }
            return result.ToArray();
        }

        public bool CheckName(string name, string id)
        {
            var res = false;
            lock (tags)
            {
                if (tags.ContainsKey(id))
                {
                    // The comparison is exact and case-sensitive, and an unknown id gives false.
                    res = tags[id].Name == name;
                }
            }
            return res;
        }

        public void Clear()
        {
            lock (tags)
            {
                // No Removed events are raised for the dropped entries.
                tags.Clear();
            }
        }

    }
    
}
