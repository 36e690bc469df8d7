/*
 * Carries a converted file's name and bytes back from the converter client.
 */
namespace PrileDor.Model
{
    public class ResponseFile
    {
        public string FileName { get; set; }
        public byte[] FileData { get; set; }
    }
}
