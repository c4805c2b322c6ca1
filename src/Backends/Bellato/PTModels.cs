/*
 * Plain data holders: one describes an exercise resource with its links, local file and folder,
 * type, loaded image and pending-download flag. The other carries program XML with host, session
 * and guid strings.
 */
using Microsoft.Maui.Controls;

namespace PTM2.Backends.Bellato
{
    public class ExerciseResource
    {
        public string ResourceLink { get; set; } = "";

        public string File = "";

        public string IconLink { get; set; } = "";

        public string Folder = "";

        public ResourceType Type;

        public ImageSource imageSource;
        
        public bool DownloadPending = false;
    }

    public class PTProgramData
    {
        public string Xml { get; set; }

        public string Host { get; set; }

        public string Session { get; set; }

        public string Guid { get; set; }
    }
}
