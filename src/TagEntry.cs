namespace QuameTro {
    internal sealed class TagEntry {
        public string Epc;
        public int Reads;
        /// <summary>UTC time of the last read, in round-trip ("o") format.</summary>
        public string LastSeen;
    }
}
