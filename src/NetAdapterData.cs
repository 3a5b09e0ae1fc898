/*
 * Holds one network adapter's findings for the report: identity, connection state, link speed,
 * driver details, and a level that starts at Good with its notes.
 */
using System.Collections.Generic;

namespace BraroTo
{
    internal class NetAdapterData
    {
        public string Name = "", Kind = "", Standard = "", Mac = "";
        public int ErrorCode, Connected = -1;
        public string LinkSpeed = "";
        public double LinkMbps = double.NaN;
        public string DriverVersion = "", DriverDate = "", DriverProvider = "";
        public Level Level = Level.Good;
        public List<Note> Notes = new List<Note>();
    }
}
