using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuameTro {
    /// <summary>
    /// One connection to the reader on one COM port, through NativeSdk. The SDK answers 0 for
    /// success and an error code otherwise.
    /// </summary>
    internal sealed class ZkReaderSession {
        const byte Broadcast = 0xFF;
        const byte Baud57600 = 5;
        // Inventory_G2 answers 1 to 4 when it reports tags, and NoTag when no tag answered.
        const int NoTag = 0xFB;
        // Each EPC is written as one length byte and at most 255 bytes, and the reader counts at
        // most 255 EPCs in one answer.
        const int InventoryBufferSize = 255 * 256;
        readonly string _port;
        byte _comAdr = Broadcast;
        int _handle;
        bool _opened;

        public ZkReaderSession(string port) { _port = port; }

        public Dictionary<string, object> Open() {
            int number = int.Parse(_port.Substring(3), CultureInfo.InvariantCulture);
            Check(NativeSdk.OpenComPort(number, ref _comAdr, Baud57600, out _handle), "open");
            _opened = true;
            return Information();
        }

        /// <summary>The keys keep this order: SetPower compares the serialized text.</summary>
        public Dictionary<string, object> Information() {
            var version = new byte[2];
            var trType = new byte[2];
            byte readerType, maxFre, minFre, powerDbm, scanTime;
            Check(NativeSdk.GetReaderInformation(ref _comAdr, version, out readerType, trType, out maxFre, out minFre,
                out powerDbm, out scanTime, _handle), "information");
            return new Dictionary<string, object> {
                { "reader_type", (int)readerType }, { "firmware", version[0] + "." + version[1] },
                { "power_dbm", (int)powerDbm }, { "tr_type", (int)trType[0] },
                { "max_freq", (int)maxFre }, { "min_freq", (int)minFre }, { "scan_time", (int)scanTime }
            };
        }

        /// <summary>The EPCs read in one round, as uppercase hex.</summary>
        public List<string> Inventory() {
            var buffer = new byte[InventoryBufferSize];
            int totalLen, cardNum;
            int rc = NativeSdk.Inventory_G2(ref _comAdr, 0, 0, 0, buffer, out totalLen, out cardNum, _handle);
            var epcs = new List<string>();
            if (rc == NoTag) return epcs;
            if (rc < 1 || rc > 4) Check(rc, "inventory");
            for (int i = 0, pos = 0; i < cardNum; i++, pos += buffer[pos] + 1)
                epcs.Add(BitConverter.ToString(buffer, pos + 1, buffer[pos]).Replace("-", ""));
            return epcs;
        }

        public void SetPower(int dbm) {
            Check(NativeSdk.SetPowerDbm(ref _comAdr, (byte)dbm, _handle), "power setting");
        }

        /// <summary>Closes the port if Open opened it.</summary>
        public void Close() {
            if (!_opened) return;
            _opened = false;
            Check(NativeSdk.CloseSpecComPort(_handle), "close");
        }

        void Check(int rc, string action) {
            if (rc != 0)
                throw new ReaderException(string.Format(CultureInfo.InvariantCulture,
                    "Reader {0} failed on {1} (SDK error 0x{2:X2}); check the cable and close other reader programs", action, _port, rc));
        }
    }
}
