/*
 * Holds the device list for the report; Problems re-filters Items on every enumeration for entries
 * with a nonzero Code, so it reflects the list as it stands.
 */
using System.Collections.Generic;
using System.Linq;

namespace BraroTo
{
    internal class DeviceItem
    {
        public int Code;
        public string Class = "", Name = "", DeviceId = "", Manufacturer = "";
        public bool Hidden;
    }

    internal class DeviceData
    {
        public IEnumerable<DeviceItem> Problems { get { return Items.Where(i => i.Code != 0); } }
        public List<DeviceItem> Items = new List<DeviceItem>();
        public Level Level;
        public List<Note> Notes = new List<Note>();
    }
}
