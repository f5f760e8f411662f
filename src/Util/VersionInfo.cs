/*
 * Holds a model name and a packed version number. version_string splits the number into the top
 * byte, the next byte and the low 16 bits. For example, 0x01020003 gives 1.2.3.
 */
namespace Selnenia.Device.Util {
    public class VersionInfo {

        public string model { get; set; }
        public uint version_number { get; set; }

        public string version_string {

            get {
                return string.Format("{0}.{1}.{2}",
                    version_number >> 24,
                    (version_number >> 16) & 0xFF,
                    version_number & 0xFFFF);
            }
        }
    }
}
