/*
 * Keeps a single process-wide attachment path in a static field; it stays empty until SetPath
 * stores one.
 */
using Microsoft.Extensions.Configuration;

namespace Focus.Options
{
    public class AttachmentOption
    {
        public static string FilePath
        {
            get
            {
                return _path;
            }
        }

        public static void SetPath(string path)
        {
            _path = path;
        }

        static string _path = "";
       
    }
}
