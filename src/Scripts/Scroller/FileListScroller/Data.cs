/*
 * Row model wrapping one shared file for the file list cells.
 */
using App;

namespace FileListScroller
{
    public class Data
    {
        public SharedFile sharedFile;
        
        public Data(SharedFile sharedFile)
        {
            this.sharedFile = sharedFile;
        }
    }
}
