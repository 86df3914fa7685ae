/*
 * Firmware file entry: file name, MIME type and MD5 checksum string.
 */
namespace ObviFen
{
    public class FirmwareBuildFile : AbstractWithId
    {
        public string Filename { get; set; }
        public string Mime { get; set; }
        public string Md5 { get; set; }
    }
}
