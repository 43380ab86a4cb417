using System;
using UnityEngine;
using Quavolio.Net;
namespace Quavolio.Client
{
    /// <summary>
    /// What lives in the six quick-use slots. It holds kinds rather than bag slot numbers, because the bag
    /// is an array that shifts whenever a stack empties. Kept across restarts in PlayerPrefs when asked to
    /// remember; a layout that can't be read or saved only logs a warning.
    /// </summary>
    public sealed class Hotbar
    {
        public const int Slots = 6;
        const string PrefsKey = "hotbar";

        readonly StructureKind[] _slots = new StructureKind[Slots];
        /// <summary>
        /// Indexed by a kind's byte value, so 256 entries cover every kind.
        /// </summary>
        readonly bool[] _seen = new bool[256];
        readonly bool _remember;

        public Hotbar(bool remember)
        {
            _remember = remember;
            if (!remember) return;
            try
            {
                // Stored as byte values joined by commas, for example "17,0,0,23,0,0". A part that
                // doesn't parse or lies outside 1 to 255 leaves its slot empty, and a short list
                // leaves the remaining slots empty.
                string[] parts = PlayerPrefs.GetString(PrefsKey, "").Split(',');
                for (int i = 0; i < Slots && i < parts.Length; i++)
                    if (int.TryParse(parts[i], out int v) && v > 0 && v < 256) _slots[i] = (StructureKind)(byte)v;
            }
            catch (Exception e) { Debug.LogWarning("Hotbar layout not read: " + e.Message); }
            // What was saved counts as already seen, so a slot you emptied deliberately stays empty; the
            // auto-fill only ever offers a kind that has never reached the slots before.
            foreach (StructureKind k in _slots) if (k != 0) _seen[(byte)k] = true;
        }

        public StructureKind this[int slot] => _slots[slot];

        /// <summary>Puts a kind in a slot, taking it out of any other it was in first.</summary>
        public void Set(int slot, StructureKind kind)
        {
            if (slot < 0 || slot >= Slots) return;
            // Keeps each kind in at most one slot.
            for (int i = 0; i < Slots; i++) if (_slots[i] == kind) _slots[i] = 0;
            _slots[slot] = kind;
            if (kind != 0) _seen[(byte)kind] = true;
            Save();
        }

        public void Clear(int slot)
        {
            // Nothing is saved when the slot is already empty.
            if (slot < 0 || slot >= Slots || _slots[slot] == 0) return;
            _slots[slot] = 0;
            Save();
        }

        /// <summary>
        /// Kind 0 means an empty slot, so it returns -1 rather than the first empty slot.
        /// </summary>
        public int SlotOf(StructureKind kind) => kind == 0 ? -1 : Array.IndexOf(_slots, kind);

        /// <summary>A kind just turned up in the bag: fill the first empty slot with it, the once, if it's usable.</summary>
        public void Offer(StructureKind kind)
        {
            if (kind == 0 || _seen[(byte)kind] || !Items.BelongsOnHotbar(kind)) return;
            // Marked as seen before the checks below, so a kind that arrives while every slot is
            // full is never offered again.
            _seen[(byte)kind] = true;
            if (SlotOf(kind) >= 0) return;
            for (int i = 0; i < Slots; i++) if (_slots[i] == 0) { _slots[i] = kind; Save(); return; }
        }

        void Save()
        {
            if (!_remember) return;
            try
            {
                PlayerPrefs.SetString(PrefsKey, string.Join(",", Array.ConvertAll(_slots, k => ((byte)k).ToString())));
                PlayerPrefs.Save();
            }
            catch (Exception e) { Debug.LogWarning("Hotbar layout not saved: " + e.Message); }
        }
    }
}
